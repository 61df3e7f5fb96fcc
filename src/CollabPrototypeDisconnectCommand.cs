/*
 * Rhino command that ends the collaboration session through the plugin's Sync object, or prints a
 * note when no hub connection is live.
 */
using Rhino;
using Rhino.Commands;

namespace CollabPrototype
{
    public class CollabPrototypeDisconnectCommand : Command
    {
        public override string EnglishName => "CollabPrototypeDisconnect";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var plugin = CollabPrototypePlugin.Instance;
            // The `== true` comparison treats a missing plugin instance as not connected.
            if (plugin?.Sync.Connection.IsConnected == true)
            {
                plugin.Sync.SaveDisconnectAndClose();
            }
            else
            {
                RhinoApp.WriteLine("[CollabPrototype] Not connected.");
            }
            // Reports success either way, including when there was nothing to disconnect.
            return Result.Success;
        }
    }
}
