using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Prisara.Core.Crypto;
using Prisara.Core.Util;

namespace Prisara.Core.Mail;

/// <summary>
/// <para>
/// The mail vault: one SQLite file (<see cref="DataPaths.MailDatabase"/>). A random vault key,
/// wrapped under the mail password (<see cref="PinKdf"/>), seals the identity and every stored
/// message key; the images stay the signed containers as they arrived.
/// </para>
/// <para>
/// A message is keyed by its envelope id and direction: a message to oneself is stored twice.
/// </para>
/// </summary>
public sealed class MailStore : IDisposable
{
    private const string VaultAad = "prisara/v1/mail-vault";
    private const string IdentityAad = "prisara/v1/mail-identity";

    private readonly DataPaths _paths;
    private byte[]? _vaultKey;
    private bool _registered;

    public MailStore(DataPaths paths) => _paths = paths;

    public bool IsUnlocked => _vaultKey is not null;

    /// <summary>Has a vault been created here? Readable while locked.</summary>
    public bool HasVault
    {
        get
        {
            // Open would create the database file and its tables, so a missing file is answered
            // here without opening it.
            if (!File.Exists(_paths.MailDatabase)) return false;
            using var db = Open();
            // COUNT(*) comes back as a boxed long; the pattern also turns a null result into
            // false.
            return Scalar(db, "SELECT COUNT(*) FROM vault") is long and > 0;
        }
    }

    /// <summary>Has the current bundle been published since it last changed?</summary>
    public bool IsRegistered => Identity is not null && _registered;

    /// <summary>The identity; null while locked or before <see cref="EnsureIdentity"/>.</summary>
    public MailIdentity? Identity { get; private set; }

    public MailIdentityBundle? Bundle => Identity?.Bundle;

    /// <summary>Creates the vault under <paramref name="password"/> and leaves it unlocked.</summary>
    public void CreateVault(string password)
    {
        // The vault table's CHECK (id = 1) key would also refuse a second row.
        if (HasVault) throw new InvalidOperationException("This profile already has a mail vault.");
        // Length counts UTF-16 chars, so eight characters may be more or fewer than eight bytes.
        if (password.Length < 8) throw new ArgumentException("Mail password must be at least 8 characters.");
        _paths.Ensure();
        // The password never encrypts data directly: it only wraps this random key, which seals
        // everything else.
        var vaultKey = RandomNumberGenerator.GetBytes(Aead.KeySize);
        // The salt is stored beside the wrapped key so Unlock can derive the same wrapping key
        // again.
        var salt = RandomNumberGenerator.GetBytes(16);
        var key = PinKdf.Derive(password, salt);
        try
        {
            var (nonce, wrapped) = Aead.Seal(key, vaultKey, Utf8.Bytes(VaultAad));
            using var db = Open();
            // The KDF tag is stored so Unlock derives with the same KDF the vault was made with.
            Execute(db, "INSERT INTO vault (id, kdf, salt, nonce, wrapped_key) VALUES (1, $kdf, $salt, $nonce, $wrapped)",
                ("$kdf", PinKdf.Tag), ("$salt", salt), ("$nonce", nonce), ("$wrapped", wrapped));
        }
        finally { CryptographicOperations.ZeroMemory(key); }
        // Runs after the insert, once the database file surely exists.
        FileProtection.Restrict(_paths.MailDatabase);
        // Lock wipes any earlier key and disposes any identity held, so the new vault starts with
        // no identity until EnsureIdentity.
        Lock();
        _vaultKey = vaultKey;
    }

    /// <exception cref="CryptographicException">A wrong password or a damaged vault.</exception>
    public void Unlock(string password)
    {
        if (!HasVault) throw new InvalidOperationException("This profile has no mail vault yet.");
        using var db = Open();
        byte[] vaultKey;
        using (var read = Query(db, "SELECT kdf, salt, nonce, wrapped_key FROM vault WHERE id = 1"))
        {
            // HasVault above guarantees the single row with id 1, so the result is not checked.
            read.Read();
            var key = PinKdf.Derive(password, read.GetString(0), (byte[])read[1]);
            // A wrong password shows up as failed authentication; both causes share one message,
            // so the two cannot be told apart.
            try { vaultKey = Aead.Open(key, (byte[])read[2], (byte[])read[3], Utf8.Bytes(VaultAad)); }
            catch (CryptographicException) { throw new CryptographicException("The mail password is wrong or the vault is damaged."); }
            finally { CryptographicOperations.ZeroMemory(key); }
        }
        // Reached only once the key opened, so a wrong password leaves any earlier unlocked state
        // in place.
        Lock();
        _vaultKey = vaultKey;
        using var identity = Query(db, "SELECT nonce, secret, registered FROM identity WHERE id = 1");
        // A vault without an identity row unlocks with Identity still null.
        if (!identity.Read()) return;
        // The identity is sealed under the vault key, not the password, so changing how the key is
        // wrapped does not touch it.
        var exported = Aead.Open(vaultKey, (byte[])identity[0], (byte[])identity[1], Utf8.Bytes(IdentityAad));
        try { Identity = MailIdentity.Import(exported); }
        finally { CryptographicOperations.ZeroMemory(exported); }
        _registered = identity.GetInt64(2) != 0;
    }

    /// <summary>Wipes the vault key and drops the identity.</summary>
    public void Lock()
    {
        // The bytes are zeroed before the reference is dropped, so the key does not linger in the
        // released array.
        if (_vaultKey is not null) CryptographicOperations.ZeroMemory(_vaultKey);
        _vaultKey = null;
        Identity?.Dispose();
        Identity = null;
    }

    /// <summary>Creates the identity the first time only; an existing one keeps its handle.</summary>
    public void EnsureIdentity(string handle)
    {
        RequireUnlocked();
        // An existing identity wins; the handle passed is then ignored.
        if (Identity is not null) return;
        Identity = MailIdentity.Create(handle);
        // A fresh bundle has not been published yet.
        SaveIdentity(registered: false);
    }

    public void MarkRegistered()
    {
        RequireUnlocked();
        using var db = Open();
        // With no identity row nothing changes on disk, and IsRegistered stays false because
        // Identity is null.
        Execute(db, "UPDATE identity SET registered = 1 WHERE id = 1");
        _registered = true;
    }

    /// <summary>Pins and signs a new endpoint (host:port or a URL); it must be published again.</summary>
    public void UpdateEndpoint(string endpoint)
    {
        // Identity is null while locked, so this also serves as the lock check.
        var identity = Identity ?? throw new InvalidOperationException("Unlock mail before changing the endpoint.");
        identity.ChangeEndpoint(endpoint);
        // The signed bundle changed, so the stored flag is reset until it is published again.
        SaveIdentity(registered: false);
    }

    /// <summary>Is an incoming message with this envelope id stored?</summary>
    public bool HasMessage(string id)
    {
        using var db = Open();
        // Only the incoming row counts; the sent copy of a message to oneself does not make it
        // "stored" here. Works while locked.
        return Scalar(db, "SELECT COUNT(*) FROM messages WHERE id = $id AND direction = 'in'", ("$id", id)) is long and > 0;
    }

    /// <summary>
    /// A second delivery with the same id is ignored by INSERT OR IGNORE; the first copy and its
    /// unread flag stay.
    /// </summary>
    public void SaveIncoming(MailEnvelope envelope, byte[] image, byte[] messageKey) =>
        Save(envelope, "in", envelope.FromShortId, envelope.FromHandle, image, messageKey, unread: true);

    public void SaveOutgoing(SealedMail mail, string peerHandle) =>
        Save(mail.Envelope, "out", mail.Envelope.ToShortId, peerHandle, mail.Image, mail.MessageKey, unread: false);

    /// <summary>Opens a stored message, incoming or sent.</summary>
    public MailContent Read(string id)
    {
        var record = Load(id) ?? throw new InvalidOperationException("That message is not in this vault.");
        // The record key binds direction into the AAD, so a sealed key moved between the 'in' and
        // 'out' rows fails to open.
        var key = MailCrypto.OpenLocalKey(RequireUnlocked(), RecordKey(record.Id, record.Direction), record.KeyNonce, record.KeyCiphertext);
        try { return MailCrypto.OpenWithKey(key, record.Image, record.Envelope); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    public void MarkRead(string id)
    {
        RequireUnlocked();
        using var db = Open();
        // No direction filter: both copies of a message to oneself are marked read.
        Execute(db, "UPDATE messages SET unread = 0 WHERE id = $id", ("$id", id));
    }

    /// <summary>Every stored message, newest first.</summary>
    public IReadOnlyList<MailRecordSummary> List()
    {
        RequireUnlocked();
        using var db = Open();
        // rowid breaks ties on created_at, so among equal timestamps the later insert comes first.
        using var read = Query(db, "SELECT id, direction, peer_short_id, peer_handle, created_at, unread, length(image) FROM messages ORDER BY created_at DESC, rowid DESC");
        var list = new List<MailRecordSummary>();
        while (read.Read())
            list.Add(new MailRecordSummary
            {
                Id = read.GetString(0),
                Direction = read.GetString(1),
                PeerShortId = read.GetString(2),
                PeerHandle = read.GetString(3),
                CreatedAt = read.GetInt64(4),
                Unread = read.GetInt64(5) != 0,
                ImageBytes = read.GetInt32(6)
            });
        return list;
    }

    public void Dispose() => Lock();

    private void Save(MailEnvelope envelope, string direction, string peerShortId, string peerHandle, byte[] image, byte[] messageKey, bool unread)
    {
        // The message key is sealed under the vault key before anything is written; a locked store
        // throws here.
        var (nonce, sealedKey) = MailCrypto.SealLocalKey(RequireUnlocked(), RecordKey(envelope.Id, direction), messageKey);
        using var db = Open();
        Execute(db,
            "INSERT OR IGNORE INTO messages (id, direction, peer_short_id, peer_handle, created_at, image, key_nonce, key_ciphertext, envelope, unread) " +
            "VALUES ($id, $direction, $peer, $handle, $created, $image, $nonce, $key, $envelope, $unread)",
            ("$id", envelope.Id), ("$direction", direction), ("$peer", peerShortId), ("$handle", peerHandle),
            ("$created", envelope.CreatedAt), ("$image", image), ("$nonce", nonce), ("$key", sealedKey),
            ("$envelope", envelope.ToJson()), ("$unread", unread));
    }

    private MailRecord? Load(string id)
    {
        RequireUnlocked();
        using var db = Open();
        // The incoming copy first; a message to oneself has both.
        using var read = Query(db,
            "SELECT id, direction, peer_short_id, peer_handle, created_at, image, key_nonce, key_ciphertext, envelope, unread " +
            "FROM messages WHERE id = $id ORDER BY direction LIMIT 1", ("$id", id));
        if (!read.Read()) return null;
        return new MailRecord
        {
            Id = read.GetString(0),
            Direction = read.GetString(1),
            PeerShortId = read.GetString(2),
            PeerHandle = read.GetString(3),
            CreatedAt = read.GetInt64(4),
            Image = (byte[])read[5],
            KeyNonce = (byte[])read[6],
            KeyCiphertext = (byte[])read[7],
            Envelope = MailEnvelope.Parse(read.GetString(8)),
            Unread = read.GetInt64(9) != 0
        };
    }

    private void SaveIdentity(bool registered)
    {
        // Every caller assigns Identity before calling this.
        var exported = Identity!.Export();
        try
        {
            var (nonce, secret) = Aead.Seal(RequireUnlocked(), exported, Utf8.Bytes(IdentityAad));
            using var db = Open();
            // The identity table holds at most one row (id 1), which REPLACE overwrites.
            Execute(db, "INSERT OR REPLACE INTO identity (id, nonce, secret, registered) VALUES (1, $nonce, $secret, $registered)",
                ("$nonce", nonce), ("$secret", secret), ("$registered", registered));
        }
        finally { CryptographicOperations.ZeroMemory(exported); }
        // Set only after the write, so a failed write leaves the in-memory flag as it was.
        _registered = registered;
    }

    private byte[] RequireUnlocked() => _vaultKey ?? throw new InvalidOperationException("Mail is locked.");

    /// <summary>The AAD name of a message's sealed key: envelope id and direction.</summary>
    private static string RecordKey(string id, string direction) => direction + "/" + id;

    private SqliteConnection Open()
    {
        // Without pooling, disposing the connection closes the file instead of keeping it open in
        // a pool.
        var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _paths.MailDatabase, Pooling = false }.ToString());
        db.Open();
        // The schema is created on every open, so a fresh file always has all three tables; the
        // (id, direction) key lets one id appear once per direction.
        Execute(db,
            "CREATE TABLE IF NOT EXISTS vault (id INTEGER PRIMARY KEY CHECK (id = 1), kdf TEXT NOT NULL, salt BLOB NOT NULL, nonce BLOB NOT NULL, wrapped_key BLOB NOT NULL);" +
            "CREATE TABLE IF NOT EXISTS identity (id INTEGER PRIMARY KEY CHECK (id = 1), nonce BLOB NOT NULL, secret BLOB NOT NULL, registered INTEGER NOT NULL);" +
            "CREATE TABLE IF NOT EXISTS messages (id TEXT NOT NULL, direction TEXT NOT NULL, peer_short_id TEXT NOT NULL, peer_handle TEXT NOT NULL, " +
            "created_at INTEGER NOT NULL, image BLOB NOT NULL, key_nonce BLOB NOT NULL, key_ciphertext BLOB NOT NULL, envelope TEXT NOT NULL, " +
            "unread INTEGER NOT NULL, PRIMARY KEY (id, direction));");
        return db;
    }

    private static SqliteCommand Command(SqliteConnection db, string sql, (string Name, object Value)[] values)
    {
        var command = db.CreateCommand();
        command.CommandText = sql;
        // Values are bound as parameters and never spliced into the SQL text.
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
        return command;
    }

    private static void Execute(SqliteConnection db, string sql, params (string, object)[] values)
    {
        using var command = Command(db, sql, values);
        command.ExecuteNonQuery();
    }

    private static object? Scalar(SqliteConnection db, string sql, params (string, object)[] values)
    {
        using var command = Command(db, sql, values);
        return command.ExecuteScalar();
    }

    /// <summary>The command is released with the connection, which every caller disposes.</summary>
    private static SqliteDataReader Query(SqliteConnection db, string sql, params (string, object)[] values) =>
        Command(db, sql, values).ExecuteReader();
}
