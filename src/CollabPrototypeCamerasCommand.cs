/*
 * Toggles drawing of other users' cameras and reports the new ON/OFF state, but only while the
 * sync connection is open.
 */
using Rhino;
using Rhino.Commands;

namespace CollabPrototype
{
    /// <summary>
    /// Toggle showing other users' cameras in the viewport.
    /// </summary>
    public class CollabPrototypeCamerasCommand : Command
    {
        public override string EnglishName => "CollabPrototypeCameras";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var plugin = CollabPrototypePlugin.Instance;
            // A missing plugin makes the whole chain null, and null != true, so that case is
            // reported as not connected.
            if (plugin?.Sync.Connection.IsConnected != true)
            {
                RhinoApp.WriteLine("[CollabPrototype] Not connected.");
                return Result.Success;
            }

            var on = plugin.Sync.ToggleCameras();
            RhinoApp.WriteLine($"[CollabPrototype] Cameras {(on ? "ON" : "OFF")}");
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
