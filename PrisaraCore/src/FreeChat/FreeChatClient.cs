using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Kems;
using Org.BouncyCastle.Crypto.Parameters;
using Prisara.Core.Crypto;

namespace Prisara.Core.FreeChat;

/// <summary>
/// One Pinwheel FreeChat session: an account (username and PIN, or a guest), the one shared room
/// and its messages. Each member publishes its ML-KEM-1024 key together with its ML-DSA-65 signing
/// key. A member who holds the room key wraps it for each newcomer; the server only relays the
/// wrapped keys and the sealed messages (AES-256-GCM under the room key), which it cannot read.
/// Keys are pinned by username on first sight; a changed key raises an alert and is given no room
/// key until it is accepted.
/// </summary>
public sealed class FreeChatClient : IDisposable
{
    /// <summary>The chat server's base address; a setting points the client elsewhere.</summary>
    public static string BaseUrl { get; set; } = "https://freechat.example/pinwheel-freechat";

    // An ML-KEM-1024 public key; the signing key follows it in a member's published key.
    private const int KemPublicKeySize = 1568;
    private static readonly MLKemParameters Kem = MLKemParameters.ml_kem_1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly Uri _base;
    private readonly MLDsa _signing;
    private readonly MLKemPrivateKeyParameters _kem;
    private readonly byte[] _publicKey;
    private readonly Dictionary<string, string> _pins = new(StringComparer.OrdinalIgnoreCase);
    private readonly Action<IReadOnlyDictionary<string, string>> _onPinsChanged;
    private readonly HashSet<string> _keyAlerts = new(StringComparer.OrdinalIgnoreCase);
    private string? _token;
    private byte[]? _roomKey;
    private int _epoch, _nextIndex, _lastId;
    private bool _disposed;

    private FreeChatClient(Dictionary<string, string>? keyPins, byte[] signingKey,
        Action<IReadOnlyDictionary<string, string>> onPinsChanged)
    {
        _signing = MLDsa.ImportPkcs8PrivateKey(signingKey);
        // The profile keeps only the signing key, so the KEM key is derived from it: the same
        // profile comes back with the same published key, and a reconnect raises no alert.
        var seed = Hkdf.Derive(signingKey, default, "prisara/v1/chat-kem-seed", 64);
        _kem = MLKemPrivateKeyParameters.FromSeed(Kem, seed);
        CryptographicOperations.ZeroMemory(seed);
        _publicKey = [.. _kem.GetPublicKeyEncoded(), .. _signing.ExportMLDsaPublicKey()];
        foreach (var (username, fingerprint) in keyPins ?? []) _pins[username] = fingerprint;
        _onPinsChanged = onPinsChanged;
        _http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(5),
            AllowAutoRedirect = false,
        }) { Timeout = TimeSpan.FromSeconds(30) };
        _base = new Uri(BaseUrl.TrimEnd('/') + "/", UriKind.Absolute);
    }

    /// <summary>A new ML-DSA-65 signing key (PKCS#8) for a profile to keep.</summary>
    public static byte[] NewSigningKey()
    {
        using var key = MLDsa.GenerateKey(MLDsaAlgorithm.MLDsa65);
        return key.ExportPkcs8PrivateKey();
    }

    /// <summary>
    /// A client for one profile: its pins (username → key fingerprint), its signing key, and a
    /// callback that receives the whole pin map whenever a pin is added or changed.
    /// </summary>
    public static FreeChatClient ForProfile(Dictionary<string, string>? keyPins, byte[] signingKey,
        Action<IReadOnlyDictionary<string, string>> onPinsChanged) => new(keyPins, signingKey, onPinsChanged);

    /// <summary>The fingerprint a member's published key is pinned under.</summary>
    public static string KeyFingerprint(FreeChatMember member) =>
        SplitKey(member.PublicKeyBase64) is { } key
            ? Fingerprint(ChatSignature.KemHash(key.Kem), key.Signing) : "invalid key";

    // A signed message carries the hash of its author's KEM key and the signing key, so the same
    // fingerprint can be taken from a message and from the member list.
    private static string Fingerprint(byte[] kemHash, byte[] signingPublicKey) =>
        ChatSignature.Fingerprint([.. kemHash, .. signingPublicKey]);

    private static (byte[] Kem, byte[] Signing)? SplitKey(string publicKeyBase64)
    {
        try
        {
            var key = Convert.FromBase64String(publicKeyBase64);
            return key.Length > KemPublicKeySize ? (key[..KemPublicKeySize], key[KemPublicKeySize..]) : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public FreeChatUser? User { get; private set; }
    public bool IsConnected { get; private set; }
    public int SessionId { get; private set; }
    public IReadOnlyList<FreeChatMember> Members { get; private set; } = [];

    /// <summary>Usernames whose published or signing key differs from the pinned one.</summary>
    public IReadOnlySet<string> KeyAlerts => _keyAlerts;

    /// <summary>Pins the member's current key in place of the old one and clears the alert.</summary>
    public void AcceptKey(string username)
    {
        var member = Members.FirstOrDefault(m => string.Equals(m.Username, username, StringComparison.OrdinalIgnoreCase));
        if (member is not null) Pin(username, KeyFingerprint(member));
        _keyAlerts.Remove(username);
    }

    public Task RegisterAsync(string username, string pin) => AuthenticateAsync("register", new { username, pin });
    public Task SignInAsync(string username, string pin) => AuthenticateAsync("login", new { username, pin });
    public Task GuestAsync() => AuthenticateAsync("guest", new { });

    private async Task AuthenticateAsync(string path, object body)
    {
        var reply = await SendAsync<AuthReply>(HttpMethod.Post, path, body);
        _token = reply.Token;
        User = reply.User;
        IsConnected = false;
    }

    /// <summary>Joins the room with this profile's published key and takes up the room key.</summary>
    public async Task ConnectAsync()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (User is null) throw new FreeChatException("Sign in or join as a guest first.");
        Apply(await SendAsync<RoomReply>(HttpMethod.Post, "room/join",
            new { publicKey = Convert.ToBase64String(_publicKey) }));
        await ObtainRoomKeyAsync();
        IsConnected = true;
    }

    /// <summary>
    /// Refreshes the member list, takes up a room key waiting for this member, and wraps the room
    /// key for each member still without one, unless that member's key changed.
    /// </summary>
    public async Task DistributePendingAsync()
    {
        EnsureConnected();
        Apply(await SendAsync<RoomReply>(HttpMethod.Get, "room", null));
        await ObtainRoomKeyAsync();
        if (_roomKey is null) return;
        bool sent = false;
        foreach (var member in Members.Where(m => !m.HasSecret && m.UserId != User!.Id))
        {
            if (_keyAlerts.Contains(member.Username) || SplitKey(member.PublicKeyBase64) is not { } key) continue;
            // A member seen for the first time is pinned as it is given the room key.
            if (!_pins.ContainsKey(member.Username)) Pin(member.Username, KeyFingerprint(member));
            await PostRoomKeyAsync(member.UserId, key.Kem, _epoch, _roomKey);
            sent = true;
        }
        if (sent) Apply(await SendAsync<RoomReply>(HttpMethod.Get, "room", null));
    }

    /// <summary>The rows after the last one seen, opened and judged; none until the room key is here.</summary>
    public async Task<IReadOnlyList<FreeChatMessage>> PollAsync()
    {
        EnsureConnected();
        // Rows wait on the server until the room key arrives, so none is passed over unread.
        if (_roomKey is null) return [];
        var reply = await SendAsync<MessagesReply>(HttpMethod.Get, $"messages?after={_lastId}", null);
        var messages = new List<FreeChatMessage>();
        foreach (var row in reply.Messages)
        {
            _lastId = Math.Max(_lastId, row.Id);
            // Rows of another epoch are sealed under a room key this member does not hold.
            if (row.Epoch == _epoch) messages.Add(Open(row));
        }
        return messages;
    }

    /// <summary>Signs the image for this room, seals it under the room key and posts it.</summary>
    public async Task SendAsync(byte[] png)
    {
        EnsureConnected();
        if (_roomKey is null) throw new FreeChatException("The room key has not reached you yet; wait for a member to pass it on.");
        int index = _nextIndex;
        var signed = ChatSignature.Sign(_signing, png, SessionId, _epoch, index, User!.Id, User.Username,
            ChatSignature.KemHash(_kem.GetPublicKeyEncoded()));
        var (nonce, sealedBytes) = Aead.Seal(_roomKey, signed, RoomAad(_epoch));
        await SendAsync<JsonElement>(HttpMethod.Post, "messages",
            new { epoch = _epoch, msgIndex = index, payload = Convert.ToBase64String([.. nonce, .. sealedBytes]) });
        _nextIndex = index + 1;
    }

    private FreeChatMessage Open(MessageRow row)
    {
        var message = new FreeChatMessage(row.Id, row.UserId, row.Username, row.Epoch, row.MsgIndex, [],
            row.CreatedAt, row.Authentic, SenderTrust.Rejected);
        byte[] plain;
        try
        {
            var payload = Convert.FromBase64String(row.Payload);
            plain = Aead.Open(_roomKey!, payload.AsSpan(0, Aead.NonceSize), payload.AsSpan(Aead.NonceSize), RoomAad(row.Epoch));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            // Altered on the way, or sealed under another key.
            return message;
        }
        if (ChatSignature.TryParse(plain) is not { } parsed) return message with { Png = plain, Trust = SenderTrust.Unsigned };
        var fingerprint = Fingerprint(parsed.KemHash, parsed.PublicKey);
        var author = Members.FirstOrDefault(m => m.UserId == row.UserId);
        // The signature must hold for exactly the served fields, by the keys the author publishes.
        if (!ChatSignature.Verify(parsed, SessionId, row.Epoch, row.MsgIndex, row.UserId, row.Username)
            || author is null || KeyFingerprint(author) != fingerprint)
        {
            return message with { Png = parsed.Png };
        }
        if (!_pins.TryGetValue(row.Username, out var pinned))
        {
            Pin(row.Username, fingerprint);
            return message with { Png = parsed.Png, Trust = SenderTrust.TrustedNewKey };
        }
        if (pinned == fingerprint) return message with { Png = parsed.Png, Trust = SenderTrust.Known };
        _keyAlerts.Add(row.Username);
        return message with { Png = parsed.Png, Trust = SenderTrust.KeyChanged };
    }

    private void Apply(RoomReply room)
    {
        SessionId = room.SessionId;
        Members = room.Members;
        if (room.Epoch != _epoch)
        {
            ForgetRoomKey();
            _epoch = room.Epoch;
            _nextIndex = 0;
        }
        _nextIndex = Math.Max(_nextIndex, room.NextIndex);
        foreach (var member in Members)
        {
            if (!_pins.TryGetValue(member.Username, out var pinned)) continue;
            if (pinned == KeyFingerprint(member)) _keyAlerts.Remove(member.Username);
            else _keyAlerts.Add(member.Username);
        }
    }

    private async Task ObtainRoomKeyAsync()
    {
        if (_roomKey is not null) return;
        var waiting = await SendAsync<KeyReply?>(HttpMethod.Get, "room/key", null, allowMissing: true);
        if (waiting is not null)
        {
            if (waiting.Epoch == _epoch) _roomKey = Unwrap(waiting);
            return;
        }
        // Someone holds the key and will pass it on.
        if (Members.Any(m => m.HasSecret)) return;
        // Nobody holds it (a new room, or every holder's key is gone): start the next epoch.
        var key = RandomNumberGenerator.GetBytes(Aead.KeySize);
        await PostRoomKeyAsync(User!.Id, _kem.GetPublicKeyEncoded(), _epoch + 1, key);
        _epoch++;
        _nextIndex = 0;
        _roomKey = key;
        Apply(await SendAsync<RoomReply>(HttpMethod.Get, "room", null));
    }

    private async Task PostRoomKeyAsync(int toUserId, byte[] kemPublicKey, int epoch, byte[] roomKey)
    {
        var encapsulator = new MLKemEncapsulator(Kem);
        encapsulator.Init(MLKemPublicKeyParameters.FromEncoding(Kem, kemPublicKey));
        var ciphertext = new byte[encapsulator.EncapsulationLength];
        var shared = new byte[encapsulator.SecretLength];
        encapsulator.Encapsulate(ciphertext, shared);
        var wrapKey = Hkdf.Derive(shared, default, "prisara/v1/chat-room-key", Aead.KeySize);
        var (nonce, wrapped) = Aead.Seal(wrapKey, roomKey, KeyAad(toUserId, epoch));
        CryptographicOperations.ZeroMemory(shared);
        CryptographicOperations.ZeroMemory(wrapKey);
        await SendAsync<JsonElement>(HttpMethod.Post, "room/key", new
        {
            toUserId, epoch, kemCiphertext = Convert.ToBase64String(ciphertext),
            wrapped = Convert.ToBase64String([.. nonce, .. wrapped]),
        });
    }

    private byte[] Unwrap(KeyReply waiting)
    {
        try
        {
            var decapsulator = new MLKemDecapsulator(Kem);
            decapsulator.Init(_kem);
            var shared = new byte[decapsulator.SecretLength];
            decapsulator.Decapsulate(Convert.FromBase64String(waiting.KemCiphertext), shared);
            var wrapKey = Hkdf.Derive(shared, default, "prisara/v1/chat-room-key", Aead.KeySize);
            CryptographicOperations.ZeroMemory(shared);
            var wrapped = Convert.FromBase64String(waiting.Wrapped);
            return Aead.Open(wrapKey, wrapped.AsSpan(0, Aead.NonceSize), wrapped.AsSpan(Aead.NonceSize),
                KeyAad(User!.Id, waiting.Epoch));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            throw new FreeChatException("The room key passed to you could not be opened.");
        }
    }

    private byte[] RoomAad(int epoch) => Encoding.UTF8.GetBytes($"prisara/v1/chat-room|{SessionId}|{epoch}");

    private byte[] KeyAad(int toUserId, int epoch) =>
        Encoding.UTF8.GetBytes($"prisara/v1/chat-room-key|{SessionId}|{epoch}|{toUserId}");

    private void Pin(string username, string fingerprint)
    {
        _pins[username] = fingerprint;
        _onPinsChanged(_pins);
    }

    private void ForgetRoomKey()
    {
        if (_roomKey is not null) CryptographicOperations.ZeroMemory(_roomKey);
        _roomKey = null;
    }

    private void EnsureConnected()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!IsConnected) throw new FreeChatException("Not connected to the room.");
    }

    /// <summary>One JSON call; a refusal becomes a <see cref="FreeChatException"/> with the server's text.</summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, bool allowMissing = false)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var request = new HttpRequestMessage(method, new Uri(_base, path));
        if (_token is not null) request.Headers.Authorization = new("Bearer", _token);
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        using var response = await _http.SendAsync(request);
        if (allowMissing && response.StatusCode == HttpStatusCode.NotFound) return default!;
        try
        {
            var reply = await response.Content.ReadFromJsonAsync<JsonElement>(Json);
            if (!response.IsSuccessStatusCode)
            {
                throw new FreeChatException(reply.ValueKind == JsonValueKind.Object
                    && reply.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                    ? error.GetString()! : $"The chat server answered {(int)response.StatusCode}.");
            }
            return reply.Deserialize<T>(Json) ?? throw new JsonException();
        }
        catch (JsonException)
        {
            throw new FreeChatException($"The chat server sent an unreadable answer ({(int)response.StatusCode}).");
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        IsConnected = false;
        ForgetRoomKey();
        _http.Dispose();
        _signing.Dispose();
    }

    private sealed record AuthReply(FreeChatUser User, string Token);
    private sealed record RoomReply(int SessionId, int Epoch, int NextIndex, List<FreeChatMember> Members);
    private sealed record KeyReply(int Epoch, string KemCiphertext, string Wrapped);
    private sealed record MessagesReply(List<MessageRow> Messages);
    private sealed record MessageRow(int Id, int UserId, string Username, int Epoch, int MsgIndex, string Payload,
        string CreatedAt, bool? Authentic);
}
