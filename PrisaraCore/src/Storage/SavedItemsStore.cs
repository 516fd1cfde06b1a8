using System.Security.Cryptography;
using System.Text.Json;
using Prisara.Core.News;
using Prisara.Core.Session;

namespace Prisara.Core.Storage;

/// <summary>
/// The news items a profile saved, sealed under the profile in <c>private/saved-items.kpf</c>.
/// The list is opened once per unlock and kept while unlocked; while locked it reads as empty.
/// </summary>
public sealed class SavedItemsStore
{
    private const string Purpose = "saved-items";
    private readonly BrowserSession _session;
    private List<NewsItem>? _items;

    public SavedItemsStore(string dataRoot, BrowserSession session)
    {
        _session = session;
    }

    private string FilePath => Path.Combine(_session.Paths.ProfileRoot, "private", "saved-items.kpf");

    public List<NewsItem> Load()
    {
        if (!_session.IsUnlocked) { _items = null; return []; }
        if (_items is not null) return _items;
        if (!File.Exists(FilePath)) return _items = [];
        var plain = _session.OpenProfileData(Purpose, File.ReadAllBytes(FilePath));
        try { return _items = JsonSerializer.Deserialize<List<NewsItem>>(plain) ?? []; }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public bool Contains(string id) => Load().Any(i => i.Id == id);

    /// <summary>Saves the item, or removes it when it is already saved; true when it is now saved.</summary>
    public bool Toggle(NewsItem item)
    {
        var items = Load();
        var saved = items.RemoveAll(i => i.Id == item.Id) == 0;
        if (saved) items.Insert(0, item);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var plain = JsonSerializer.SerializeToUtf8Bytes(items);
        try { File.WriteAllBytes(FilePath, _session.ProtectProfileData(Purpose, plain)); }
        // The kept list is dropped when the write fails, so the next read shows what is on disk.
        catch { _items = null; throw; }
        finally { CryptographicOperations.ZeroMemory(plain); }
        return saved;
    }
}
