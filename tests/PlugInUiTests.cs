/*
 * Drives the plug-in's Windows Forms user interface the way a user would, by finding controls by
 * name, typing into them and pressing their buttons. Each test waits with Pump for the condition
 * the interface must reach after asynchronous network work. The tests check four things: startup
 * opens the panel and the sign-in form, the form signs in and keeps a session file, the panel
 * shows presence and chat, and shutdown detaches the plug-in from the document.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Rhino;
using Rhino.UI;
using Xunit;

namespace CollabPrototype.Tests
{
    /// <summary>Jobs 1-5, 17, 18 and 23: loading, the sign-in window, the panel and shutdown.</summary>
    public class PlugInUiTests : SyncTest
    {
        /// <summary>
        /// Searches all descendants, not just direct children. Single throws if the name matches no
        /// control or several controls, and the cast throws if the control has another type, so a
        /// renamed or duplicated control fails the test at once.
        /// </summary>
        static T Find<T>(Control parent, string name) where T : Control => (T)parent.Controls.Find(name, true).Single();

        /// <summary>
        /// Button.PerformClick only raises Click when the button can be selected, so the control
        /// must be visible and enabled, which is why the tests show their forms first.
        /// </summary>
        static void Click(Control parent, string name) => Find<Button>(parent, name).PerformClick();

        [Fact]
        public void LoadOpensThePanelAndTheFormOnIdleAndConnectBringsTheFormBack()
        {
            Type panel = null;
            // The hook records which panel type would open instead of opening one, and it is
            // cleared right after so that later idle events behave normally.
            Panels.Opener = (type, caption) => panel = type;
            RhinoApp.RaiseIdle();
            Panels.Opener = null;
            Assert.Equal(typeof(CollabPrototypePanelControl), panel);
            var form = CollabForm.Instance;
            Assert.True(form.Visible);

            form.Hide();
            Run("CollabPrototypeConnect");
            // A hidden form is reused by the connect command rather than replaced.
            Assert.Same(form, CollabForm.Instance);
            Assert.True(form.Visible);
            form.Close();
            // Closing the form clears the single instance, so the next connect must build a new
            // form.
            Assert.Null(CollabForm.Instance);
            Run("CollabPrototypeConnect");
            Assert.NotNull(CollabForm.Instance);
        }

        [Fact]
        public void SignInShowsErrorsListsProjectsJoinsAndTheNextStartResumes()
        {
            var form = Show(new CollabForm());
            Find<TextBox>(form, "serverBox").Text = Server.Url;
            Find<TextBox>(form, "emailBox").Text = "alice@example.com";
            Find<TextBox>(form, "passwordBox").Text = "wrong";
            Click(form, "signInButton");
            // The label starts empty, so any text at all means the failed sign-in has finished.
            Pump(() => Find<Label>(form, "errorLabel").Text != "");
            Assert.Equal("Invalid email or password", Find<Label>(form, "errorLabel").Text);

            Find<TextBox>(form, "passwordBox").Text = "alice123";
            Click(form, "signInButton");
            var projects = Find<ListBox>(form, "projectsList");
            Pump(() => projects.Items.Count == 2);
            projects.SelectedIndex = 0;
            Click(form, "joinButton");
            Pump(() => Output.Contains("Sync reconciliation complete."));
            // Selecting index 0 and joining must land in the first project listed, both by name
            // and by id.
            Assert.Equal(("Tower", "p1"), (Me.CurrentProjectName, Me.CurrentProjectId));
            Pump(() => Find<Label>(form, "statusLabel").Text == "Status: Connected");
            form.Close();

            // A fresh form with no typed credentials must still list projects, which proves the
            // session saved by the previous sign-in was picked up.
            var next = Show(new CollabForm());
            Pump(() => Find<ListBox>(next, "projectsList").Items.Count == 2);
            Assert.Contains("Session resumed for Alice.", Output);
            next.Close();

            var session = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CollabPrototype", "session.json");
            // Swapping the saved token for an unknown one makes the stored session invalid without
            // deleting it, so the expired-session path runs.
            File.WriteAllText(session, File.ReadAllText(session).Replace(Me.LoggedInUser.Token, "stale"));
            var expired = Show(new CollabForm());
            Pump(() => Find<Label>(expired, "errorLabel").Text != "");
            Assert.Equal("Session expired. Please sign in again.", Find<Label>(expired, "errorLabel").Text);
            // Removing the file keeps later tests from resuming this session.
            File.Delete(session);
        }

        [Fact]
        public void PanelShowsPeopleOnlineHistoryAndChatAndMarksAFailedSend()
        {
            var window = new Form();
            var panel = new CollabPrototypePanelControl { Dock = DockStyle.Fill };
            window.Controls.Add(panel);
            Show(window);
            var chat = Find<ListBox>(panel, "chatList");
            // Sending before any project is joined must fail, and the line is kept in the chat
            // list with a failure mark.
            Find<TextBox>(panel, "chatInput").Text = "too early";
            Click(panel, "sendButton");
            Pump(() => chat.Items.Count == 1);
            Assert.Equal("✗ not sent: too early", chat.Items[0]);

            // The async calls run on the thread pool because Wait blocks this thread, and
            // continuations posted back to it would never run.
            Task.Run(async () =>
            {
                await JoinPeerAsync(Peer);
                await Peer.SendChatMessageAsync("before you came", "c1");
            }).Wait();
            // The peer's message was sent before this join, so it can reach the chat list only as
            // history.
            Task.Run(() => JoinAsync()).Wait();
            var users = Find<ListBox>(panel, "usersList");
            Pump(() => users.Items.Count == 2 && chat.Items.Contains("🟢 Bob: before you came"));
            // The local user is listed first and marked as "you", ahead of the peer.
            Assert.Equal(new object[] { "🔵 (•‿•) Alice (you)", "🟢 (^_^) Bob" }, users.Items.Cast<object>());
            Assert.StartsWith("Connected — Tower", Find<Label>(panel, "statusLabel").Text);

            Find<TextBox>(panel, "chatInput").Text = "hello";
            Click(panel, "sendButton");
            Pump(() => chat.Items.Contains("🔵 Alice: hello"));
            window.Close();
        }

        [Fact]
        public async Task ShutdownDisconnectsAndDetachesFromTheDocument()
        {
            await JoinAsync();
            await JoinPeerAsync(Peer);

            // Shutdown must drop the connection without the test disconnecting.
            Plugin.Shutdown();
            Assert.False(Me.IsConnected);
            var login = await Me.LoginAsync(Server.Url, "alice@example.com", "alice123");
            await Me.ConnectAsync(Server.Url, login.Token);
            await Me.JoinProjectAsync("p1");
            // After reconnecting and rejoining, this new point serves as the probe: nothing may
            // follow it, because shutdown detached the document even though the connection is live
            // again.
            Run("Point 1,1,1");
            NothingMore();
        }
    }
}
