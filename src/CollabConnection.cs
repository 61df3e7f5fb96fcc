/*
 * Wraps a collaboration server's HTTP API and SignalR hub for a Rhino client. Callers first
 * authenticate with LoginAsync or VerifyTokenAsync, which store the server URL, token and user
 * name. ConnectAsync then opens the hub at /collab, routes each server broadcast into a matching
 * C# event and tracks connection state, and JoinProjectAsync selects the project whose broadcasts
 * arrive. The Send methods push local edits to the hub, and SaveProjectFileAsync uploads a file
 * over HTTP using the stored token and project id. OnlineUsers is shared between hub callbacks and
 * callers and is guarded by locking on the list itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;

namespace CollabPrototype
{
    /// <summary>
    /// Disposing an instance runs DisconnectAsync, so `await using` ends the session the same way
    /// an explicit disconnect does.
    /// </summary>
    public class CollabConnection : IAsyncDisposable
    {
        /// <summary>
        /// All instances use this client for login, token checks, project listing and upload; the
        /// first three turn its timeout (a TaskCanceledException) into a readable timed-out
        /// message.
        /// </summary>
        static readonly HttpClient Http = new HttpClient(); // shared — don't dispose

        /// Reads a PascalCase or camelCase string property from a server broadcast; null when neither is present.
        internal static string? ReadString(JsonElement el, string pascal, string camel)
            => el.TryGetProperty(pascal, out var v) ? v.GetString() : el.TryGetProperty(camel, out var v2) ? v2.GetString() : null;

        /// <summary>
        /// Null until ConnectAsync and again after DisconnectAsync; every Send method checks it
        /// before calling the hub.
        /// </summary>
        HubConnection? _connection;
        /// <summary>
        /// Set by the login, verify and connect methods and read by SaveProjectFileAsync, which
        /// refuses to run while either this or the token is null.
        /// </summary>
        string? _serverUrl;
        string? _token;
        /// <summary>
        /// Sent as the display name with JoinProject, with "Anonymous" used when it is null.
        /// </summary>
        public string? Username { get; set; }
        /// <summary>
        /// Set by JoinProjectAsync and used both to rejoin after an automatic reconnect and as the
        /// upload target.
        /// </summary>
        public string? CurrentProjectId { get; private set; }
        public string? CurrentProjectName { get; set; }
        /// <summary>
        /// Changed from hub callbacks, so readers should lock on the list as the handlers here do;
        /// it holds at most one entry per Username as long as only these handlers add to it.
        /// </summary>
        public List<UserInfo> OnlineUsers { get; } = new();
        public UserInfo? MyIdentity { get; private set; }
        /// <summary>
        /// Holds "Disconnected", "Connected", "Reconnecting", or "Disconnected: " followed by the
        /// close error's message.
        /// </summary>
        public string ConnectionState { get; private set; } = "Disconnected";
        public LoginResult? LoggedInUser { get; private set; }
        /// <summary>
        /// Both read the live hub state, so they can differ from ConnectionState, which only
        /// changes in the lifecycle handlers and connect/disconnect.
        /// </summary>
        public bool IsConnected => _connection?.State == HubConnectionState.Connected;
        public bool IsReconnecting => _connection?.State == HubConnectionState.Reconnecting;

        /// Authenticate with server. Returns token + user info.
        public async Task<LoginResult> LoginAsync(string serverUrl, string email, string password)
        {
            // Stored before the request, so it stays set even when the login fails.
            _serverUrl = serverUrl;
            var body = new StringContent(
                JsonSerializer.Serialize(new { email, password }),
                Encoding.UTF8, "application/json");

            HttpResponseMessage response;
            // Network failures and timeouts are rethrown as plain exceptions with a readable
            // message, so callers see only the message text.
            try { response = await Http.PostAsync($"{serverUrl}/api/users/login", body); }
            catch (HttpRequestException ex) { throw new Exception($"Cannot reach server: {ex.Message}"); }
            catch (TaskCanceledException) { throw new Exception("Connection timed out. Check your internet."); }

            if (!response.IsSuccessStatusCode)
            {
                // Kept when the error body is not JSON, has no "error" property, or that property
                // is not a string; the empty catch covers the parse and type failures.
                string errorMsg = "Invalid email or password";
                try
                {
                    var errBody = await response.Content.ReadAsStringAsync();
                    var errJson = JsonDocument.Parse(errBody).RootElement;
                    if (errJson.TryGetProperty("error", out var errProp))
                        errorMsg = errProp.GetString() ?? errorMsg;
                }
                catch { }
                throw new Exception(errorMsg);
            }
            // On success the body must hold "token" and a "user" object with id, email, name and
            // role; a missing property throws KeyNotFoundException, while JSON null values become
            // empty strings.
            var json = await response.Content.ReadAsStringAsync();
            var root = JsonDocument.Parse(json).RootElement;
            var user = root.GetProperty("user");

            var result = new LoginResult
            {
                Token = root.GetProperty("token").GetString() ?? "",
                UserId = user.GetProperty("id").GetString() ?? "",
                Email = user.GetProperty("email").GetString() ?? "",
                Name = user.GetProperty("name").GetString() ?? "",
                Role = user.GetProperty("role").GetString() ?? "",
            };
            // Stores the session so later calls can use it without the caller passing the token
            // again.
            _token = result.Token;
            Username = result.Name;
            LoggedInUser = result;
            return result;
        }

        /// Verify a previously-saved token is still valid.
        public async Task<LoginResult> VerifyTokenAsync(string serverUrl, string token)
        {
            _serverUrl = serverUrl;
            // Expects the same response shape as login, sending the saved token as a Bearer header
            // instead of credentials.
            var request = new HttpRequestMessage(HttpMethod.Get, $"{serverUrl}/api/auth/me");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            HttpResponseMessage response;
            try { response = await Http.SendAsync(request); }
            catch (HttpRequestException ex) { throw new Exception($"Cannot reach server: {ex.Message}"); }
            catch (TaskCanceledException) { throw new Exception("Connection timed out. Check your internet."); }

            if (!response.IsSuccessStatusCode)
            {
                // Any non-success status, server errors included, is reported as an expired
                // session.
                throw new Exception("Session expired. Please sign in again.");
            }

            var json = await response.Content.ReadAsStringAsync();
            var root = JsonDocument.Parse(json).RootElement;
            var user = root.GetProperty("user");

            var result = new LoginResult
            {
                Token = root.GetProperty("token").GetString() ?? "",
                UserId = user.GetProperty("id").GetString() ?? "",
                Email = user.GetProperty("email").GetString() ?? "",
                Name = user.GetProperty("name").GetString() ?? "",
                Role = user.GetProperty("role").GetString() ?? "",
            };
            // The token from the response replaces the one passed in, so whatever the server
            // returns here becomes the stored token.
            _token = result.Token;
            Username = result.Name;
            LoggedInUser = result;
            return result;
        }

        /// Fetch projects from server using a JWT token.
        public async Task<List<ProjectInfo>> FetchProjectsAsync(string serverUrl, string token)
        {
            // Uses the token passed in rather than the stored one and leaves _serverUrl untouched.
            var request = new HttpRequestMessage(HttpMethod.Get, $"{serverUrl}/api/projects");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            HttpResponseMessage response;
            try { response = await Http.SendAsync(request); }
            catch (HttpRequestException ex) { throw new Exception($"Cannot reach server: {ex.Message}"); }
            catch (TaskCanceledException) { throw new Exception("Connection timed out. Check your internet."); }

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception("Failed to load projects. Please sign in again.");
            }

            var json = await response.Content.ReadAsStringAsync();
            // Case-insensitive matching maps camelCase JSON onto the properties; a literal null
            // body yields an empty list rather than null.
            return JsonSerializer.Deserialize<List<ProjectInfo>>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? new List<ProjectInfo>();
        }

        public async Task ConnectAsync(string serverUrl, string token)
        {
            // Stored again so connecting with a saved token works without a login call in the same
            // session.
            _serverUrl = serverUrl;
            _token = token;

            // Token rides as a header, never in the URL — query-string tokens get logged by proxies.
            _connection = new HubConnectionBuilder()
                .WithUrl($"{serverUrl}/collab", options =>
                {
                    options.Headers.Add("Authorization", $"Bearer {token}");
                })
                .WithAutomaticReconnect(new[] {
                    TimeSpan.Zero,
                    TimeSpan.FromSeconds(2),
                    TimeSpan.FromSeconds(5),
                    TimeSpan.FromSeconds(10),
                    TimeSpan.FromSeconds(30),
                })
                .Build();

            // Client timeout must comfortably exceed the server's 15s keepalive,
            // or healthy-but-quiet connections (idle Rhino session) get torn down
            // and trigger a replay burst on reconnect.
            _connection.ServerTimeout = TimeSpan.FromSeconds(60);
            // The client pings every 15 s; with the five retry delays above (0, 2, 5, 10 and 30
            // s), a dropped connection is retried five times over about 47 s of waiting before the
            // hub gives up and raises Closed.
            _connection.KeepAliveInterval = TimeSpan.FromSeconds(15);

            // Handlers are registered before StartAsync so messages arriving right after the start
            // already have a handler; most just forward the typed payload to the event of the same
            // name.
            _connection.On<RhinoObjectData>("ObjectAdded", data => ObjectAdded?.Invoke(data));
            _connection.On<string, UserInfo>("ObjectDeleted", (id, info) => ObjectDeleted?.Invoke(id, info));
            _connection.On<RhinoObjectData>("ObjectModified", data => ObjectModified?.Invoke(data));
            _connection.On<TransformData>("ObjectsTransformed", data => ObjectsTransformed?.Invoke(data));
            _connection.On<AttributeChangeData>("AttributeChanged", data => AttributeChanged?.Invoke(data));
            _connection.On<CameraData>("CameraUpdated", data => CameraUpdated?.Invoke(data));
            _connection.On<LockInfo>("ObjectLocked", info => ObjectLocked?.Invoke(info));
            _connection.On<string>("ObjectUnlocked", id => ObjectUnlocked?.Invoke(id));
            _connection.On<LayerData>("LayerAdded", data => LayerAdded?.Invoke(data));
            _connection.On<LayerData>("LayerModified", data => LayerModified?.Invoke(data));
            _connection.On<LayerData>("LayerDeleted", data => LayerDeleted?.Invoke(data));
            _connection.On<LayoutData>("LayoutAdded", data => LayoutAdded?.Invoke(data));
            _connection.On<LayoutData>("LayoutModified", data => LayoutModified?.Invoke(data));
            _connection.On<LayoutData>("LayoutDeleted", data => LayoutDeleted?.Invoke(data));

            // Stores the server-assigned identity before raising the event, so subscribers already
            // see MyIdentity set.
            _connection.On<UserInfo>("UserIdentity", info =>
            {
                MyIdentity = info;
                UserIdentityReceived?.Invoke(info);
            });
            // Removing by Username first turns a repeated join into a replacement: a user joining
            // twice keeps one entry holding the newer info.
            _connection.On<UserInfo>("UserJoined", info =>
            {
                lock (OnlineUsers)
                {
                    OnlineUsers.RemoveAll(u => u.Username == info.Username);
                    OnlineUsers.Add(info);
                }
                UserJoined?.Invoke(info);
            });
            // Removes every entry with that Username; an unknown user leaves the list unchanged.
            _connection.On<UserInfo>("UserLeft", info =>
            {
                lock (OnlineUsers) { OnlineUsers.RemoveAll(u => u.Username == info.Username); }
                UserLeft?.Invoke(info);
            });
            // JoinedProject and ReplayCompleted are raised in that order, so JoinedProject
            // subscribers finish before anything waiting on the replay signal runs.
            _connection.On<string>("JoinedProject", id =>
            {
                JoinedProject?.Invoke(id);
                ReplayCompleted?.Invoke();
            });
            _connection.On<string>("SessionKicked", reason => SessionKicked?.Invoke(reason));
            // Taken as raw JSON so both PascalCase and camelCase payloads parse through
            // ReadString.
            _connection.On<JsonElement>("ChatMessageReceived", msg =>
            {
                var data = new ChatIncoming
                {
                    Id = ReadString(msg, "Id", "id"),
                    ClientId = ReadString(msg, "ClientId", "clientId"),
                    Username = ReadString(msg, "Username", "username") ?? "",
                    Color = ReadString(msg, "Color", "color") ?? "",
                    Text = ReadString(msg, "Text", "text") ?? "",
                    SentAt = ReadString(msg, "SentAt", "sentAt"),
                };
                // A message with neither a user name nor text is logged with its raw JSON and
                // dropped; one with only one of them is still forwarded, with the other as an
                // empty string.
                if (string.IsNullOrEmpty(data.Username) && string.IsNullOrEmpty(data.Text))
                {
                    Rhino.RhinoApp.WriteLine($"[CollabPrototype] chat: unparseable message {msg}");
                    return;
                }
                ChatMessageReceived?.Invoke(data);
            });

            // A null history is passed on as an empty list, so subscribers need no null check.
            _connection.On<List<ChatHistoryEntry>>("ChatHistory", history =>
                ChatHistoryReceived?.Invoke(history ?? new List<ChatHistoryEntry>()));

            // Each lifecycle handler updates ConnectionState before raising
            // ConnectionStatusChanged, so subscribers read the new state.
            _connection.Reconnecting += _ => { ConnectionState = "Reconnecting"; ConnectionStatusChanged?.Invoke("Reconnecting"); return Task.CompletedTask; };
            _connection.Reconnected += connectionId =>
            {
                ConnectionState = "Connected";
                // The rejoin is started but not awaited, so Connected is raised without waiting
                // for the server to accept it.
                if (CurrentProjectId != null)
                {
                    // Re-subscribe so we resume receiving the project's broadcasts — without this the
                    // client stays "Connected" in name but is silently receiving nothing after a drop.
                    _ = _connection.InvokeAsync("JoinProject", CurrentProjectId, Username ?? "Anonymous");
                }
                ConnectionStatusChanged?.Invoke("Connected");
                return Task.CompletedTask;
            };
            _connection.Closed += error =>
            {
                // Example: a close with an error whose message is "timeout" sets the state to
                // "Disconnected: timeout"; a clean stop gives just "Disconnected".
                var msg = error != null ? $"Disconnected: {error.Message}" : "Disconnected";
                ConnectionState = msg;
                ConnectionStatusChanged?.Invoke(msg);
                return Task.CompletedTask;
            };

            // If StartAsync throws, the exception reaches the caller and the two lines after it do
            // not run.
            await _connection.StartAsync();
            ConnectionState = "Connected";
            ConnectionStatusChanged?.Invoke("Connected");
        }

        public async Task JoinProjectAsync(string projectId)
        {
            // Requires ConnectAsync first; the project id and cleared user list are set before the
            // server call, so they change even if the invoke throws.
            if (_connection == null) throw new InvalidOperationException("Not connected");
            CurrentProjectId = projectId;
            lock (OnlineUsers) { OnlineUsers.Clear(); } // a project switch must not carry the prior project's users
            // InvokeAsync waits for the hub method to finish, so server-side errors reach the
            // caller; the later JoinedProject message handled in ConnectAsync is what raises
            // ReplayCompleted.
            await _connection.InvokeAsync("JoinProject", projectId, Username ?? "Anonymous");
        }

        /// <summary>
        /// The Send methods differ in delivery: SendAsync returns once the message is sent without
        /// waiting for the hub method, while InvokeAsync waits for it to complete; all but chat do
        /// nothing when not connected and swallow failures.
        /// </summary>
        public async Task SendObjectAddedAsync(RhinoObjectData data)
        {
            if (_connection == null) return;
            try { await _connection.SendAsync("ObjectAdded", data); } catch { }
        }

        /// <summary>
        /// Deletion is the only edit that reports its outcome, returning false when not connected
        /// or when the invoke fails.
        /// </summary>
        public async Task<bool> SendObjectDeletedAsync(string objectId)
        {
            if (_connection == null) return false;
            try { await _connection.InvokeAsync("ObjectDeleted", objectId); return true; }
            catch { return false; }
        }

        public async Task SendObjectModifiedAsync(RhinoObjectData data)
        {
            if (_connection == null) return;
            try { await _connection.SendAsync("ObjectModified", data); } catch { }
        }

        public async Task SendTransformAsync(TransformData data)
        {
            if (_connection == null) return;
            try { await _connection.SendAsync("ObjectsTransformed", data); } catch { }
        }

        public async Task SendAttributeChangedAsync(AttributeChangeData data)
        {
            if (_connection == null) return;
            try { await _connection.SendAsync("AttributeChanged", data); } catch { }
        }

        /// <summary>
        /// Lock and unlock wait for the server to complete but still discard any error, so the
        /// caller cannot tell whether the lock was granted.
        /// </summary>
        public async Task SendLockObjectAsync(string objectId)
        {
            if (_connection == null) return;
            try { await _connection.InvokeAsync("LockObject", objectId); } catch { }
        }

        public async Task SendUnlockObjectAsync(string objectId)
        {
            if (_connection == null) return;
            try { await _connection.InvokeAsync("UnlockObject", objectId); } catch { }
        }

        public async Task SendLayerAddedAsync(LayerData data)
        {
            if (_connection == null) return;
            try { await _connection.SendAsync("LayerAdded", data); } catch { }
        }

        public async Task SendLayerModifiedAsync(LayerData data)
        {
            if (_connection == null) return;
            try { await _connection.SendAsync("LayerModified", data); } catch { }
        }

        public async Task SendLayerDeletedAsync(LayerData data)
        {
            if (_connection == null) return;
            try { await _connection.SendAsync("LayerDeleted", data); } catch { }
        }

        /// <summary>
        /// Chat is the one send that throws: being unconnected or a failed invoke reaches the
        /// caller.
        /// </summary>
        public async Task SendChatMessageAsync(string text, string clientMessageId)
        {
            if (_connection == null) throw new InvalidOperationException("Not connected");
            await _connection.InvokeAsync("ChatMessage", text, clientMessageId);
        }

        public async Task SendLayoutAddedAsync(LayoutData data)
        {
            if (_connection == null) return;
            try { await _connection.SendAsync("LayoutAdded", data); } catch { }
        }

        public async Task SendLayoutModifiedAsync(LayoutData data)
        {
            if (_connection == null) return;
            try { await _connection.SendAsync("LayoutModified", data); } catch { }
        }

        public async Task SendLayoutDeletedAsync(LayoutData data)
        {
            if (_connection == null) return;
            try { await _connection.SendAsync("LayoutDeleted", data); } catch { }
        }

        public async Task SendCameraAsync(CameraData data)
        {
            if (_connection == null) return;
            try { await _connection.SendAsync("CameraUpdated", data); } catch { }
        }

        /// <summary>
        /// Needs the stored server URL and token plus a joined project; otherwise it throws before
        /// opening the file.
        /// </summary>
        public async Task SaveProjectFileAsync(string filePath)
        {
            if (_serverUrl == null || _token == null || CurrentProjectId == null)
                throw new InvalidOperationException("SaveProjectFile called before connection was set up.");

            // Gives the whole upload 60 s; on expiry the send throws a cancellation exception.
            using var saveCancel = new CancellationTokenSource(60_000);
            using var form = new MultipartFormDataContent();
            var fileContent = new StreamContent(new FileStream(filePath, FileMode.Open, FileAccess.Read));
            form.Add(fileContent, "file", Path.GetFileName(filePath));
            // The project id goes both into the URL and into a form field named projectId.
            form.Add(new StringContent(CurrentProjectId), "projectId");

            var req = new HttpRequestMessage(HttpMethod.Post, $"{_serverUrl}/api/projects/{CurrentProjectId}/save");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            req.Content = form;

            var response = await Http.SendAsync(req, saveCancel.Token);
            // Any non-success status throws HttpRequestException; success returns nothing.
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Local state is reset before touching the hub, so Send calls made meanwhile return at
        /// once and a second call skips the teardown entirely.
        /// </summary>
        public async Task DisconnectAsync()
        {
            var conn = _connection;
            _connection = null;
            MyIdentity = null;
            CurrentProjectId = null;
            CurrentProjectName = null;
            // Cleared under the OnlineUsers lock, as a late hub callback may still change the list.
            lock (OnlineUsers) { OnlineUsers.Clear(); }
            ConnectionState = "Disconnected";

            if (conn != null)
            {
                // Both steps timeboxed: StopAsync can hang on a wedged SignalR connection, and
                // DisposeAsync can block on an in-flight receive loop. A disconnect that doesn't
                // return in bounded time freezes Rhino, so we give up and let the OS reclaim
                // the socket rather than stall.
                try
                {
                    using var stopCts = new CancellationTokenSource(3000);
                    // Stopping the hub also runs its Closed handler, so ConnectionStatusChanged
                    // can fire from there as well as at the end of this method.
                    await conn.StopAsync(stopCts.Token);
                }
                catch { }
                try
                {
                    var disposeTask = conn.DisposeAsync().AsTask();
                    // Waits at most 3 s here, so with the stop timeout the whole teardown is
                    // bounded by about 6 s.
                    await Task.WhenAny(disposeTask, Task.Delay(3000));
                    _ = disposeTask; // observed either way; abandon if it hung
                }
                catch { }
            }
            // Raised even when there was no connection to close.
            ConnectionStatusChanged?.Invoke("Disconnected");
        }

        /// <summary>
        /// Events are raised directly from the hub callbacks with no thread dispatching in this
        /// class, so handlers run on whatever thread the hub client uses.
        /// </summary>
        public event Action<RhinoObjectData>? ObjectAdded;
        public event Action<string, UserInfo>? ObjectDeleted;
        public event Action<RhinoObjectData>? ObjectModified;
        public event Action<CameraData>? CameraUpdated;
        public event Action<UserInfo>? UserIdentityReceived;
        public event Action<UserInfo>? UserJoined;
        public event Action<UserInfo>? UserLeft;
        public event Action<LockInfo>? ObjectLocked;
        public event Action<string>? ObjectUnlocked;
        public event Action<LayerData>? LayerAdded;
        public event Action<LayerData>? LayerModified;
        public event Action<LayerData>? LayerDeleted;
        public event Action<LayoutData>? LayoutAdded;
        public event Action<LayoutData>? LayoutModified;
        public event Action<LayoutData>? LayoutDeleted;
        public event Action<string>? JoinedProject;
        public event Action<string>? SessionKicked;
        public event Action<string>? ConnectionStatusChanged;
        public event Action<TransformData>? ObjectsTransformed;
        /// <summary>
        /// Raised immediately after JoinedProject and carries no payload.
        /// </summary>
        public event Action? ReplayCompleted;
        public event Action<AttributeChangeData>? AttributeChanged;
        public event Action<ChatIncoming>? ChatMessageReceived;
        public event Action<List<ChatHistoryEntry>>? ChatHistoryReceived;

        public async ValueTask DisposeAsync() => await DisconnectAsync();
    }
}
