/*
 * Runs a certificate authority held in one folder. Setup checks the key lifetimes, pins a root
 * public key, records trusted shop keys and the config, then gets an issuing key through the same
 * request, sign and install path that renewals use. CreateRenewalRequest writes a pending key and
 * request, SignRenewal certifies a request with the root's private files, and InstallRenewal
 * verifies the certificate and swaps the pending key directory into place, retiring the old key.
 * HealthAsync reads the folder, and can probe the shop and the website, to build a report.
 * MaintainAsync acts on that report, checks again, and writes a status file and a log line. Every
 * public method builds a CaLayout from the folder path, so nothing is held in memory between
 * calls.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Prisara.Core.Registry;
using Prisara.Core.Util;

namespace Prisara.Core.Trust;

/// <summary>
/// Everything the CA operator does, in one place so the console and any future
/// UI share it: setting the CA up, renewing the issuing key, checking its
/// health, and — chiefly — running unattended.
/// </summary>
/// <remarks>
/// The issuing key is swapped by directory rename, so an interruption leaves
/// the previous key intact rather than a half-installed one.
/// </remarks>
public static class CaOps
{
    /// <summary>
    /// Serializer options for CA documents such as config, requests, certificates and status; key
    /// files use RegistrySigningKey.Json instead.
    /// </summary>
    private static readonly JsonSerializerOptions Json = TrustJson.Options;

    /// <summary>
    /// Complete is false when the issuing key still waits for an off-machine signature, and
    /// IssuerSerial is then 0.
    /// </summary>
    public sealed record SetupResult(bool Complete, string RootFingerprint, long IssuerSerial, string Message);

    /// <summary>Builds the CA folder: layout, root pin, config, and an issuing key.</summary>
    /// <param name="rootDir">
    /// The offline root's files on the root machine, used there to sign directly.
    /// </param>
    /// <param name="rootPublicFile">Just the root's public half; the renewal waits for <see cref="SignRenewal"/> to be run off-machine.</param>
    public static SetupResult Setup(string caDir, CaConfig config, string? rootDir,
        string? rootPublicFile, string? shopKeySpkiB64, DateTimeOffset now)
    {
        // The pattern rejects lifetimes under 7 or over 400 days, so 5 or 401 throws while 7 and
        // 400 pass; SignRenewal separately allows 1 to 400.
        if (config.IssuerDays is < 7 or > 400)
            throw new ArgumentException("The issuing key must last between 7 and 400 days.");
        // With IssuerDays 90, RenewBeforeDays must be 1 to 89. At 90, a new key would already
        // count as due in HealthAsync, because days left would be at most renew-before, so
        // MaintainAsync would rotate on every run.
        if (config.RenewBeforeDays < 1 || config.RenewBeforeDays >= config.IssuerDays)
            throw new ArgumentException(
                $"Renew-before ({config.RenewBeforeDays} days) must be shorter than the key's life ({config.IssuerDays} days), " +
                "or maintenance would renew the key on every run.");
        // Both directories are created before any file under them is written.
        var l = new CaLayout(caDir);
        Directory.CreateDirectory(l.Dir);
        Directory.CreateDirectory(l.Data);

        // rootSigner is set only when the root's private files are on this machine. Its presence
        // decides further down whether Setup can certify the issuing key itself.
        RegistrySigningKey root;
        HybridSigner? rootSigner = null;
        try
        {
            // Roots are chosen in this order: an explicit public file wins even when rootDir is
            // also given, then rootDir, then a root already pinned in the CA folder.
            if (rootPublicFile != null)
                root = ReadKey(rootPublicFile);
            else if (rootDir != null)
            {
                // Both files present means an existing root on this machine. Comparing the loaded
                // private key's fingerprint with the public file catches a public file taken from
                // another root.
                if (File.Exists(Path.Combine(rootDir, "root-public.json")) &&
                    File.Exists(Path.Combine(rootDir, "ed25519.seed")))
                {
                    rootSigner = HybridSigner.LoadFrom(rootDir);
                    root = ReadKey(Path.Combine(rootDir, "root-public.json"));
                    if (rootSigner.Public.Fingerprint != root.Fingerprint)
                        throw new InvalidOperationException(
                            "The root's private and public files do not belong together.");
                }
                else
                {
                    // A private seed without its public file is an existing root, never replaced.
                    if (File.Exists(Path.Combine(rootDir, "ed25519.seed")))
                        throw new InvalidOperationException(
                            "The root folder holds a private key but no root-public.json. Refusing to replace it.");
                    // First time on this machine: create the offline root here, once.
                    rootSigner = HybridSigner.Generate();
                    // The new root is saved with KeyProtection.None, unlike issuing keys, which
                    // are saved with Machine protection.
                    rootSigner.SaveTo(rootDir, KeyProtection.None);
                    root = rootSigner.Public;
                    File.WriteAllText(Path.Combine(rootDir, "root-public.json"),
                        JsonSerializer.Serialize(root, RegistrySigningKey.Json));
                }
                // This is stored before the config is written below. Keeping RootDir in the config
                // is what later lets MaintainAsync certify renewals without an operator.
                config.RootDir = rootDir;
            }
            else if (File.Exists(l.RootPublic))
                root = ReadKey(l.RootPublic);
            else
                throw new ArgumentException("Give a root: --root-dir (create or use one here) " +
                    "or --root-public (an offline root).");

            // Comparing with the root already pinned stops a second run with another root from
            // changing trust. Rewriting the same root next is harmless.
            if (File.Exists(l.RootPublic) && ReadKey(l.RootPublic).Fingerprint != root.Fingerprint)
                throw new InvalidOperationException(
                    "This CA folder already trusts a different root. Refusing to replace it.");

            // Written even when unchanged, so a first run and a repeat run leave the same file.
            File.WriteAllText(l.RootPublic, JsonSerializer.Serialize(root, RegistrySigningKey.Json));

            if (shopKeySpkiB64 != null)
            {
                // Duplicates are found by exact line match, so a key that is already listed is not
                // appended again.
                var known = File.Exists(l.ShopKeys) && File.ReadAllLines(l.ShopKeys).Contains(shopKeySpkiB64);
                if (!known)
                    File.AppendAllText(l.ShopKeys, shopKeySpkiB64 + "\n");
            }
            // Setup always leaves a shop-key file. If it is empty, HealthAsync reports Bad because
            // no shop is trusted.
            if (!File.Exists(l.ShopKeys))
                File.WriteAllText(l.ShopKeys, "");

            // The config is rewritten on every run, including any RootDir set above.
            File.WriteAllText(l.Config, JsonSerializer.Serialize(config, Json));

            // An existing CA is left alone; this is safe to run twice.
            if (File.Exists(l.IssuerCert) && Directory.Exists(l.IssuerDir) &&
                IssuerUsable(l, root, now, out var existing))
                return new SetupResult(true, root.Fingerprint, existing!.Serial,
                    "The CA is already set up; its issuing key is valid.");

            // The config was just written, so a new request uses the current IssuerName and
            // IssuerDays. A request already waiting from an earlier run is returned as it is.
            var request = CreateRenewalRequest(caDir, now, firstTime: true);

            if (rootSigner != null)
            {
                // Signing reads the request file rather than the in-memory object, the same input
                // used for off-machine signing. rootDir is not null here because rootSigner is
                // only set in the rootDir branch.
                var cert = SignRenewal(rootDir!, l.PendingRequest, now);
                InstallRenewal(caDir, cert, now);
                return new SetupResult(true, root.Fingerprint, cert.Serial,
                    $"CA built. Issuing key #{cert.Serial} is valid for {request.Days} days.");
            }

            // Without local root files, Setup stops with Complete false and serial 0, and its
            // message gives the two commands that finish the job.
            return new SetupResult(false, root.Fingerprint, 0,
                "Almost there: the issuing key needs a signature from the offline root. " +
                "Run on the root machine:\n" +
                $"  prisara-ca sign-renewal --root-dir <root> --request \"{l.PendingRequest}\" --out issuer-cert.json\n" +
                $"then here:  prisara-ca install-renewal --ca-dir \"{l.Dir}\" --cert issuer-cert.json");
        }
        finally
        {
            // Any root signer that was loaded or generated is disposed on every exit, including
            // when an exception is thrown.
            rootSigner?.Dispose();
        }
    }

    /// <summary>
    /// Prepares a new issuing key and writes a request for the root to certify.
    /// Run any number of times before it is collected; the waiting request is re-offered.
    /// </summary>
    public static RenewalRequest CreateRenewalRequest(string caDir, DateTimeOffset now,
        bool firstTime = false)
    {
        var l = new CaLayout(caDir);
        // ReadConfig falls back to a default CaConfig when no config file exists.
        var config = ReadConfig(l);

        // A request already waiting is re-offered rather than silently replaced,
        // so an operator who started one is not left with a mystery about why
        // the root is not signing.
        if (File.Exists(l.PendingRequest) && Directory.Exists(l.PendingKeys))
        {
            // A request is re-offered only if its pending key directory also exists; a request
            // without its keys is replaced. A null result falls through and a new key is
            // generated.
            var pending = JsonSerializer.Deserialize<RenewalRequest>(
                File.ReadAllText(l.PendingRequest), Json);
            if (pending != null) return pending;
        }

        // The generated signer is disposed when the method returns; only its saved files and
        // public half remain.
        using var key = HybridSigner.Generate();
        // Leftover pending keys, for example ones whose request file was deleted, are wiped so
        // SaveTo writes into an empty folder.
        if (Directory.Exists(l.PendingKeys))
            Directory.Delete(l.PendingKeys, recursive: true);
        // The pending key is saved with Machine protection, and issuer-public.json next to it
        // holds the public half.
        key.SaveTo(l.PendingKeys, KeyProtection.Machine);
        File.WriteAllText(Path.Combine(l.PendingKeys, "issuer-public.json"),
            JsonSerializer.Serialize(key.Public, RegistrySigningKey.Json));

        // NextSerial gives one more than the highest serial among the current and retired
        // certificates; current #3 with retired #1 and #2 gives 4. A serial is only used up once
        // its certificate is installed, so a regenerated request gets the same number.
        var request = new RenewalRequest
        {
            Name = config.IssuerName,
            Serial = NextSerial(l),
            Days = config.IssuerDays,
            Key = key.Public,
            RequestedAt = now.ToUnixTimeSeconds()
        };
        // The request's parent directory may not exist yet on a first run.
        Directory.CreateDirectory(Path.GetDirectoryName(l.PendingRequest)!);
        File.WriteAllText(l.PendingRequest, JsonSerializer.Serialize(request, Json));
        // The log entry tells a first setup apart from a later renewal.
        Log(l, now, firstTime ? $"first issuing key requested (serial {request.Serial})" : $"renewal requested (serial {request.Serial})");
        return request;
    }

    /// <summary>Run on the root machine: certifies a request with the offline root.</summary>
    public static IssuerCertificate SignRenewal(string rootDir, string requestPath, DateTimeOffset now)
    {
        // Needs the root's private files in rootDir; this is the one step that uses the offline
        // root.
        using var root = HybridSigner.LoadFrom(rootDir);
        var text = File.ReadAllText(requestPath);
        var request = JsonSerializer.Deserialize<RenewalRequest>(text, Json)
            ?? throw new FormatException("The renewal request is unreadable.");
        // The requested public key is validated before anything is certified.
        request.Key.Validate();
        // Days outside 1 to 400 are refused here, whatever the config allowed.
        if (request.Days is < 1 or > 400)
            throw new ArgumentException("Refusing an issuing certificate outside 1 to 400 days.");
        // The start is set five minutes before now, so a checker whose clock runs slightly behind
        // still sees the certificate as already valid.
        return CaService.IssueIssuer(root, request.Key, request.Name, request.Serial,
            now.AddMinutes(-5), TimeSpan.FromDays(request.Days));
    }

    /// <summary>
    /// Installs a certified issuing key, destroying the one it replaces.
    /// </summary>
    public static void InstallRenewal(string caDir, IssuerCertificate cert, DateTimeOffset now)
    {
        var l = new CaLayout(caDir);
        // The pinned root is read first; a missing or invalid root-public.json throws before
        // anything else happens.
        var root = ReadKey(l.RootPublic);

        // The certificate must match the pending key by fingerprint. This refuses a certificate
        // made for an older request or for another key.
        if (!Directory.Exists(l.PendingKeys))
            throw new InvalidOperationException(
                "There is no pending issuing key. Create a renewal request first.");
        using (var pending = HybridSigner.LoadFrom(l.PendingKeys))
            if (pending.Public.Fingerprint != cert.Key.Fingerprint)
                throw new InvalidOperationException(
                    "That certificate is for a different key than the pending one.");

        // Checked against the pinned root at now, so a certificate that is expired, not yet valid
        // or from another root is refused before any file moves.
        var check = CaTrust.VerifyIssuer(root, cert, now);
        if (!check.Verified) throw new InvalidOperationException($"The certificate is not acceptable: {check.Reason}");

        // The old key directory is renamed to a sibling named with the current Unix seconds.
        var retired = l.IssuerDir + ".swap-" + now.ToUnixTimeSeconds();
        var hadOldKey = Directory.Exists(l.IssuerDir);
        // The old certificate text is kept in memory, both to restore it on failure and to archive
        // it afterwards.
        var oldCert = File.Exists(l.IssuerCert) ? File.ReadAllText(l.IssuerCert) : null;
        try
        {
            // The order is: move the old key aside, move the pending key in, then write the
            // certificate. Each step renames a whole directory, so a break between steps leaves
            // whole key directories under one name or the other, never files mixed together.
            if (hadOldKey) Directory.Move(l.IssuerDir, retired);
            Directory.Move(l.PendingKeys, l.IssuerDir);
            File.WriteAllText(l.IssuerCert, JsonSerializer.Serialize(cert, Json));
        }
        catch
        {
            // The rollback moves the new key back to pending, restores the old key directory, and
            // rewrites the old certificate text, then rethrows. The directory moves are undone
            // only when an old key existed.
            if (Directory.Exists(l.IssuerDir) && hadOldKey) Directory.Move(l.IssuerDir, l.PendingKeys);
            if (hadOldKey && Directory.Exists(retired)) Directory.Move(retired, l.IssuerDir);
            if (oldCert != null) File.WriteAllText(l.IssuerCert, oldCert);
            throw;
        }

        // After a successful swap, the old certificate is archived under its serial, which is
        // where NextSerial finds it later. The old key files are then overwritten and deleted.
        if (hadOldKey)
        {
            // The old certificate stays for audit; its private key is destroyed.
            Directory.CreateDirectory(l.Retired);
            if (oldCert != null)
                File.WriteAllText(Path.Combine(l.Retired, $"issuer-cert-{Serial(oldCert)}.json"), oldCert);
            DestroyKeys(retired);
        }

        // The pending key directory has already become the issuer, so deleting the request clears
        // the pending state and the next CreateRenewalRequest starts fresh.
        if (File.Exists(l.PendingRequest)) File.Delete(l.PendingRequest);
        Log(l, now, $"issuing key #{cert.Serial} installed, valid until {DateTimeOffset.FromUnixTimeSeconds(cert.NotAfter):u}");
    }

    /// <summary>
    /// Wraps the issuing key with DPAPI if it is not already, and restricts it.
    /// </summary>
    /// <remarks>
    /// The fingerprint is compared across the rewrap, and a failure at any step
    /// restores the previous files: a half-done wrap leaves a key nothing on the
    /// machine can open. DPAPI content also differs on every protect, so there
    /// is no byte comparison that could pass.
    /// </remarks>
    public static KeyProtection ProtectIssuerKey(string caDir, DateTimeOffset now)
    {
        var l = new CaLayout(caDir);
        if (!Directory.Exists(l.IssuerDir))
            throw new InvalidOperationException("There is no issuing key to protect.");
        // A key that is already wrapped only has its file restrictions applied again.
        if (HybridSigner.ProtectionOf(l.IssuerDir) == KeyProtection.Machine)
        {
            FileProtection.RestrictTree(l.IssuerDir);
            return KeyProtection.Machine;
        }

        var seedPath = Path.Combine(l.IssuerDir, "ed25519.seed");
        var mlDsaPath = Path.Combine(l.IssuerDir, "mldsa65.pkcs8");
        // The raw bytes are kept so a failed rewrap can restore them, and they are zeroed in the
        // finally block.
        var seedBytes = File.ReadAllBytes(seedPath);
        var mlBytes = File.ReadAllBytes(mlDsaPath);
        try
        {
            string fingerprint;
            
            // The fingerprint is taken from the key as it is stored now, before anything is
            // rewritten.
            using (var before = HybridSigner.LoadFrom(l.IssuerDir, false))
                fingerprint = before.Public.Fingerprint;

            KeyProtection applied;
            try
            {
                // The key is loaded, saved with Machine protection and read back. SaveTo returns
                // the protection actually applied, which the log below tells apart from owner-only
                // restriction. Comparing fingerprints proves the new files decode to the same key.
                using var wrapping = HybridSigner.LoadFrom(l.IssuerDir);
                applied = wrapping.SaveTo(l.IssuerDir, KeyProtection.Machine);
                using var after = HybridSigner.LoadFrom(l.IssuerDir);
                if (after.Public.Fingerprint != fingerprint)
                    throw new CryptographicException(
                        "The wrapped key did not read back as the same key.");
            }
            catch
            {
                // On any failure the original plain files are written back and any .dpapi files
                // are shredded, which puts the directory back in its earlier form before the
                // exception is rethrown.
                File.WriteAllBytes(seedPath, seedBytes);
                File.WriteAllBytes(mlDsaPath, mlBytes);
                FileProtection.Shred(seedPath + ".dpapi");
                FileProtection.Shred(mlDsaPath + ".dpapi");
                throw;
            }

            Log(l, now, applied == KeyProtection.Machine
                ? "issuing private key wrapped with DPAPI"
                : "issuing private key restricted to its owner");
            return applied;
        }
        finally
        {
            // Zeroing runs whether wrapping succeeded or not, so the in-memory copies of the
            // private key bytes are cleared.
            CryptographicOperations.ZeroMemory(seedBytes);
            CryptographicOperations.ZeroMemory(mlBytes);
        }
    }

    /// <summary>Everything worth knowing about the CA, for a human or for monitoring.</summary>
    public static async Task<HealthReport> HealthAsync(string caDir, DateTimeOffset now,
        Func<string, CancellationToken, Task<string>>? fetchShopKey = null,
        Func<string, CancellationToken, Task<string>>? fetchPublicRoot = null,
        CancellationToken ct = default)
    {
        var l = new CaLayout(caDir);
        var report = new HealthReport { CheckedAt = now };

        // Without a config the defaults are used, so a half-built folder still produces a report.
        var config = File.Exists(l.Config) ? ReadConfig(l) : new CaConfig();
        if (config.RenewBeforeDays >= config.IssuerDays || config.RenewBeforeDays < 1)
            report.Add("config", HealthLevel.Bad,
                $"renew-before ({config.RenewBeforeDays} days) must be shorter than the key's life ({config.IssuerDays} days), " +
                "or the key would be renewed on every run");

        RegistrySigningKey? root = null;
        try
        {
            // If the root cannot be read, root stays null. That skips the issuer verification and
            // the website check below. Only the first 16 characters of the fingerprint are shown.
            root = ReadKey(l.RootPublic);
            report.Add("root", HealthLevel.Ok, $"pinned root {root.Fingerprint[..16]}…");
        }
        catch (Exception e) when (e is IOException or JsonException or FormatException or ArgumentException)
        {
            report.Add("root", HealthLevel.Bad, "root-public.json is missing or unreadable");
        }

        IssuerCertificate? cert = null;
        // Missing files give Bad even without a root. If both files exist but the root is
        // unreadable, no issuer item is added at all, and MaintainAsync then does not rotate.
        if (!File.Exists(l.IssuerCert) || !Directory.Exists(l.IssuerDir))
            report.Add("issuer", HealthLevel.Bad, "no issuing key installed");
        else if (root != null)
        {
            try
            {
                cert = JsonSerializer.Deserialize<IssuerCertificate>(File.ReadAllText(l.IssuerCert), Json);
                using var key = HybridSigner.LoadFrom(l.IssuerDir);
                if (key.Public.Fingerprint != cert!.Key.Fingerprint)
                    report.Add("issuer", HealthLevel.Bad, "the issuing key does not match its certificate");
                else
                {
                    // A revocation list counts only if it verifies against the root for this
                    // issuer at now; otherwise null is passed and nothing is treated as revoked.
                    var revoked = LoadRevocations(l, root, cert, now);
                    var check = CaTrust.VerifyIssuer(root, cert, now, revoked);
                    // A failed check is reported before expiry. With RenewBeforeDays 30 and 29.6
                    // days left, the result is Warn with "expires in 30 day(s)", because the
                    // format rounds.
                    var left = DateTimeOffset.FromUnixTimeSeconds(cert.NotAfter) - now;
                    if (!check.Verified)
                        report.Add("issuer", HealthLevel.Bad, $"#{cert.Serial}: {check.Reason}");
                    else if (left.TotalDays <= config.RenewBeforeDays)
                        report.Add("issuer", HealthLevel.Warn, $"#{cert.Serial} expires in {left.TotalDays:0} day(s); due for renewal");
                    else
                        report.Add("issuer", HealthLevel.Ok, $"#{cert.Serial} valid, {left.TotalDays:0} days left");
                }
            }
            catch (Exception e) when (e is IOException or JsonException or FormatException
                or CryptographicException or ArgumentException)
            {
                report.Add("issuer", HealthLevel.Bad, "the issuing key or its certificate is unreadable: " + e.Message);
            }
        }

        if (Directory.Exists(l.IssuerDir))
        {
            // MaintainAsync looks for the Windows Warn here to decide whether to call
            // ProtectIssuerKey. On other systems unwrapped storage is reported as Ok.
            if (HybridSigner.ProtectionOf(l.IssuerDir) == KeyProtection.Machine)
                report.Add("issuer-key", HealthLevel.Ok, "private key is wrapped with Windows DPAPI and restricted to its owner");
            else if (OperatingSystem.IsWindows())
                report.Add("issuer-key", HealthLevel.Warn, "private key is stored unwrapped; maintenance will wrap it");
            else report.Add("issuer-key", HealthLevel.Ok, "private key file is mode 0600 (DPAPI is Windows-only)");
        }

        if (File.Exists(l.PendingRequest))
            report.Add("renewal", HealthLevel.Warn, "a renewal request is waiting to be signed by the offline root");

        // A missing ledger reads as empty and is reported Ok with 0 entries; a parse error is
        // reported Bad and the audit is skipped.
        var ledger = ReadLedger(l, out var ledgerError);
        if (ledgerError != null) report.Add("ledger", HealthLevel.Bad, ledgerError);
        else
        {
            var problems = CaService.AuditEntries(ledger);
            // The text reads "1 entry" or "N entries". On failure it shows the first problem and
            // how many more there are.
            report.Add("ledger", problems.Count == 0 ? HealthLevel.Ok : HealthLevel.Bad,
                problems.Count == 0
                    ? $"{ledger.Count} entr{(ledger.Count == 1 ? "y" : "ies")}, consistent"
                    : $"AUDIT FAILED: {problems[0]} (+{problems.Count - 1} more)");
        }

        // The status file's last write time, set by real MaintainAsync runs, is the cutoff. Alert
        // lines whose first tab-separated field parses as a time after it count as new. Unparsable
        // lines are ignored, and with no status file every parsable alert counts.
        var lastCheck = File.Exists(l.Status) ? File.GetLastWriteTimeUtc(l.Status) : DateTime.MinValue;
        if (File.Exists(l.Alerts))
        {
            var fresh = File.ReadLines(l.Alerts).Count(line =>
            {
                var when = line.Split('\t')[0];
                return DateTimeOffset.TryParse(when, out var t) && t.UtcDateTime > lastCheck;
            });
            report.Add("alerts", fresh > 0 ? HealthLevel.Warn : HealthLevel.Ok,
                fresh > 0 ? $"{fresh} new conflict alert(s) in alerts.log" : "no new alerts");
        }

        // A key rotation the CA was never told about stops the CA accepting
        // receipts, and until someone looks nothing visible goes wrong.
        var trusted = File.Exists(l.ShopKeys)
            ? File.ReadAllLines(l.ShopKeys).Select(x => x.Trim()).Where(x => x.Length > 0).ToList()
            : [];
        // Trusted keys are trimmed and blank lines dropped before counting.
        if (trusted.Count == 0)
            report.Add("shop-key", HealthLevel.Bad, "the CA trusts no shop, so it will refuse every receipt");
        else if (config.ShopUrl != null && fetchShopKey != null)
        {
            string? live = null;
            // Only HTTP and cancellation failures are swallowed, which leaves live null and gives
            // a Warn; other exceptions propagate. The served key must match a listed key exactly.
            try { live = await fetchShopKey(config.ShopUrl, ct); }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
            if (live == null) report.Add("shop-key", HealthLevel.Warn, "could not reach the shop to compare its key");
            else if (!trusted.Contains(live))
                report.Add("shop-key", HealthLevel.Warn,
                    "the shop is using a key this CA does not trust. " +
                    "If you rotated it on purpose, add it with trust-shop");
            else report.Add("shop-key", HealthLevel.Ok, $"the shop's current key is trusted ({trusted.Count} key(s) listed)");
        }
        else report.Add("shop-key", HealthLevel.Ok, $"{trusted.Count} trusted shop key(s)");

        // Runs only with a URL, a fetcher and a readable root. The served text must equal the root
        // fingerprint exactly.
        if (config.PublicUrl != null && fetchPublicRoot != null && root != null)
        {
            string? served = null;
            try
            {
                served = await fetchPublicRoot(config.PublicUrl, ct);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
            if (served == null) report.Add("website", HealthLevel.Warn, "the CA website did not answer");
            else if (served != root.Fingerprint)
                report.Add("website", HealthLevel.Bad, "the CA website serves a different root than this folder pins");
            else report.Add("website", HealthLevel.Ok, "the website serves this CA");
        }

        return report;
    }

    /// <summary>
    /// The CA looking after itself: renews the issuing key when it is due,
    /// certifying it here when the root lives on this machine, applies the
    /// safety the installer cannot (DPAPI wrapping, directory ACLs), and writes
    /// the status an operator and the website read.
    /// </summary>
    /// <remarks>
    /// It never decides to trust a new shop key, and it signs as the root only
    /// when the root lives on this machine. Where someone is needed, everything
    /// automatic stops and says so in the result.
    /// </remarks>
    /// <param name="dryRun">Change nothing; say what would be done.</param>
    public static async Task<MaintainResult> MaintainAsync(string caDir, DateTimeOffset now,
        bool dryRun = false,
        Func<string, CancellationToken, Task<string>>? fetchShopKey = null,
        Func<string, CancellationToken, Task<string>>? fetchPublicRoot = null,
        CancellationToken ct = default)
    {
        var l = new CaLayout(caDir);
        // The before report drives every decision below.
        var before = await HealthAsync(caDir, now, fetchShopKey, fetchPublicRoot, ct);
        var actions = new List<string>();
        var needsHuman = false;
        var config = File.Exists(l.Config) ? ReadConfig(l) : new CaConfig();

        var issuer = before.Items.FirstOrDefault(i => i.Name == "issuer");
        // Rotation covers both Bad issuer items, meaning missing, mismatched, unverified or
        // unreadable, and Warn items, meaning due for renewal.
        var rotate = issuer != null && issuer.Level != HealthLevel.Ok;

        if (!dryRun)
        {
            // Wrapping is skipped when rotating, because the replacement key is already saved with
            // Machine protection.
            if (before.Items.Any(i => i.Name == "issuer-key" && i.Level == HealthLevel.Warn) && !rotate)
            {
                try
                {
                    ProtectIssuerKey(caDir, now);
                    actions.Add("wrapped the issuing private key with Windows DPAPI and restricted it to its owner");
                }
                catch (Exception e) when (e is IOException or CryptographicException or UnauthorizedAccessException)
                {
                    // A failed wrap is recorded and flagged for a person; the run goes on.
                    needsHuman = true;
                    actions.Add("could not protect the issuing key: " + e.Message);
                }
            }
        }

        if (rotate && !dryRun)
            try
            {
                // A request already waiting is reused, so repeated runs do not pile up new keys.
                var request = CreateRenewalRequest(caDir, now);
                actions.Add($"prepared a new issuing key (serial {request.Serial})");

                // If the root lives on this machine, certify it here, so an
                // unattended CA renews itself without an offline visit.
                if (config.RootDir != null &&
                    File.Exists(Path.Combine(config.RootDir, "ed25519.seed")))
                {
                    var cert = SignRenewal(config.RootDir, l.PendingRequest, now);
                    InstallRenewal(caDir, cert, now);
                    actions.Add($"root on this machine certified it; issuing key #{cert.Serial} installed, the old private key destroyed");
                }
                else
                {
                    needsHuman = true;
                    actions.Add("a renewal request is waiting at " + l.PendingRequest +
                        "; sign it on the offline root machine, then run install-renewal");
                }
            }
            catch (Exception e) when (e is IOException or InvalidOperationException or FormatException
                or ArgumentException or CryptographicException)
            {
                // Only the listed exception types are turned into an action and a flag; any other
                // exception leaves MaintainAsync without writing status.
                needsHuman = true;
                actions.Add("could not renew the issuing key: " + e.Message);
            }
        else if (rotate)
            actions.Add("would renew the issuing key (dry run)");

        // What is still wrong after doing what it could is what matters, so look
        // again rather than trust the assumption.
        var after = actions.Count == 0 ? before
            : await HealthAsync(caDir, now, fetchShopKey, fetchPublicRoot, ct);

        // The issuer is excluded because the rotation path handles it. Any other Bad item needs a
        // person.
        foreach (var item in after.Items.Where(i => i.Level == HealthLevel.Bad && i.Name != "issuer"))
        {
            needsHuman = true;
            actions.Add($"needs a person: {item.Name}: {item.Detail}");
        }
        // An untrusted shop key is only a Warn, but a person must act because new shop keys are
        // never trusted automatically.
        if (after.Items.Any(i => i.Name == "shop-key" && i.Level == HealthLevel.Warn && i.Detail.Contains("does not trust")))
            needsHuman = true;
        // A rotation that left the issuer not Ok with no request waiting also needs a person; a
        // waiting request was already flagged above.
        if (!dryRun && rotate && after.Items.Any(i => i.Name == "issuer" && i.Level != HealthLevel.Ok)
            && !File.Exists(l.PendingRequest))
            needsHuman = true;

        // Status and log are written only on real runs, so a dry run changes nothing on disk. The
        // status write time also becomes the cutoff HealthAsync uses for new alerts.
        if (!dryRun)
        {
            // The file a monitor reads: small, current, and explicit about
            // whether a person is needed rather than leaving that to be inferred.
            File.WriteAllText(l.Status, JsonSerializer.Serialize(new
            {
                checkedAt = now.ToUnixTimeSeconds(),
                overall = after.Overall.ToString(),
                needsHuman,
                items = after.Items.Select(i => new { i.Name, level = i.Level.ToString(), i.Detail }),
                actions
            }, Json));

            Log(l, now, $"maintain: {before.Overall} -> {after.Overall}; " +
                (actions.Count == 0 ? "nothing to do" : string.Join("; ", actions)));
        }

        // The result returns both reports, so a caller can compare the state before and after the
        // run.
        return new MaintainResult(before, after, actions, needsHuman);
    }

    // --- files -------------------------------------------------------------

    private static RegistrySigningKey ReadKey(string path)
    {
        // A null result becomes a FormatException, and Validate can still reject a key that
        // parsed.
        var key = JsonSerializer.Deserialize<RegistrySigningKey>(
            File.ReadAllText(path), RegistrySigningKey.Json)
            ?? throw new FormatException($"'{path}' is unreadable.");
        key.Validate();
        return key;
    }

    /// <summary>
    /// A file whose JSON is null also falls back to the defaults.
    /// </summary>
    private static CaConfig ReadConfig(CaLayout l) =>
        File.Exists(l.Config)
            ? JsonSerializer.Deserialize<CaConfig>(File.ReadAllText(l.Config), Json) ?? new CaConfig()
            : new CaConfig();

    private static long Serial(string certJson)
    {
        // Returns 0 for null or malformed JSON, which never beats a real serial in NextSerial.
        try { return JsonSerializer.Deserialize<IssuerCertificate>(certJson, Json)?.Serial ?? 0; }
        catch (JsonException) { return 0; }
    }

    /// <summary>
    /// An empty folder gives serial 1.
    /// </summary>
    private static long NextSerial(CaLayout l)
    {
        long highest = 0;
        if (File.Exists(l.IssuerCert))
            highest = Math.Max(highest, Serial(File.ReadAllText(l.IssuerCert)));
        if (Directory.Exists(l.Retired))
            foreach (var path in Directory.EnumerateFiles(l.Retired, "issuer-cert-*.json"))
                highest = Math.Max(highest, Serial(File.ReadAllText(path)));
        return highest + 1;
    }

    /// <summary>
    /// Any of the listed failures returns false, so Setup goes on to make a new key instead of
    /// throwing.
    /// </summary>
    private static bool IssuerUsable(CaLayout l, RegistrySigningKey root, DateTimeOffset now, out IssuerCertificate? cert)
    {
        cert = null;
        try
        {
            cert = JsonSerializer.Deserialize<IssuerCertificate>(File.ReadAllText(l.IssuerCert), Json);
            if (cert == null) return false;
            using var key = HybridSigner.LoadFrom(l.IssuerDir);
            return key.Public.Fingerprint == cert.Key.Fingerprint &&
                   CaTrust.VerifyIssuer(root, cert, now).Verified;
        }
        catch (Exception e) when (e is IOException or JsonException or FormatException
            or CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null when there is no file or the list does not verify against the root and issuer
    /// at now; only JSON errors are caught here.
    /// </summary>
    private static RevocationList? LoadRevocations(CaLayout l, RegistrySigningKey root,
        IssuerCertificate? issuer, DateTimeOffset now)
    {
        if (!File.Exists(l.Revocations)) return null;
        try
        {
            var list = JsonSerializer.Deserialize<RevocationList>(File.ReadAllText(l.Revocations), Json);
            // A stale or forged copy is no news; it is ignored.
            return list != null && CaTrust.VerifyRevocations(root, list, issuer, now) ? list : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// On a parse error, the entries read before the bad line are returned together with the error.
    /// HealthAsync reports the error and does not audit them.
    /// </summary>
    private static List<LedgerEntry> ReadLedger(CaLayout l, out string? error)
    {
        error = null;
        var entries = new List<LedgerEntry>();
        if (!File.Exists(l.Ledger)) return entries;
        try
        {
            // Strict, line by line: a corrupt ledger is reported, not emptied.
            foreach (var line in File.ReadLines(l.Ledger).Where(x => x.Length > 0))
                entries.Add(JsonSerializer.Deserialize<LedgerEntry>(line, Json)
                    ?? throw new JsonException("empty entry"));
        }
        catch (JsonException e)
        {
            error = "the ledger cannot be parsed: " + e.Message;
        }
        return entries;
    }

    /// <summary>Overwrites private-key files before removing them.</summary>
    private static void DestroyKeys(string dir)
    {
        // Each file is overwritten with random bytes of the same length, capped at int.MaxValue,
        // before the directory is deleted. An IOException on one file is skipped because the
        // delete follows anyway.
        foreach (var path in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            try
            {
                var length = new FileInfo(path).Length;
                File.WriteAllBytes(path, RandomNumberGenerator.GetBytes((int)Math.Min(length, int.MaxValue)));
            }
            catch (IOException) { /* removed below regardless */ }
        }
        Directory.Delete(dir, recursive: true);
    }

    /// <summary>
    /// Each line starts with the universal sortable timestamp and two spaces.
    /// </summary>
    private static void Log(CaLayout l, DateTimeOffset now, string line) =>
        File.AppendAllText(l.Log, $"{now:u}  {line}\n");
}
