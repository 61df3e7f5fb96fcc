/*
 * Exercises the client connection and the session lifecycle against a running test server. It
 * covers sign-in errors, the replay of project state on join, presence and chat, and each way a
 * session ends: the disconnect command, a second sign-in elsewhere, closing the document, and a
 * dropped link. The nested Proxy sits between client and server so that a test can cut live
 * sockets while the server keeps running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rhino;
using Xunit;

namespace CollabPrototype.Tests
{
    /// <summary>Jobs 3-6 and 17-22: signing in, joining, presence, chat and the ways a session ends.</summary>
    public class SessionTests : SyncTest
    {
        /// <summary>
        /// The project's snapshot file in the server's data folder, which every ending path is
        /// expected to upload to.
        /// </summary>
        string Snapshot => Path.Combine(Server.DataDir, "p1.3dm");

        [Fact]
        public async Task SignInAndTokenErrorsSurfaceTheirMessages()
        {
            var connection = new CollabConnection();
            // Assert.ThrowsAsync matches the exact exception type, so these calls must throw a
            // plain Exception, not a subclass.
            async Task<string> Error(Func<Task> call) => (await Assert.ThrowsAsync<Exception>(call)).Message;

            Assert.Equal("Invalid email or password", await Error(() => connection.LoginAsync(Server.Url, "alice@example.com", "wrong")));
            Assert.Equal("Email and password are required", await Error(() => connection.LoginAsync(Server.Url, "", "alice123")));
            // Nothing listens at this address, so the message must come from the connection
            // failure itself.
            Assert.StartsWith("Cannot reach server:", await Error(() => connection.LoginAsync("http://127.0.0.1:9", "alice@example.com", "alice123")));
            Assert.Equal("Session expired. Please sign in again.", await Error(() => connection.VerifyTokenAsync(Server.Url, "stale")));
            Assert.Equal("Failed to load projects. Please sign in again.", await Error(() => connection.FetchProjectsAsync(Server.Url, "stale")));

            var login = await connection.LoginAsync(Server.Url, "alice@example.com", "alice123");
            Assert.Equal("Alice", (await connection.VerifyTokenAsync(Server.Url, login.Token)).Name);
            Assert.Equal(new[] { "Tower", "Bridge" }, (await connection.FetchProjectsAsync(Server.Url, login.Token)).Select(p => p.Name));
        }

        [Fact]
        public async Task JoinReplaysTheProjectAndRemovesWhatTheSessionLacks()
        {
            await JoinPeerAsync(Peer);
            var id = Guid.NewGuid();
            // The peer adds, edits and moves one object and also chats before the local join, so
            // every one of these steps must come through the replay.
            await Peer.SendObjectAddedAsync(ObjectSyncTests.PointData(id.ToString(), 1));
            await Peer.SendObjectModifiedAsync(ObjectSyncTests.PointData(id.ToString(), 4));
            await Peer.SendTransformAsync(new TransformData { ObjectIds = new[] { id.ToString() }, Matrix = new double[] { 1, 0, 0, 1, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 } });
            await Peer.SendChatMessageAsync("before you came", "c1");
            var history = new List<ChatHistoryEntry>();
            // The handler is attached before joining because the history arrives during the join.
            Me.ChatHistoryReceived += entries => history.AddRange(entries);
            // This point exists only locally and is not part of the project, so reconciliation
            // must delete it, leaving just the peer's object.
            var local = Run("Point 9,9,9");

            await JoinAsync();
            Pump(() => Doc.Objects.FindId(id)?.Geometry.Points[0].X == 5);
            Assert.Equal(id, Doc.Objects.Single().Id);
            Assert.Contains("Reconciliation: removed 1 orphaned object(s)", Output);
            Assert.Contains("Type CollabPrototypeCameras to see other users' views.", Output);
            Assert.Equal(("Bob", "before you came"), (history.Single().Username, history.Single().Text));
        }

        [Fact]
        public async Task PresenceAndChatReachBothSides()
        {
            await JoinAsync();
            var said = new ConcurrentQueue<ChatIncoming>();
            // The method group enqueues each incoming message so the test can later check that the
            // local handler fired.
            Me.ChatMessageReceived += said.Enqueue;
            await JoinPeerAsync(Peer);
            Pump(() => Output.Contains("Bob joined the project!"));

            Run("CollabPrototypeStatus");
            Assert.Contains("State: Connected", Output);
            Assert.Contains("Project: Tower", Output);
            Assert.Contains("Online: 2", Output);

            await Me.SendChatMessageAsync("hello", "m1");
            var received = Next<ChatIncoming>("ChatMessageReceived");
            // The message must come back with the sender's name and the same client id.
            Assert.Equal(("Alice", "hello", "m1"), (received.Username, received.Text, received.ClientId));
            Pump(() => said.Any());

            await Peer.DisconnectAsync();
            Pump(() => Output.Contains("Bob left the project."));
            Assert.Empty(Me.OnlineUsers);
        }

        [Fact]
        public async Task DisconnectCommandUploadsTheSnapshotAndClosesTheDocument()
        {
            await JoinAsync();
            var id = Run("Box 0,0,0 2,2,2");
            var doc = Doc;

            Run("CollabPrototypeDisconnect");
            // Disconnecting closes the collaborative document, so the current document changes
            // once the upload is done.
            Pump(() => Doc != doc);
            Assert.Contains(id.ToString(), File.ReadAllText(Snapshot));
            Assert.Contains("Upload complete.", Output);
            Assert.False(Me.IsConnected);
            // A null lookup by runtime serial number shows that the old document is gone, not just
            // inactive.
            Assert.Null(RhinoDoc.FromRuntimeSerialNumber(doc.RuntimeSerialNumber));
        }

        [Fact]
        public async Task JoiningElsewhereKicksTheEarlierSessionWhichSavesAndCloses()
        {
            await JoinAsync();
            var id = Run("Point 4,4,4");
            var doc = Doc;

            var elsewhere = new CollabConnection();
            // Signing in with the same account from a second connection ends the first session,
            // which must still save its work before closing.
            await JoinPeerAsync(elsewhere, "alice@example.com", "alice123");
            Pump(() => Doc != doc);
            Assert.Contains("Session ended", Output);
            Assert.Contains(id.ToString(), File.ReadAllText(Snapshot));
            Assert.True(elsewhere.IsConnected);
            await elsewhere.DisconnectAsync();
        }

        [Fact]
        public async Task ClosingTheDocumentUploadsTheSnapshotAndDisconnects()
        {
            await JoinAsync();
            var id = Run("Point 1,2,3");

            Run("Close");
            // Both conditions are awaited together because the upload and the disconnect finish in
            // no fixed order.
            Pump(() => !Me.IsConnected && File.Exists(Snapshot));
            Assert.Contains(id.ToString(), File.ReadAllText(Snapshot));
        }

        [Fact]
        public async Task DroppedConnectionRejoinsAndAFinalDropClosesTheDocument()
        {
            using var proxy = new Proxy(Server.Url);
            await JoinAsync(proxy.Url);
            await JoinPeerAsync(Peer);
            var doc = Doc;

            proxy.Cut();
            Pump(() => Output.Contains("Reconnecting"));
            // Two completion lines mean the first join plus one successful rejoin after the cut.
            Pump(() => Output.Split('\n').Count(l => l.Contains("Sync reconciliation complete.")) == 2);
            var id = Guid.NewGuid();
            await Peer.SendObjectAddedAsync(ObjectSyncTests.PointData(id.ToString(), 1));
            // Edits from the peer must reach the rejoined session.
            Pump(() => Doc.Objects.FindId(id) != null);

            // Every retry fails once the way to the server is gone: about 47 s of waiting.
            proxy.Dispose();
            // The second argument widens the wait to cover the retries described above.
            Pump(() => Doc != doc, 90);
            Assert.Contains("Disconnected: ", Output);
        }


        /// <summary>Forwards loopback connections to the server, so that a test can cut them.</summary>
        sealed class Proxy : IDisposable
        {
            /// <summary>
            /// Port 0 lets the operating system pick a free port, which is then read back for Url.
            /// </summary>
            readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            readonly ConcurrentQueue<TcpClient> _open = new ConcurrentQueue<TcpClient>();

            public Proxy(string target)
            {
                _listener.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;
                Task.Run(async () =>
                {
                    while (true)
                    {
                        var client = await _listener.AcceptTcpClientAsync();
                        var server = new TcpClient();
                        // Only the port of the target is used; every forwarded connection goes to
                        // loopback.
                        await server.ConnectAsync(IPAddress.Loopback, new Uri(target).Port);
                        // Both ends are recorded so that Cut can close either side of every pair.
                        _open.Enqueue(client);
                        _open.Enqueue(server);
                        _ = Pipe(client, server);
                        _ = Pipe(server, client);
                    }
                });
            }

            public string Url { get; }

            /// <summary>
            /// Copies one direction until the stream ends or throws, then closes both sockets, so
            /// the pipe running the other way also stops.
            /// </summary>
            static async Task Pipe(TcpClient from, TcpClient to)
            {
                try { await from.GetStream().CopyToAsync(to.GetStream()); } catch (Exception) { }
                from.Close();
                to.Close();
            }

            /// <summary>
            /// Drops every connection opened so far but leaves the listener running, so a client
            /// can reconnect through the proxy.
            /// </summary>
            public void Cut()
            {
                while (_open.TryDequeue(out var connection)) connection.Close();
            }

            public void Dispose()
            {
                // The listener is stopped before Cut so that no new connection can be accepted
                // after the sockets are closed.
                _listener.Stop();
                Cut();
            }
        }
    }
}
