using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Rhino;

namespace CollabPrototype
{
    /// <summary>
    /// The plug-in's panel: connection state and project, the people online and the project chat.
    /// Connection events arrive on SignalR's threads and are applied on the UI thread.
    /// </summary>
    [System.Runtime.InteropServices.Guid("D8E4F2A1-6B3C-4D5E-A7F0-1C9E2D3B4A5F")]
    public class CollabPrototypePanelControl : UserControl
    {
        /// <summary>
        /// Panels key on the type's GUID, the same id OnLoad registers the panel under.
        /// </summary>
        public static Guid PanelId => typeof(CollabPrototypePanelControl).GUID;

        /// <summary>
        /// Null when the plug-in has not been built; the panel then shows nothing connected.
        /// </summary>
        readonly CollabConnection? _conn = CollabPrototypePlugin.Instance?.Connection;
        readonly Label _statusLabel = new Label { Name = "statusLabel", Dock = DockStyle.Top, Height = 22 };
        readonly ListBox _usersList = new ListBox { Name = "usersList", Dock = DockStyle.Top, Height = 100 };
        readonly ListBox _chatList = new ListBox { Name = "chatList", Dock = DockStyle.Fill };
        readonly TextBox _chatInput = new TextBox { Name = "chatInput", Dock = DockStyle.Fill };
        readonly Button _sendButton = new Button { Name = "sendButton", Text = "Send", Dock = DockStyle.Right, Width = 60 };

        public CollabPrototypePanelControl()
        {
            // Docking runs from the last control added to the first, so the Fill list goes in
            // first and the top rows in bottom-to-top order.
            var inputRow = new Panel { Dock = DockStyle.Bottom, Height = 26 };
            inputRow.Controls.Add(_chatInput);
            inputRow.Controls.Add(_sendButton);
            Controls.Add(_chatList);
            Controls.Add(inputRow);
            Controls.Add(new Label { Text = "Chat", Dock = DockStyle.Top, Height = 18 });
            Controls.Add(_usersList);
            Controls.Add(new Label { Text = "Online", Dock = DockStyle.Top, Height = 18 });
            Controls.Add(_statusLabel);

            _sendButton.Click += OnSend;
            _chatInput.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                OnSend(s, e);
            };

            RefreshAll();
            if (_conn == null) return;
            _conn.ConnectionStatusChanged += OnStatus;
            _conn.JoinedProject += OnStatus;
            _conn.UserIdentityReceived += OnUser;
            _conn.UserJoined += OnUser;
            _conn.UserLeft += OnUser;
            _conn.ChatHistoryReceived += OnHistory;
            _conn.ChatMessageReceived += OnChat;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _conn != null)
            {
                _conn.ConnectionStatusChanged -= OnStatus;
                _conn.JoinedProject -= OnStatus;
                _conn.UserIdentityReceived -= OnUser;
                _conn.UserJoined -= OnUser;
                _conn.UserLeft -= OnUser;
                _conn.ChatHistoryReceived -= OnHistory;
                _conn.ChatMessageReceived -= OnChat;
            }
            base.Dispose(disposing);
        }

        /// Runs an update on the UI thread; dropped while the panel has no window.
        void OnUi(Action action)
        {
            if (IsHandleCreated && !IsDisposed) BeginInvoke(action);
        }

        void OnStatus(string _) => OnUi(RefreshAll);
        void OnUser(UserInfo _) => OnUi(RefreshAll);

        void OnHistory(List<ChatHistoryEntry> history) => OnUi(() =>
        {
            _chatList.Items.Clear();
            foreach (var m in history) AddChatLine(m.Color, m.Username, m.Text);
        });

        void OnChat(ChatIncoming m) => OnUi(() => AddChatLine(m.Color, m.Username, m.Text));

        void AddChatLine(string color, string name, string text)
        {
            _chatList.Items.Add($"{color} {name}: {text}");
            _chatList.TopIndex = _chatList.Items.Count - 1;
        }

        void RefreshAll()
        {
            _statusLabel.Text = _conn == null
                ? "Disconnected"
                : $"{_conn.ConnectionState} — {_conn.CurrentProjectName ?? "(none)"}";
            _usersList.Items.Clear();
            if (_conn == null) return;
            if (_conn.MyIdentity is { } me) _usersList.Items.Add(Person(me) + " (you)");
            List<UserInfo> others;
            lock (_conn.OnlineUsers) { others = new List<UserInfo>(_conn.OnlineUsers); }
            foreach (var user in others) _usersList.Items.Add(Person(user));
        }

        static string Person(UserInfo user) => $"{user.Color} {user.Kaomoji} {user.Username}";

        /// The server echoes a sent message back to everyone, sender included, so only a failed
        /// send is added here.
        async void OnSend(object? sender, EventArgs e)
        {
            var text = _chatInput.Text.Trim();
            if (text.Length == 0) return;
            _chatInput.Clear();
            try
            {
                if (_conn == null) throw new InvalidOperationException("Not connected");
                await _conn.SendChatMessageAsync(text, Guid.NewGuid().ToString());
            }
            catch (Exception ex)
            {
                _chatList.Items.Add("✗ not sent: " + text);
                RhinoApp.WriteLine("[CollabPrototype] Chat not sent: " + ex.Message);
            }
        }
    }
}
