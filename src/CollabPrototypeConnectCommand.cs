/*
 * Opens the collaboration window, or reuses the existing one when CollabForm.Instance is set, and
 * logs each step to the command line.
 */
using Rhino;
using Rhino.Commands;

namespace CollabPrototype
{
    public class CollabPrototypeConnectCommand : Command
    {
        public override string EnglishName => "CollabPrototypeConnect";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Any failure while creating or showing the form is logged with its stack trace
            // instead of reaching Rhino.
            try
            {
                RhinoApp.WriteLine("[CollabPrototype] CollabPrototypeConnect running...");
                // If already open, bring it to front
                if (CollabForm.Instance is { } form)
                {
                    RhinoApp.WriteLine("[CollabPrototype] Form instance exists, showing...");
                    // Visible is set first so that a hidden form is shown again before it is
                    // raised.
                    form.Visible = true;
                    form.BringToFront();
                }
                else
                {
                    RhinoApp.WriteLine("[CollabPrototype] Creating new form...");
                    var newForm = new CollabForm();
                    RhinoApp.WriteLine("[CollabPrototype] Form created, showing...");
                    newForm.Show();
                    RhinoApp.WriteLine("[CollabPrototype] Form shown.");
                }
            }
            catch (System.Exception ex)
            {
                RhinoApp.WriteLine($"[CollabPrototype] ERROR in Connect command: {ex.Message}");
                RhinoApp.WriteLine($"[CollabPrototype] Stack: {ex.StackTrace}");
            }
            // Success is returned even after a caught error.
            return Result.Success;
        }
    }
}
