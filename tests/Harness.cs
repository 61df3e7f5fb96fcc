using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Rhino;
using Rhino.PlugIns;
using RhinoHost;
using Xunit;

// The plug-in and the Rhino API hang on static state (the active document, Rhino's events).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CollabPrototype.Tests
{
    /// <summary>The server stand-in on a free loopback port, with a data folder of its own.</summary>
    public sealed class Server : IDisposable
    {
        public static readonly string Root = FindRoot(AppContext.BaseDirectory);
        readonly Process _process;

        public string Url { get; }
        public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "collab-tests", Guid.NewGuid().ToString("N"));

        public Server()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var dll = Path.Combine(Root, "stubs", "CollabServer", "bin", "Debug", "net10.0", "CollabServer.dll");
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url} --DataDir \"{DataDir}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            _process.OutputDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            using var http = new HttpClient();
            for (var end = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100))
            {
                try { http.GetAsync(Url + "/api/projects").Wait(); return; }
                catch (AggregateException) when (DateTime.UtcNow < end) { }
            }
        }

        static string FindRoot(string dir) =>
            File.Exists(Path.Combine(dir, "CollabPrototype.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar)));

        public void Dispose() => _process.Kill();
    }

    /// <summary>
    /// One document with a SyncEngine attached as the plug-in attaches it ("me", signed in as Alice), and
    /// a bare connection playing the peer (Bob). The test thread plays Rhino's UI thread: Pump runs what
    /// the plug-in hands to RhinoApp.InvokeOnUiThread.
    /// </summary>
    public abstract class SyncTest : IDisposable
    {
        readonly BlockingCollection<Action> _ui = new BlockingCollection<Action>();
        readonly ConcurrentQueue<(string Name, object Data)> _toPeer = new ConcurrentQueue<(string, object)>();
        readonly StringWriter _output = new StringWriter();
        readonly TextWriter _console = Console.Out;

        protected readonly Server Server = new Server();
        protected readonly CollabPrototypePlugin Plugin;
        protected readonly CollabConnection Peer = new CollabConnection();

        static SyncTest()
        {
            // The form keeps its session in the application-data folder: one of the tests' own.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "collab-tests", "config"));
        }

        /// <summary>Starts as the host starts: a new document, then the plug-in constructed and loaded.</summary>
        protected SyncTest()
        {
            Console.SetOut(TextWriter.Synchronized(_output));
            RhinoApp.UiThreadInvoker = _ui.Add;
            RhinoApp.ScriptRunner = CommandLine.Run;
            RhinoDoc.Create();
            Plugin = (CollabPrototypePlugin)CommandLine.LoadPlugIn(typeof(CollabPrototypePlugin).Assembly.Location);
            string error = "";
            Assert.Equal(LoadReturnCode.Success, Plugin.Load(ref error));
            Peer.ObjectAdded += d => _toPeer.Enqueue(("ObjectAdded", d));
            Peer.ObjectDeleted += (id, user) => _toPeer.Enqueue(("ObjectDeleted", id));
            Peer.ObjectModified += d => _toPeer.Enqueue(("ObjectModified", d));
            Peer.ObjectsTransformed += d => _toPeer.Enqueue(("ObjectsTransformed", d));
            Peer.ObjectLocked += d => _toPeer.Enqueue(("ObjectLocked", d));
            Peer.ObjectUnlocked += id => _toPeer.Enqueue(("ObjectUnlocked", id));
            Peer.LayerAdded += d => _toPeer.Enqueue(("LayerAdded", d));
            Peer.LayerModified += d => _toPeer.Enqueue(("LayerModified", d));
            Peer.LayerDeleted += d => _toPeer.Enqueue(("LayerDeleted", d));
            Peer.LayoutAdded += d => _toPeer.Enqueue(("LayoutAdded", d));
            Peer.LayoutModified += d => _toPeer.Enqueue(("LayoutModified", d));
            Peer.LayoutDeleted += d => _toPeer.Enqueue(("LayoutDeleted", d));
            Peer.CameraUpdated += d => _toPeer.Enqueue(("CameraUpdated", d));
            Peer.ChatMessageReceived += d => _toPeer.Enqueue(("ChatMessageReceived", d));
        }

        protected CollabConnection Me => Plugin.Connection;
        protected SyncEngine Sync => Plugin.Sync;
        protected static RhinoDoc Doc => RhinoDoc.ActiveDoc;
        protected string Output => _output.ToString();

        /// <summary>Signs in and joins project p1 on the active document, in the order the form does, then waits for the reconciliation.</summary>
        protected async Task JoinAsync(string url = null)
        {
            url ??= Server.Url;
            var login = await Me.LoginAsync(url, "alice@example.com", "alice123");
            Sync.SetDisconnecting(false);
            Sync.ResetSyncState();
            Sync.SetConnectedDocument(Doc);
            Sync.StopLayoutPolling();
            Sync.StartLayoutPolling();
            await Me.ConnectAsync(url, login.Token);
            Me.CurrentProjectName = "Tower";
            await Me.JoinProjectAsync("p1");
            Pump(() => Output.Contains("Sync reconciliation complete."));
        }

        protected async Task JoinPeerAsync(CollabConnection peer, string email = "bob@example.com", string password = "bob123")
        {
            var login = await peer.LoginAsync(Server.Url, email, password);
            var joined = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            peer.JoinedProject += id => joined.TrySetResult(true);
            await peer.ConnectAsync(Server.Url, login.Token);
            await peer.JoinProjectAsync("p1");
            await joined.Task;
        }

        /// <summary>Runs one command line as typed in the host; returns the id of the newest object.</summary>
        protected static Guid Run(string line)
        {
            CommandLine.Run(line);
            return Doc.Objects.LastOrDefault()?.Id ?? Guid.Empty;
        }

        /// <summary>
        /// Shows a window. Its async handlers then resume where Pump runs them: Mono's own Windows Forms
        /// context would send them to the first thread that ever made a window, which xunit may not use again.
        /// </summary>
        protected T Show<T>(T window) where T : Form
        {
            var context = new PumpedContext(_ui);
            SynchronizationContext.SetSynchronizationContext(context);
            window.Show();
            SynchronizationContext.SetSynchronizationContext(context);
            return window;
        }

        sealed class PumpedContext : SynchronizationContext
        {
            readonly BlockingCollection<Action> _queue;
            public PumpedContext(BlockingCollection<Action> queue) { _queue = queue; }
            public override void Post(SendOrPostCallback callback, object state) => _queue.Add(() => callback(state));
        }

        /// <summary>Plays the UI thread until the condition holds; fails after 15 s.</summary>
        protected void Pump(Func<bool> done, int seconds = 15)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); !done();)
            {
                Application.DoEvents();
                if (_ui.TryTake(out var action, 20)) action();
                else Assert.True(DateTime.UtcNow < end, "Timed out waiting. Output:\n" + Output);
            }
        }

        /// <summary>The next message the peer got, which must be of the given kind.</summary>
        protected T Next<T>(string name)
        {
            (string Name, object Data) message = default;
            Pump(() => _toPeer.TryDequeue(out message));
            Assert.Equal(name, message.Name);
            return (T)message.Data;
        }

        /// <summary>Plays the UI thread for a second, then checks that the peer got nothing more.</summary>
        protected void NothingMore()
        {
            var end = DateTime.UtcNow.AddSeconds(1);
            Pump(() => DateTime.UtcNow > end);
            Assert.Empty(_toPeer.Select(m => m.Name));
        }

        public virtual void Dispose()
        {
            Plugin.Shutdown();
            foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Close();
            Peer.DisconnectAsync().Wait();
            RhinoApp.UiThreadInvoker = null;
            Console.SetOut(_console);
            Server.Dispose();
        }
    }
}
