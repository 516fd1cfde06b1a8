// Stand-in for the Pinwheel FreeChat server (freechat.example/pinwheel-freechat), an outside server.
// It speaks what FreeChatClient speaks: accounts by username and PIN or as guests, one room with an
// integer session id and an epoch, the member list with each member's published key and whether a
// wrapped room key waits for it, relay of the wrapped room keys, and messages stored as opaque bytes
// with an increasing id and a created-at string. It reads none of the keys or messages and echoes the
// signed fields (session id, epoch, message index, user id, username) unchanged. State is in memory.
using System.Security.Cryptography;
using System.Text;

namespace Prisara.Stubs;

public static class ChatStandIn
{
    /// <summary>Maps the chat server under <paramref name="path"/>.</summary>
    public static void Map(WebApplication app, string path)
    {
        var room = new ChatRoom();
        ((IApplicationBuilder)app).Properties[nameof(ChatRoom)] = room;
        var api = app.MapGroup(path);
        api.MapPost("/register", (Credentials body) => room.Locked(() => room.Register(body)));
        api.MapPost("/login", (Credentials body) => room.Locked(() => room.Login(body)));
        api.MapPost("/guest", () => room.Locked(room.Guest));
        api.MapPost("/room/join", (HttpRequest request, JoinBody body) => room.Locked(request, caller => room.Join(caller, body)));
        api.MapGet("/room", (HttpRequest request) => room.Locked(request, room.State));
        api.MapGet("/room/key", (HttpRequest request) => room.Locked(request, room.WaitingKey));
        api.MapPost("/room/key", (HttpRequest request, KeyBody body) => room.Locked(request, caller => room.PassKey(caller, body)));
        api.MapPost("/messages", (HttpRequest request, MessageBody body) => room.Locked(request, caller => room.Post(caller, body)));
        api.MapGet("/messages", (HttpRequest request, int after) => room.Locked(request, _ => room.After(after)));
    }

    /// <summary>The room a host maps, so a test can play a server that alters what it stores.</summary>
    public static ChatRoom RoomOf(WebApplication app) => (ChatRoom)((IApplicationBuilder)app).Properties[nameof(ChatRoom)]!;

    public sealed record Credentials(string? Username, string? Pin);
    public sealed record JoinBody(string? PublicKey);
    public sealed record KeyBody(int ToUserId, int Epoch, string? KemCiphertext, string? Wrapped);
    public sealed record MessageBody(int Epoch, int MsgIndex, string? Payload);
}

/// <summary>One stored message, opaque to the server.</summary>
public sealed record ChatRow(int Id, int UserId, string Username, int Epoch, int MsgIndex, string Payload, string CreatedAt);

public sealed class ChatRoom
{
    internal sealed class Account(int id, string username, byte[] salt, byte[]? pinHash)
    {
        public int Id { get; } = id;
        public string Username { get; } = username;
        public byte[] Salt { get; } = salt;
        public byte[]? PinHash { get; } = pinHash;
        public string? PublicKey { get; set; }
        public Secret? Secret { get; set; }
    }

    internal sealed record Secret(int Epoch, string ForKey, string KemCiphertext, string Wrapped);

    private readonly object _gate = new();
    private readonly List<Account> _accounts = [];
    private readonly Dictionary<string, Account> _tokens = new(StringComparer.Ordinal);
    private int _epoch;

    public int SessionId { get; } = 1;

    /// <summary>The stored messages in id order.</summary>
    public List<ChatRow> Messages { get; } = [];

    internal IResult Locked(Func<IResult> handler)
    {
        lock (_gate) return handler();
    }

    internal IResult Locked(HttpRequest request, Func<Account, IResult> handler)
    {
        var header = request.Headers.Authorization.ToString();
        lock (_gate)
        {
            return header.StartsWith("Bearer ", StringComparison.Ordinal) && _tokens.TryGetValue(header[7..], out var caller)
                ? handler(caller) : Error(401, "Sign in first.");
        }
    }

    internal IResult Register(ChatStandIn.Credentials body)
    {
        var username = body.Username?.Trim() ?? "";
        if (username.Length is < 3 or > 32 || !username.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.'))
            return Error(400, "A username is 3 to 32 letters, digits, '-', '_' or '.'.");
        if ((body.Pin ?? "").Length < 4) return Error(400, "A PIN has at least 4 characters.");
        // Guests are named guest-<id>, so the prefix is theirs.
        if (Find(username) is not null || username.StartsWith("guest-", StringComparison.OrdinalIgnoreCase))
            return Error(409, "That username is taken.");
        var salt = RandomNumberGenerator.GetBytes(16);
        return SignedIn(Add(username, salt, HashPin(body.Pin!, salt)));
    }

    internal IResult Login(ChatStandIn.Credentials body)
    {
        var account = Find(body.Username?.Trim() ?? "");
        return account?.PinHash is { } hash && CryptographicOperations.FixedTimeEquals(hash, HashPin(body.Pin ?? "", account.Salt))
            ? SignedIn(account) : Error(401, "Wrong username or PIN.");
    }

    internal IResult Guest() => SignedIn(Add($"guest-{_accounts.Count + 1}", [], null));

    internal IResult Join(Account caller, ChatStandIn.JoinBody body)
    {
        if (string.IsNullOrEmpty(body.PublicKey)) return Error(400, "A public key is required.");
        // A changed key leaves the wrapped room key behind: it was sealed to the old one.
        caller.PublicKey = body.PublicKey;
        return State(caller);
    }

    internal IResult State(Account caller)
    {
        var mine = Messages.Where(m => m.UserId == caller.Id && m.Epoch == _epoch).Select(m => m.MsgIndex + 1);
        return Results.Json(new
        {
            sessionId = SessionId, epoch = _epoch, nextIndex = mine.DefaultIfEmpty(0).Max(),
            members = _accounts.Where(a => a.PublicKey is not null).Select(a => new
            {
                userId = a.Id, username = a.Username, publicKeyBase64 = a.PublicKey, hasSecret = HasSecret(a),
            }),
        });
    }

    internal IResult WaitingKey(Account caller)
    {
        return HasSecret(caller)
            ? Results.Json(new { epoch = caller.Secret!.Epoch, kemCiphertext = caller.Secret.KemCiphertext, wrapped = caller.Secret.Wrapped })
            : Error(404, "No room key waits for you.");
    }

    internal IResult PassKey(Account caller, ChatStandIn.KeyBody body)
    {
        var to = _accounts.FirstOrDefault(a => a.Id == body.ToUserId && a.PublicKey is not null);
        if (caller.PublicKey is null || to is null) return Error(404, "Both sides must have joined the room.");
        if (string.IsNullOrEmpty(body.KemCiphertext) || string.IsNullOrEmpty(body.Wrapped))
            return Error(400, "A wrapped room key is required.");
        // A holder passes the current key on; a member starts the next epoch only when nobody holds a key.
        bool starts = to == caller && body.Epoch == _epoch + 1 && !_accounts.Any(HasSecret);
        if (!starts && (body.Epoch != _epoch || !HasSecret(caller)))
            return Error(409, "You hold no room key for this epoch.");
        _epoch = body.Epoch;
        to.Secret = new(body.Epoch, to.PublicKey!, body.KemCiphertext, body.Wrapped);
        return Results.Json(new { ok = true });
    }

    internal IResult Post(Account caller, ChatStandIn.MessageBody body)
    {
        if (caller.PublicKey is null) return Error(403, "Join the room first.");
        if (string.IsNullOrEmpty(body.Payload)) return Error(400, "A payload is required.");
        if (body.Epoch != _epoch) return Error(409, "The room has moved to another epoch.");
        if (Messages.Any(m => m.UserId == caller.Id && m.Epoch == body.Epoch && m.MsgIndex == body.MsgIndex))
            return Error(409, "That message index is already used.");
        var row = new ChatRow(Messages.Count + 1, caller.Id, caller.Username, body.Epoch, body.MsgIndex, body.Payload,
            DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
        Messages.Add(row);
        return Results.Json(new { id = row.Id, createdAt = row.CreatedAt });
    }

    internal IResult After(int after) => Results.Json(new { messages = Messages.Where(m => m.Id > after).Take(200) });

    private bool HasSecret(Account a) => a.Secret is { } s && s.Epoch == _epoch && s.ForKey == a.PublicKey;

    private Account? Find(string username) =>
        _accounts.FirstOrDefault(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));

    private Account Add(string username, byte[] salt, byte[]? pinHash)
    {
        var account = new Account(_accounts.Count + 1, username, salt, pinHash);
        _accounts.Add(account);
        return account;
    }

    private IResult SignedIn(Account account)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        _tokens[token] = account;
        return Results.Json(new { user = new { id = account.Id, username = account.Username }, token });
    }

    private static byte[] HashPin(string pin, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, 10_000, HashAlgorithmName.SHA256, 32);

    private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
}
