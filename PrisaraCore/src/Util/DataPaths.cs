namespace Prisara.Core.Util;


public sealed class DataPaths {
    public DataPaths(string root, string profileId = "local") {
        Root = Path.GetFullPath(root);
        if (string.IsNullOrWhiteSpace(profileId) || profileId.Length > 32 ||
            profileId.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-')) {
            throw new ArgumentException("Profile id must contain only ASCII letters, digits, and hyphens.",
                nameof(profileId));
        }

        ProfileId = profileId.ToLowerInvariant();
    }

    public string Root { get; }
    public string ProfileId { get; }
    public string ProfileRoot => Path.Combine(Root, "profiles", ProfileId);
    public string Keystore => Path.Combine(ProfileRoot, "keys", "keystore.json");
    public string Registry => Path.Combine(Root, "shared", "registry.json");
    public string RegistryState => Path.Combine(Root, "shared", "registry-state.json");
    public string SiteDoc(string host) => Path.Combine(ProfileRoot, "sites", SafeNames.RequireHost(host), "doc.json");
    public string RelayKey => Path.Combine(ProfileRoot, "keys", "relay.json");
    public string Drafts => Path.Combine(ProfileRoot, "drafts");
    public string NicklesPublishers => Path.Combine(ProfileRoot, "ads", "publishers.kpf");
    public string MailRoot => Path.Combine(ProfileRoot, "mail");
    public string MailDatabase => Path.Combine(MailRoot, "mail.db");
    public string StegoRoot => Path.Combine(ProfileRoot, "vault", "stego");
    public string CacheIndex => Path.Combine(ProfileRoot, "vault", "cache.index");

    public void Ensure() {
        Directory.CreateDirectory(ProfileRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(Keystore)!);
        Directory.CreateDirectory(MailRoot);
        Directory.CreateDirectory(Path.Combine(Root, "shared"));
        if (string.Equals(ProfileId, "local", StringComparison.Ordinal)) {
            var oldDrafts = Path.Combine(Root, "drafts");
            if (Directory.Exists(oldDrafts) && !Directory.Exists(Drafts)) Directory.Move(oldDrafts, Drafts);
        }
    }
}
