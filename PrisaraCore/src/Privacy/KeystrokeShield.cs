using System.Security.Cryptography;
using Prisara.Core.Crypto;
using Prisara.Core.Util;

namespace Prisara.Core.Privacy;

public sealed class KeyCell
{
    public ulong Counter { get; init; }
    public byte[] Nonce { get; init; } = [];
    public byte[] Ciphertext { get; init; } = [];
}

/// <summary>
/// One secret value, kept as a row of independently sealed character cells.
///
/// A page never owns plaintext: it holds a reference to a shield, reads ask it to
/// reveal, and typing goes through it. Sealing per cell (rather than over the whole
/// string) is what makes single-character backspace possible while staying AEAD —
/// AES-GCM has no partial update. Cell count and ciphertext sizes are all the shell
/// ever sees; lengths are never logged.
/// </summary>
public sealed class KeystrokeShield : IDisposable
{
    private readonly SessionSecret _session;
    private readonly string _fieldId;
    private readonly List<KeyCell> _cells = new();
    /// <summary>
    /// Starts at 1 and only grows, so each cell's AAD is unique within the shield and its session.
    /// </summary>
    private ulong _nextCounter = 1;
    private bool _disposed;

    public KeystrokeShield(SessionSecret session, string fieldId)
    {
        _session = session;
        _fieldId = fieldId;
    }

    public string FieldId => _fieldId;
    public int Length => _cells.Count;
    public IReadOnlyList<KeyCell> Cells => _cells;

    private byte[] Aad(ulong counter) => Utf8.Bytes($"prisara/v1/keystroke|{_session.IdHex}|{_fieldId}|{counter}");

    public void Append(char c)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Taken before sealing, so a failed seal still uses up its counter.
        var counter = _nextCounter++;
        // A char is one UTF-16 unit, so a surrogate pair arrives as two cells; each keeps its raw
        // code unit, because a lone surrogate has no UTF-8 form of its own.
        var bytes = BitConverter.GetBytes(c);
        // A copy, so it can be cleared without touching the session's buffer.
        var key = _session.Key.ToArray();
        try
        {
            var (nonce, sealed_) = Aead.Seal(key, bytes, Aad(counter));
            _cells.Add(new KeyCell { Counter = counter, Nonce = nonce, Ciphertext = sealed_ });
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public void Append(string text)
    {
        foreach (var c in text) Append(c);
    }

    public void Backspace()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_cells.Count == 0) return;
        // Only the ciphertext is cleared; the nonce and counter of the removed cell stay in memory
        // until collected.
        var last = _cells[^1];
        CryptographicOperations.ZeroMemory(last.Ciphertext);
        _cells.RemoveAt(_cells.Count - 1);
        // The counter is never reclaimed: every cell sealed in this shield gets its own.
    }

    public char[] Reveal()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var chars = new char[_cells.Count];
        for (var i = 0; i < _cells.Count; i++)
        {
            var cell = _cells[i];
            var counter = cell.Counter;
            // Open receives the counter from the cell itself, so cells that are reordered or
            // swapped between fields fail authentication.
            var pt = Aead.Open(_session.Key, cell.Nonce, cell.Ciphertext, Aad(counter));
            try
            {
                // Each cell holds one char, so its code unit rebuilds the value. The caller owns
                // the returned array and is expected to clear it.
                chars[i] = BitConverter.ToChar(pt);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(pt);
            }
        }
        return chars;
    }

    /// <summary>The opaque ciphertext the shell is allowed to see and export.</summary>
    public byte[] CiphertextSnapshot()
    {
        // The result is the cells laid end to end without separators; with no cells it is an empty
        // array.
        var total = _cells.Sum(c => c.Ciphertext.Length);
        var buf = new byte[total];
        var offset = 0;
        foreach (var cell in _cells)
        {
            Buffer.BlockCopy(cell.Ciphertext, 0, buf, offset, cell.Ciphertext.Length);
            offset += cell.Ciphertext.Length;
        }
        return buf;
    }

    public void Dispose()
    {
        if (_disposed) return;
        foreach (var cell in _cells) CryptographicOperations.ZeroMemory(cell.Ciphertext);
        _cells.Clear();
        _disposed = true;
    }
}
