using System;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Rhino;

namespace CollabPrototype
{
    /// <summary>
    /// The sign-in and project window. Signs in (or resumes a saved session), lists the projects
    /// and joins the chosen one on the active document. Errors are shown as the text the
    /// connection gives.
    /// </summary>
    public class CollabForm : Form
    {
        static readonly string SessionPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CollabPrototype", "session.json");

        /// <summary>
        /// The open form, or null once it has closed, so CollabPrototypeConnect makes a new one.
        /// </summary>
        public static CollabForm? Instance { get; private set; }

        readonly TextBox _serverBox = new TextBox { Name = "serverBox", Text = "http://localhost:5000", Dock = DockStyle.Fill };
        readonly TextBox _emailBox = new TextBox { Name = "emailBox", Dock = DockStyle.Fill };
        readonly TextBox _passwordBox = new TextBox { Name = "passwordBox", PasswordChar = '*', Dock = DockStyle.Fill };
        readonly Button _signInButton = new Button { Name = "signInButton", Text = "Sign in", AutoSize = true };
        readonly Label _errorLabel = new Label { Name = "errorLabel", ForeColor = Color.Firebrick, AutoSize = true };
        readonly ListBox _projectsList = new ListBox { Name = "projectsList", DisplayMember = "Name", Dock = DockStyle.Fill };
        readonly Button _joinButton = new Button { Name = "joinButton", Text = "Join", AutoSize = true };
        readonly Label _statusLabel = new Label { Name = "statusLabel", AutoSize = true };
        readonly TableLayoutPanel _layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
        readonly CollabConnection _conn;
        /// <summary>
        /// The server URL and token of the signed-in session; null until sign-in or resume succeeds.
        /// </summary>
        string? _url;
        string? _token;

        public CollabForm()
        {
            _conn = CollabPrototypePlugin.Instance.Connection;
            Instance = this;
            Text = "CollabPrototype";
            ClientSize = new Size(380, 440);
            StartPosition = FormStartPosition.CenterScreen;

            _layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddRow("Server", _serverBox);
            AddRow("E-mail", _emailBox);
            AddRow("Password", _passwordBox);
            AddRow("", _signInButton);
            AddRow(null, _errorLabel);
            AddRow(null, new Label { Text = "Projects", AutoSize = true });
            AddRow(null, _projectsList, fill: true);
            AddRow(null, _joinButton);
            AddRow(null, _statusLabel);
            Controls.Add(_layout);
            AcceptButton = _signInButton;

            _statusLabel.Text = "Status: " + _conn.ConnectionState;
            _conn.ConnectionStatusChanged += OnStatusChanged;
            _signInButton.Click += OnSignIn;
            _joinButton.Click += OnJoin;
            Load += OnLoadResume;
            FormClosed += (s, e) =>
            {
                _conn.ConnectionStatusChanged -= OnStatusChanged;
                if (Instance == this) Instance = null;
            };
        }

        /// <summary>
        /// Adds one table row: a caption in the first column and the control in the second, or,
        /// without a caption, the control across both columns.
        /// </summary>
        void AddRow(string? caption, Control control, bool fill = false)
        {
            int row = _layout.RowCount++;
            _layout.RowStyles.Add(fill ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));
            if (caption == null)
            {
                _layout.Controls.Add(control, 0, row);
                _layout.SetColumnSpan(control, 2);
                return;
            }
            _layout.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
            _layout.Controls.Add(control, 1, row);
        }

        /// Connection events come on SignalR's threads, so the label is updated through the form.
        void OnStatusChanged(string status)
        {
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(new Action(() => _statusLabel.Text = "Status: " + status));
        }

        /// Resumes a saved session without the password when one is kept.
        async void OnLoadResume(object? sender, EventArgs e)
        {
            if (!File.Exists(SessionPath)) return;
            try
            {
                var root = JsonDocument.Parse(File.ReadAllText(SessionPath)).RootElement;
                var url = CollabConnection.ReadString(root, "ServerUrl", "serverUrl") ?? "";
                var token = CollabConnection.ReadString(root, "Token", "token") ?? "";
                _serverBox.Text = url;
                var result = await _conn.VerifyTokenAsync(url, token);
                RhinoApp.WriteLine($"[CollabPrototype] Session resumed for {result.Name}.");
                await SignedIn(url, result.Token);
            }
            catch (Exception ex) { _errorLabel.Text = ex.Message; }
        }

        async void OnSignIn(object? sender, EventArgs e)
        {
            _errorLabel.Text = "";
            try
            {
                var url = _serverBox.Text;
                var result = await _conn.LoginAsync(url, _emailBox.Text, _passwordBox.Text);
                RhinoApp.WriteLine($"[CollabPrototype] Signed in as {result.Name}.");
                await SignedIn(url, result.Token);
            }
            catch (Exception ex) { _errorLabel.Text = ex.Message; }
        }

        /// Keeps the session in use, saves it for the next start and lists the projects.
        async Task SignedIn(string url, string token)
        {
            _url = url;
            _token = token;
            Directory.CreateDirectory(Path.GetDirectoryName(SessionPath));
            File.WriteAllText(SessionPath, JsonSerializer.Serialize(new { ServerUrl = url, Token = token }));

            var projects = await _conn.FetchProjectsAsync(url, token);
            _projectsList.Items.Clear();
            foreach (var project in projects) _projectsList.Items.Add(project);
            _errorLabel.Text = "";
        }

        async void OnJoin(object? sender, EventArgs e)
        {
            _errorLabel.Text = "";
            if (_projectsList.SelectedItem is not ProjectInfo project || _url == null || _token == null)
            {
                _errorLabel.Text = "Sign in and choose a project first.";
                return;
            }
            try
            {
                var sync = CollabPrototypePlugin.Instance.Sync;
                RhinoApp.WriteLine($"[CollabPrototype] Joining project {project.Name}...");
                sync.SetDisconnecting(false);
                sync.ResetSyncState();
                sync.SetConnectedDocument(RhinoDoc.ActiveDoc);
                // A disconnect removes the layout poll, so it is put back (once) for this session.
                sync.StopLayoutPolling();
                sync.StartLayoutPolling();
                if (!_conn.IsConnected) await _conn.ConnectAsync(_url, _token);
                _conn.CurrentProjectName = project.Name;
                await _conn.JoinProjectAsync(project.Id);
            }
            catch (Exception ex) { _errorLabel.Text = ex.Message; }
        }
    }
}
