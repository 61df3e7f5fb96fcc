// Stand-in for the collaboration server that the CollabPrototype plug-in talks to (src/CollabConnection.cs).
// It is NOT the real server: accounts and projects come from accounts.json beside the binary, and all
// session state (tokens, presence, locks, replay log, chat) lives in memory until the process exits.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5000");
builder.Services.AddSignalR(o => o.KeepAliveInterval = TimeSpan.FromSeconds(15));
var app = builder.Build();

var store = JsonSerializer.Deserialize<Store>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")), JsonSerializerOptions.Web)!;
var dataDir = app.Configuration["DataDir"] ?? Path.Combine(AppContext.BaseDirectory, "data");

object Session(string token, Account a) => new { token, user = new { a.Id, a.Email, a.Name, a.Role } };

app.MapPost("/api/users/login", async (HttpRequest req) =>
{
    LoginRequest? body = null;
    try { body = await req.ReadFromJsonAsync<LoginRequest>(); } catch { }
    if (string.IsNullOrEmpty(body?.Email) || string.IsNullOrEmpty(body.Password))
        return Results.Json(new { error = "Email and password are required" }, statusCode: 400);
    var account = store.Accounts.FirstOrDefault(a =>
        string.Equals(a.Email, body.Email, StringComparison.OrdinalIgnoreCase) && a.Password == body.Password);
    if (account is null) return Results.Json(new { error = "Invalid email or password" }, statusCode: 401);
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    Auth.Tokens[token] = account;
    return Results.Ok(Session(token, account));
});

app.MapGet("/api/auth/me", (HttpContext ctx) =>
    Auth.User(ctx) is { } a ? Results.Ok(Session(Auth.Token(ctx)!, a)) : Results.Unauthorized());

app.MapGet("/api/projects", (HttpContext ctx) =>
    Auth.User(ctx) is null ? Results.Unauthorized() : Results.Ok(store.Projects));

app.MapPost("/api/projects/{id}/save", async (string id, HttpContext ctx) =>
{
    if (Auth.User(ctx) is null) return Results.Unauthorized();
    if (!store.Projects.Any(p => p.Id == id)) return Results.NotFound(new { error = "Unknown project" });
    var file = ctx.Request.HasFormContentType ? (await ctx.Request.ReadFormAsync()).Files["file"] : null;
    if (file is null) return Results.BadRequest(new { error = "A file is required" });
    Directory.CreateDirectory(dataDir);
    await using (var fs = File.Create(Path.Combine(dataDir, id + ".3dm"))) await file.CopyToAsync(fs);
    return Results.Ok(new { saved = true });
});

app.Use(async (ctx, next) =>
{
    if (ctx.Request.Path.StartsWithSegments("/collab") && Auth.User(ctx) is null) { ctx.Response.StatusCode = 401; return; }
    await next();
});
app.MapHub<CollabHub>("/collab");

app.Run();

record Account(string Id, string Email, string Password, string Name, string Role);
record Project(string Id, string Name);
record Store(List<Account> Accounts, List<Project> Projects);
record LoginRequest(string? Email, string? Password);
record UserInfo(string Username, string Color, string Kaomoji);
record LockInfo(string ObjectId, string Username, string UserColor);
record ChatEntry(string Id, string ClientId, string Username, string Color, string Text, string SentAt);
record Member(string ConnectionId, Account Account, UserInfo Info);

static class Auth
{
    public static readonly ConcurrentDictionary<string, Account> Tokens = new();

    public static string? Token(HttpContext ctx) =>
        ctx.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? h[7..].Trim() : null;

    public static Account? User(HttpContext ctx) => Token(ctx) is { } t && Tokens.TryGetValue(t, out var a) ? a : null;
}

class Room
{
    public readonly Dictionary<string, Member> Members = new();        // connection id -> member
    public readonly List<(string Method, object?[] Args)> Log = new(); // replayed to joiners, in order
    public readonly List<ChatEntry> Chat = new();
    public readonly Dictionary<string, Member> Locks = new();          // object id -> holder
}

class CollabHub : Hub
{
    // One gate for all hub state; sends happen inside it so every client sees messages in log order.
    static readonly SemaphoreSlim Gate = new(1, 1);
    static readonly Dictionary<string, Room> Rooms = new();
    static readonly Dictionary<string, string> RoomOf = new(); // connection id -> project id
    static readonly string[] Colors = ["🟢", "🔵", "🟡", "🟣", "🟠", "🔴", "⚪", "🟤"];
    static readonly string[] Kaomoji = ["(^_^)", "(•‿•)", "(¬‿¬)", "(≧▽≦)", "(◕‿◕)", "ʕ•ᴥ•ʔ", "(⌐■_■)", "(ᵔᴥᵔ)"];

    static async Task Locked(Func<Task> body)
    {
        await Gate.WaitAsync();
        try { await body(); } finally { Gate.Release(); }
    }

    (string Project, Room Room, Member Me)? Current() =>
        RoomOf.TryGetValue(Context.ConnectionId, out var p) ? (p, Rooms[p], Rooms[p].Members[Context.ConnectionId]) : null;

    public Task JoinProject(string projectId, string username) => Locked(async () =>
    {
        var account = Auth.User(Context.GetHttpContext()!)!;
        await Leave(Context.ConnectionId);
        if (!Rooms.TryGetValue(projectId, out var room)) Rooms[projectId] = room = new Room();
        foreach (var old in room.Members.Values.Where(m => m.Account.Id == account.Id).ToList())
        {
            await Clients.Client(old.ConnectionId).SendAsync("SessionKicked", "You joined this project from another window.");
            await Leave(old.ConnectionId);
        }
        var color = Colors.FirstOrDefault(c => room.Members.Values.All(m => m.Info.Color != c))
            ?? Colors[room.Members.Count % Colors.Length];
        var me = new Member(Context.ConnectionId, account,
            new UserInfo(account.Name, color, Kaomoji[Array.IndexOf(Colors, color)]));

        await Groups.AddToGroupAsync(me.ConnectionId, projectId);
        await Clients.Caller.SendAsync("UserIdentity", me.Info);
        foreach (var m in room.Members.Values) await Clients.Caller.SendAsync("UserJoined", m.Info);
        foreach (var (method, args) in room.Log) await Clients.Caller.SendCoreAsync(method, args);
        foreach (var (id, holder) in room.Locks)
            await Clients.Caller.SendAsync("ObjectLocked", new LockInfo(id, holder.Info.Username, holder.Info.Color));
        await Clients.Caller.SendAsync("ChatHistory", room.Chat.ToList());
        await Clients.Caller.SendAsync("JoinedProject", projectId);
        await Clients.OthersInGroup(projectId).SendAsync("UserJoined", me.Info);
        room.Members[me.ConnectionId] = me;
        RoomOf[me.ConnectionId] = projectId;
    });

    async Task Leave(string connectionId)
    {
        if (!RoomOf.Remove(connectionId, out var projectId)) return;
        var room = Rooms[projectId];
        room.Members.Remove(connectionId, out var me);
        await Groups.RemoveFromGroupAsync(connectionId, projectId);
        foreach (var id in room.Locks.Where(l => l.Value.ConnectionId == connectionId).Select(l => l.Key).ToList())
        {
            room.Locks.Remove(id);
            await Clients.Group(projectId).SendAsync("ObjectUnlocked", id);
        }
        await Clients.Group(projectId).SendAsync("UserLeft", me!.Info);
    }

    public override Task OnDisconnectedAsync(Exception? exception) => Locked(() => Leave(Context.ConnectionId));

    Task Relay(string method, JsonObject data, bool log = true) => Locked(async () =>
    {
        if (Current() is not { } c) return;
        data["username"] = c.Me.Info.Username;
        data["userColor"] = c.Me.Info.Color;
        if (log) c.Room.Log.Add((method, [data]));
        await Clients.OthersInGroup(c.Project).SendAsync(method, data);
    });

    public Task ObjectAdded(JsonObject data) => Relay(nameof(ObjectAdded), data);
    public Task ObjectModified(JsonObject data) => Relay(nameof(ObjectModified), data);
    public Task ObjectsTransformed(JsonObject data) => Relay(nameof(ObjectsTransformed), data);
    public Task AttributeChanged(JsonObject data) => Relay(nameof(AttributeChanged), data);
    public Task LayerAdded(JsonObject data) => Relay(nameof(LayerAdded), data);
    public Task LayerModified(JsonObject data) => Relay(nameof(LayerModified), data);
    public Task LayerDeleted(JsonObject data) => Relay(nameof(LayerDeleted), data);
    public Task LayoutAdded(JsonObject data) => Relay(nameof(LayoutAdded), data);
    public Task LayoutModified(JsonObject data) => Relay(nameof(LayoutModified), data);
    public Task LayoutDeleted(JsonObject data) => Relay(nameof(LayoutDeleted), data);
    public Task CameraUpdated(JsonObject data) => Relay(nameof(CameraUpdated), data, log: false);

    public Task ObjectDeleted(string objectId) => Locked(async () =>
    {
        if (Current() is not { } c) return;
        c.Room.Log.Add((nameof(ObjectDeleted), [objectId, c.Me.Info]));
        c.Room.Locks.Remove(objectId);
        await Clients.OthersInGroup(c.Project).SendAsync(nameof(ObjectDeleted), objectId, c.Me.Info);
    });

    public Task LockObject(string objectId) => Locked(async () =>
    {
        if (Current() is not { } c || c.Room.Locks.ContainsKey(objectId)) return;
        c.Room.Locks[objectId] = c.Me;
        await Clients.OthersInGroup(c.Project).SendAsync("ObjectLocked", new LockInfo(objectId, c.Me.Info.Username, c.Me.Info.Color));
    });

    public Task UnlockObject(string objectId) => Locked(async () =>
    {
        if (Current() is not { } c || !c.Room.Locks.TryGetValue(objectId, out var holder) || holder.ConnectionId != c.Me.ConnectionId) return;
        c.Room.Locks.Remove(objectId);
        await Clients.OthersInGroup(c.Project).SendAsync("ObjectUnlocked", objectId);
    });

    public Task ChatMessage(string text, string clientMessageId) => Locked(async () =>
    {
        var c = Current() ?? throw new HubException("Join a project before chatting.");
        var msg = new ChatEntry(Guid.NewGuid().ToString(), clientMessageId, c.Me.Info.Username, c.Me.Info.Color, text,
            DateTime.UtcNow.ToString("o"));
        c.Room.Chat.Add(msg);
        await Clients.Group(c.Project).SendAsync("ChatMessageReceived", msg);
    });
}
