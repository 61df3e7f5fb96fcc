// Stand-in for Rhino's API (RhinoCommon), which can't be had here: the application, commands,
// plug-ins and panels, with the few hooks that a host program sets or calls to play Rhino's part.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.PlugIns;

namespace Rhino
{
    public static class RhinoApp
    {
        static readonly object WriteLock = new object();

        /// <summary>Host hook: runs an action on the host's UI thread, later. Unset (as in tests), callbacks run inline.</summary>
        public static Action<Action> UiThreadInvoker { get; set; }

        /// <summary>Host hook: runs one command line; RunScript hands its script to it.</summary>
        public static Func<string, bool> ScriptRunner { get; set; }

        public static event EventHandler Idle;

        /// <summary>Host hook: raised by the host whenever it is idle.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        public static void WriteLine(string message)
        {
            lock (WriteLock) Console.WriteLine(message);
        }

        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            var invoker = UiThreadInvoker;
            if (invoker == null) method.DynamicInvoke(args);
            else invoker(() => method.DynamicInvoke(args));
        }

        public static bool RunScript(string script, bool echo) => ScriptRunner?.Invoke(script) ?? false;
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }

    public enum RunMode { Interactive, Scripted }

    public class CommandEventArgs : EventArgs { }

    public abstract class Command
    {
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        public static event EventHandler<CommandEventArgs> EndCommand;

        /// <summary>Host hook: runs the command on a document.</summary>
        public Result Execute(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);

        /// <summary>Host hook: raised after every command, the host's own included.</summary>
        public static void RaiseEndCommand() => EndCommand?.Invoke(null, new CommandEventArgs());
    }
}

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled, WhenNeeded, AtStartup }

    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }

        /// <summary>Host hook: loads the plug-in.</summary>
        public LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);

        /// <summary>Host hook: called once when the host exits.</summary>
        public void Shutdown() => OnShutdown();
    }
}

namespace Rhino.UI
{
    public enum PanelType { PerDoc, System }

    /// <summary>Panels are keyed by the GUID of their control type.</summary>
    public static class Panels
    {
        static readonly Dictionary<Guid, (Type Type, string Caption)> Registered = new Dictionary<Guid, (Type, string)>();
        static readonly HashSet<Guid> Visible = new HashSet<Guid>();

        /// <summary>Host hook: shows a control of the given type under the caption.</summary>
        public static Action<Type, string> Opener { get; set; }

        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, Icon icon) =>
            Registered[panelType.GUID] = (panelType, caption);

        public static void OpenPanel(Guid panelId)
        {
            if (Visible.Contains(panelId) || Opener == null || !Registered.TryGetValue(panelId, out var panel)) return;
            Opener(panel.Type, panel.Caption);
            Visible.Add(panelId);
        }

        public static bool IsPanelVisible(Guid panelId) => Visible.Contains(panelId);
    }
}
