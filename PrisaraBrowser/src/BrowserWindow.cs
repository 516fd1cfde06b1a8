/*
 * Implements the site-claim dialog, sealing by the CA, and the edit gate for jttp sites inside the
 * browser window. OpenClaim resets a message log and seeds it with instructions. Every action
 * appends to that log through Say and then calls RebuildClaim, which redraws the dialog from the
 * log and the current session state. AutoSeal submits a held certificate to the CA at most once
 * per host until an attempt fails. The edit route sends unclaimed or owned sites to the story
 * editor and puts a certificate gate on the tab for any other site.
 */
using System.Diagnostics;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using HtmlAgilityPack;
using Prisara.Core.FreeChat;
using Prisara.Core.Games;
using Prisara.Core.Mail;
using Prisara.Core.Markup;
using Prisara.Core.News;
using Prisara.Core.Names;
using Prisara.Core.Registry;
using Prisara.Core.Session;
using Prisara.Core.Storage;
using SkiaSharp;
using System.Runtime.InteropServices;

namespace Prisara.Browser;

public sealed partial class BrowserWindow : Window
{
    /// <summary>
    /// Stays null until assigned. OpenClaim and the CLOSE button dereference it with !, so it must
    /// be set before any claim dialog opens.
    /// </summary>
    private Grid? _claimOverlay;
    private readonly StackPanel _claimBody = new();
    /// <summary>
    /// Ordered messages of the claim dialog, each with a colour string. Say appends, OpenClaim
    /// clears, and RebuildClaim draws every entry as a row with a left border.
    /// </summary>
    private readonly List<(string Text, string Color)> _claimLog = new();
    /// <summary>
    /// Lowercased host of the open claim dialog, set by OpenClaim. RebuildClaim, OpenShop, SendToCa
    /// and SaveCertCopy read it with !, so they rely on OpenClaim having run first.
    /// </summary>
    private string? _claimHost;
    /// <summary>
    /// Receives the error text from ImportCertificate when it is called outside the dialog.
    /// OpenEditRoute resets it to an empty string.
    /// </summary>
    private string? _gateNote;
    /// <summary>
    /// Its text is read as the owner passphrase by AutoSeal, SendToCa and UnlockOwner. The same
    /// instance is re-inserted into the claim body on every rebuild.
    /// </summary>
    private readonly TextBox _ownerPassBox = new() { PasswordChar = '●' };
    private readonly TextBox _certPassBox = new() { PasswordChar = '●' };
    /// <summary>
    /// MinValue makes the six-hour check in RefreshCaRevocationsSoon pass on the first call.
    /// </summary>
    private DateTime _lastRevocationRefresh = DateTime.MinValue;
    /// <summary>
    /// Case-insensitive set of hosts for which AutoSeal has started a submission. A failure removes
    /// the host again.
    /// </summary>
    private readonly HashSet<string> _sealTried = new(StringComparer.OrdinalIgnoreCase);

    private const string DemoPin = "1234";
    private const double DesignWidth = 1460;
    private const double DesignHeight = 920;
    private const string HomeHost = "pinwheelexplained.com";
    private const string HomeUrl = "jttp://pinwheelexplained.com/";
    private const string AdNetworkUrl = "jttp://secupgrade.com/adnetworking";
    private const string AdPublisherUrl = "jttp://secupgrade.com/adnetworking/publisher";
    private const string SecupgradeRssFile = "C:\\xampp\\htdocs\\rssfeed.xml";
    /// <summary>
    /// Colour strings passed to Say and to T. The claim log uses Accent for steps, Green for
    /// success, Amber for partial results and Red for failures.
    /// </summary>
    private const string Accent = "#58a6ff";
    private const string Green = "#7ee787";
    private const string Amber = "#f2cc60";
    private const string DefaultHomeHint = "PFS tag search · the query and results stay inside one AES-256-GCM session. Nothing opens until you confirm.";
    private const string Red = "#ff7b72";

    private BrowserSession _session;
    private SavedItemsStore? _savedItems;
    private string? _selectedProfileId;
    private bool _updatingProfilePicker;
    private bool _profileCreateMode;
    private readonly string _dataRoot;
    private readonly string? _screenshotPath;
    private readonly bool _exitAfterScreenshot;
    private readonly bool _demoMode;
    private readonly HttpClient _http = Prisara.Core.Util.HttpLimits.Limit(new(), 2 * 1024 * 1024);
    private readonly IWebSurfaceEngine _sealedSurface = new AvaloniaSealedSurfaceEngine();
    private readonly List<BrowserTab> _tabs = new();
    private readonly List<NewsItem> _siteNews = new();
    private readonly List<NewsItem> _rssNews = new();
    private readonly HashSet<string> _seenSiteIds = new();
    private readonly HashSet<string> _newIds = new();
    private readonly List<FeedSource> _sources = new();
    private int _active;
    private int _focusCycleIndex;
    private int _omniboxActiveIndex;
    private int _profileEpoch;
    private bool _newsModeSaved;
    private bool _rssBusy;
    private bool _homeAdCollapsed;
    private long _homeAdBucket;
    private string? _newsSignature;
    private string? _pendingExternal;
    private SiteSummary? _pendingSite;
    private string? _lastClosedAddress;
    private readonly TextBox _address = new();
    private readonly TextBox _searchBox = new();
    private readonly TextBox _pinBox = new();
    private readonly TextBox _confirmPinBox = new();
    private readonly TextBox _profileNameBox = new();
    private readonly ComboBox _profilePicker = new();
    private readonly TextBlock _gateTitle = new();
    private readonly TextBlock _gateMessage = new();
    private readonly TextBox _rssUrl = new();
    private readonly TextBlock _titleText = new();
    private readonly TextBlock _statusText = new();
    private readonly TextBlock _searchHint = new();
    private readonly TextBlock _confirmTitle = new();
    private readonly TextBlock _confirmText = new();
    private readonly TextBlock _newsStatus = new();
    private readonly TextBlock _newsCount = new();
    private readonly TextBlock _newsHeaderDetail = new();
    private readonly TextBlock _clock = new();
    private readonly StackPanel _tabStrip = new();
    private readonly StackPanel _omniboxSuggestions = new();
    private readonly StackPanel _searchResults = new();
    private TextBox? _homeSearchBox;
    private readonly StackPanel _newsFeed = new();
    private readonly ScrollViewer _newsScroll = new();
    private readonly Border _pageHost = new();
    private readonly Grid _homeAdOverlay = new();
    private readonly Border _sessionPill;
    private readonly ScrollViewer _contentScroll;
    private readonly Grid _searchOverlay;
    private readonly Grid _confirmOverlay;
    private readonly Grid _shieldOverlay;
    private readonly StackPanel _shieldPins = new();
    private readonly TextBlock _shieldHead = new();
    private readonly TextBlock _shieldDetail = new();
    private readonly Grid _lockOverlay;
    private readonly Grid _chatOverlay;
    private readonly Grid _mailOverlay;
    private readonly StackPanel _mailAuthPanel = new();
    private readonly Grid _mailMainPanel = new();
    private readonly TextBlock _mailAuthTitle = new();
    private readonly TextBlock _mailAuthHint = new();
    private readonly TextBox _mailPassword = new();
    private readonly TextBox _mailPasswordConfirm = new();
    private readonly TextBox _mailHandle = new();
    private readonly TextBlock _mailError = new();
    private Button? _mailAuthButton;
    private readonly TextBlock _mailIdentity = new();
    private readonly TextBlock _mailStatus = new();
    private readonly TextBox _mailEndpointBox = new();
    private readonly StackPanel _mailRows = new();
    private readonly ScrollViewer _mailRowsScroll = new();
    private readonly StackPanel _mailReader = new();
    private readonly Grid _mailComposePanel = new();
    private readonly TextBox _mailTo = new();
    private readonly TextBox _mailSubject = new();
    private readonly TextBox _mailBody = new();
    private MailService? _mail;
    private DispatcherTimer? _mailTimer;
    private bool _mailCreating;
    private bool _mailBusy;
    private string? _mailOpenId;
    private string? _mailOpenSubject;
    private List<string>? _mailPages;
    private int _mailPage;
    private readonly StackPanel _chatAuthPanel = new();
    private readonly Grid _chatRoomPanel = new();
    private readonly StackPanel _chatMessages = new();
    private readonly ScrollViewer _chatMessagesScroll = new();
    private readonly TextBox _chatUsername = new();
    private readonly TextBox _chatPin = new();
    private readonly TextBlock _chatError = new();
    private readonly TextBox _chatInput = new();
    private readonly TextBlock _chatIdentity = new();
    private readonly TextBlock _chatRoomStatus = new();
    private readonly StackPanel _chatMembers = new();
    private readonly StackPanel _chatBlockedList = new();
    private FreeChatClient? _chatClient;
    private Dictionary<string, string>? _chatKeyPins;
    private byte[]? _chatSigningKey;
    private DispatcherTimer? _chatTimer;
    private bool _chatBusy;
    private readonly HashSet<string> _chatBlocked = new(StringComparer.OrdinalIgnoreCase);
    private string? _chatSavedUser;
    private string? _chatSavedPin;
    private readonly Button _confirmOpen;
    private readonly Button _streamButton;
    private readonly Button _savedButton;
    private Button? _unlockProfileButton;
    private Button? _createProfileButton;
    private Button? _cancelProfileCreateButton;
    private TextBox? _editorFocus;
    private readonly List<string> _omniboxSuggestionUrls = new();
    private GamePlayer? _player;
    private const string LibraryPrefix = "lib:";
    private readonly StackPanel _gameBody = new();
    private Grid? _gameOverlay;
    private GameSharing? _sharing;
    private GameRegistryClient? _gameRegistry;
    private List<RemoteGame> _remoteGames = new();
    private DateTime _lastArcadeRefresh;
    private bool _arcadeRefreshing;
    private bool _shareGames;
    private CancellationTokenSource? _downloadCts;
    private DispatcherTimer? _announceTimer;
    private readonly List<(string, string)> _gameLog = new();
    private Wizard? _wizard;
    private string? _lastAuthor;
    private string? _myPublisherId;

    private async Task AutoSeal(string host, bool report)
    {
        // HashSet.Add returns false when the host is already present, so repeated calls for the
        // same host return here. AutoSealIfNeeded can fire on every reopen of a site, and this
        // guard stops it from submitting each time.
        if (!_sealTried.Add(host))
        {
            return;
        }
        try
        {
            // Passes the owner passphrase box text as it stands, which may be empty or null.
            await _session.SubmitToCaAsync(host, null, default, _ownerPassBox.Text);
            if (report)
            {
                Say($"Sealed automatically. The Prisara CA countersigned jttp://{host}/ and logged it; visitors now see VERIFIED OWNER.", Green);
            }
            SetStatus($"jttp://{host}/ sealed by the Prisara CA");
            // Only the active tab's cached ownership is refreshed, and only when it shows this
            // host. Other tabs are not touched here.
            var tab = Active;
            if (tab != null && string.Equals(tab.Page?.Site, host, StringComparison.OrdinalIgnoreCase))
            {
                tab.Ownership = _session.OwnershipOf(host);
            }
            RenderAll();
        }
        catch (Exception e)
        {
            // Removing the host re-arms the guard, so a later import or reopen can try again.
            // Without this, one failed submission would block automatic sealing for this host for
            // the rest of the window's life.
            _sealTried.Remove(host);
            if (report)
            {
                Say("The CA could not seal it yet: " + e.Message + " Press SEND TO CA to try again.", Amber);
            }
            SetStatus("CA sealing failed · " + e.Message);
        }
        // Rebuilding happens only for reported runs. Silent runs from AutoSealIfNeeded can happen
        // with no claim dialog open and _claimHost unset, and RebuildClaim dereferences
        // _claimHost.
        if (report)
        {
            RebuildClaim();
        }
    }

    /// <summary>
    /// A profile that created its certificate through this flow gets sealed on the claim screen, but
    /// it also holds the same certificate in its own store. Reopening the site must finish that seal
    /// too, or the profile keeps its edit access while never becoming the verified owner.
    /// </summary>
    private void AutoSealIfNeeded(string site)
    {
        // All three conditions must hold. For example, an unlocked profile that holds the
        // certificate for a host whose ownership is not yet verified triggers a silent seal. A
        // verified host, or a host whose certificate is held by someone else, does nothing.
        if (_session.IsUnlocked && _session.HoldsCert(site) && !_session.OwnershipOf(site).Verified)
        {
            // The task is discarded. AutoSeal catches failures of the CA call itself and reports
            // them only through the status line.
            _ = AutoSeal(site, false);
        }
    }

    /// <summary>
    /// The CA revocation ledger is rarely needed, so refresh it opportunistically rather than at
    /// startup or for every page load.
    /// </summary>
    private void RefreshCaRevocationsSoon()
    {
        // Throttles the refresh to once per six hours. If the last refresh ran at 10:00 UTC, a
        // call at 15:59 returns here, and a call at 16:00 proceeds because exactly six hours is
        // not less than six hours.
        if (!_session.IsUnlocked || DateTime.UtcNow - _lastRevocationRefresh < TimeSpan.FromHours(6))
        {
            return;
        }
        // The timestamp is set before the background work starts. Calls that arrive while a
        // refresh is running return early, and a refresh that fails still counts toward the six
        // hours.
        _lastRevocationRefresh = DateTime.UtcNow;
        // Runs the refresh on the thread pool. If the refresh throws, the UI update below is never
        // posted.
        _ = Task.Run(async () =>
        {
            await _session.RefreshCaRevocationsAsync(null, default);
            // Tab state and rendering are touched only on the UI thread, so the comparison is
            // posted back to it.
            Dispatcher.UIThread.Post(() =>
            {
                var tab = Active;
                // Unlock state is checked again because the profile may have been locked while the
                // refresh ran.
                if (tab?.Page is { } page && _session.IsUnlocked)
                {
                    var now = _session.OwnershipOf(page.Site);
                    // Re-renders only when the verified flag changed, for example true to false
                    // after a revocation. A tab with no cached ownership compares null against the
                    // new flag, so it takes the new value and re-renders.
                    if (now.Verified != tab.Ownership?.Verified)
                    {
                        tab.Ownership = now;
                        RenderAll();
                    }
                }
            });
        });
    }

    /// <summary>
    /// Builds the hidden modal layer used by the claim dialog. Its content is the _claimBody panel,
    /// which RebuildClaim refills.
    /// </summary>
    private Grid BuildClaimOverlay()
    {
        // The ScrollViewer combined with MaxHeight 620 lets a long message log scroll inside the
        // fixed-size dialog.
        var panel = new Border
        {
            Background = C(Panel2),
            BorderBrush = C("#3a5570"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18),
            Width = 600,
            MaxHeight = 620,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new ScrollViewer { Content = _claimBody },
        };
        var root = new Grid { IsVisible = false };
        // Both children share one grid cell, and later children draw on top. The partially
        // transparent black dimmer goes first and the dialog panel sits above it.
        root.Children.Add(new Border { Background = C("#aa000000") });
        root.Children.Add(panel);
        return root;
    }

    /// <summary>
    /// A message without a colour is stored with Text. RebuildClaim recognises that value and draws
    /// the message in a lighter colour, while the left border still uses Text.
    /// </summary>
    private void Say(string text, string? color = null) => _claimLog.Add((text, color ?? Text));

    private void OpenClaim(string host)
    {
        // On a locked profile the lock overlay is shown instead, and the existing claim state is
        // left as it was.
        if (!_session.IsUnlocked)
        {
            _lockOverlay.IsVisible = true;
            SetStatus("unlock the profile to claim a site");
            return;
        }
        // Lowercasing gives the log, the shop link and the session calls a single spelling of the
        // host.
        _claimHost = host.ToLowerInvariant();
        // Each opening starts a fresh log, so messages from an earlier host do not carry over.
        _claimLog.Clear();
        Say($"Until it is claimed, anyone can create and edit jttp://{_claimHost}/ for free.");
        Say("Claiming costs Bitcoin. After you pay, the name is yours: only a holder of your ownership certificate can publish to it.");
        Say("Step 1 · press OPEN BTC SHOP. The site name is already filled in.", Accent);
        Say("Step 2 · pay the exact amount shown, then press \"download ownership certificate\" on the shop page.", Accent);
        Say($"Step 3 · come back here and press IMPORT CERTIFICATE, or open jttp://{_claimHost}/edit and choose the file.", Accent);
        Say("Step 4 · press SEND TO CA. The Prisara CA checks the receipt, logs it, and countersigns it. Then every visitor sees a VERIFIED OWNER badge on your site.", Accent);

        var ownership = _session.OwnershipOf(_claimHost);
        // Verified is checked first, so a sealed name gets only the green line even if it also
        // counts as owned.
        if (ownership.Verified)
        {
            Say("This name is claimed and sealed by the Prisara CA.", Green);
        }
        else if (ownership.Owned)
        {
            Say("This name already has an active owner on this device. It is not sealed by the CA yet.", Amber);
        }

        // The body is built before the overlay becomes visible, so it never shows stale content.
        RebuildClaim();
        _claimOverlay!.IsVisible = true;
    }

    private void RebuildClaim()
    {
        // The whole body is recreated from _claimLog and the current session state. Every action
        // ends with this call so that the log and the available buttons match the new state.
        _claimBody.Children.Clear();
        // The host is copied into a local, so the button lambdas keep the host this body was built
        // for.
        string host = _claimHost!;
        _claimBody.Children.Add(T("CLAIM SITE", 12, Accent, false, true));
        _claimBody.Children.Add(T($"jttp://{host}.claim", 14, Text, true, true));
        foreach (var (text, color) in _claimLog)
        {
            _claimBody.Children.Add(new Border
            {
                BorderBrush = C(color),
                BorderThickness = new Thickness(2, 0, 0, 0),
                Padding = new Thickness(9, 2, 4, 2),
                Child = T(text, 10.5, color == Text ? "#c9d6e4" : color),
            });
        }
        _claimBody.Children.Add(new Border { Height = 1, Background = C(Line) });
        _claimBody.Children.Add(T("Owner passphrase: sealed into your claim by the CA, so the certificate file alone cannot edit this name. Enter it before SEND TO CA (first seal only) and to unlock the name later:", 9.5, Muted));
        (_ownerPassBox.Parent as Panel)?.Children.Remove(_ownerPassBox);
        // The line above detaches the owner box from whichever panel currently holds it, because a
        // control can have only one parent at a time.
        _claimBody.Children.Add(_ownerPassBox);
        _claimBody.Children.Add(T("Passphrase for certificate copies (protects a saved copy; needed to import one):", 9.5, Muted));
        // The certificate passphrase box was a child of _claimBody, which was just cleared, so it
        // can be added again directly.
        _claimBody.Children.Add(_certPassBox);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, Margin = new Thickness(0, 4, 0, 0) };
        actions.Children.Add(Btn("OPEN BTC SHOP", OpenShop, primary: true));
        actions.Children.Add(Btn("IMPORT CERTIFICATE…", () => _ = ImportCertificate(host, true), primary: true));
        // The unlock button appears only while the session reports that this host still needs the
        // owner passphrase.
        if (_session.NeedsOwnerPassphrase(host))
        {
            actions.Children.Add(Btn("UNLOCK WITH OWNER PASSPHRASE",
                () => UnlockOwner(host), primary: true));
        }
        // Sending to the CA and exporting both need a certificate that the profile already holds,
        // so they appear only after an import or purchase.
        if (_session.HoldsCert(host))
        {
            actions.Children.Add(Btn("SEND TO CA", () => _ = SendToCa(), primary: true));
            actions.Children.Add(Btn("SAVE A COPY…", () => _ = SaveCertCopy()));
        }
        // CLOSE only hides the overlay. The log and _claimHost stay as they are until the next
        // OpenClaim.
        actions.Children.Add(Btn("CLOSE", () => _claimOverlay!.IsVisible = false));
        _claimBody.Children.Add(actions);
        _claimBody.Children.Add(T("The shop's certificate file can edit this name for whoever holds it, so import it and then keep it offline. Copies saved here are passphrase-locked. This profile keeps its copy encrypted.", 9, Muted, true));
    }

    private void OpenShop()
    {
        try
        {
            // UseShellExecute lets the operating system open the shop link in its default handler.
            // A failure lands in the log in red instead of propagating.
            Process.Start(new ProcessStartInfo(_session.ClaimShopLink(_claimHost!)) { UseShellExecute = true });
            Say($"The BTC shop opened in your system browser, filled in for jttp://{_claimHost}.claim. Pay the exact amount, then download the certificate there.", Green);
        }
        catch (Exception e)
        {
            Say("Could not open the BTC shop: " + e.Message, Red);
        }
        RebuildClaim();
    }

    private async Task<bool> ImportCertificate(string host, bool fromDialog)
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose your ownership certificate",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Prisara ownership certificate") { Patterns = new[] { "*.kcert" } } },
        });
        // A cancelled picker returns false and logs nothing.
        if (picked.Count == 0)
        {
            return false;
        }
        try
        {
            // Reads the whole picked file into memory and passes the bytes to the session together
            // with the copy passphrase, using an empty string when the box is null.
            await using var stream = await picked[0].OpenReadAsync();
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            var result = await _session.ImportCertAsync(host, buffer.ToArray(), null, default, _certPassBox.Text ?? "");
            // Expires is in Unix seconds. It is converted to local time only so the message can
            // print a date.
            var expires = DateTimeOffset.FromUnixTimeSeconds(result.Expires).ToLocalTime();
            if (fromDialog)
            {
                Say($"Certificate accepted. jttp://{host}/ is yours until {expires:yyyy-MM-dd}. This profile can now edit it at jttp://{host}/edit.", Green);
                // An import that is not yet verified is sealed right away. AutoSeal's per-host
                // guard keeps this from submitting a second time while a submission is still
                // marked as attempted.
                if (!_session.OwnershipOf(host).Verified)
                {
                    Say("Sending it to the Prisara CA to be sealed…", Muted);
                    // Rebuilding before AutoSeal awaits makes the sending line visible at once.
                    // AutoSeal rebuilds again when it finishes.
                    RebuildClaim();
                    _ = AutoSeal(host, true);
                }
                var openTab = Active;
                if (openTab != null && string.Equals(openTab.Page?.Site, host, StringComparison.OrdinalIgnoreCase))
                {
                    openTab.Ownership = _session.OwnershipOf(host);
                }
                RenderAll();
                RebuildClaim();
            }
            return true;
        }
        catch (Exception e)
        {
            // Outside the dialog there is no log to write to, so the error is kept in _gateNote
            // for the caller's view.
            if (fromDialog)
            {
                Say("Certificate refused: " + e.Message, Red);
                RebuildClaim();
            }
            else
            {
                _gateNote = e.Message;
            }
            return false;
        }
    }

    private void UnlockOwner(string host)
    {
        try
        {
            // ProveOwner signals rejection by throwing. The exception message becomes a red log
            // entry, and the tab keeps its old ownership.
            _session.ProveOwner(host, _ownerPassBox.Text ?? "");
            Say($"Owner passphrase accepted. jttp://{host}/ is unlocked for this session.", Green);
            var tab = Active;
            if (tab != null && string.Equals(tab.Page?.Site, host, StringComparison.OrdinalIgnoreCase))
            {
                tab.Ownership = _session.OwnershipOf(host);
            }
        }
        catch (Exception e)
        {
            Say(e.Message, Red);
        }
        RebuildClaim();
    }

    private async Task SendToCa()
    {
        // The pending line is drawn before the await, so the dialog shows progress while the CA
        // call runs.
        Say("Sending your receipt to the Prisara CA…", Muted);
        RebuildClaim();
        try
        {
            // Unlike AutoSeal, this path does not touch _sealTried, so the user can send the same
            // host again at any time.
            await _session.SubmitToCaAsync(_claimHost!, null, default, _ownerPassBox.Text);
            Say($"Sealed. The CA countersigned jttp://{_claimHost}/ and wrote it to its transparency log. The seal is published with your site; visitors now see VERIFIED OWNER.", Green);
            var tab = Active;
            if (tab != null && string.Equals(tab.Page?.Site, _claimHost, StringComparison.OrdinalIgnoreCase))
            {
                tab.Ownership = _session.OwnershipOf(_claimHost!);
            }
            RenderAll();
        }
        catch (Exception e)
        {
            Say(e.Message, Red);
        }
        RebuildClaim();
    }

    private async Task SaveCertCopy()
    {
        try
        {
            // Exporting happens before the save picker opens, so a failed export is reported
            // without any dialog appearing.
            var bytes = _session.ExportCert(_claimHost!, _certPassBox.Text ?? "");
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save a copy of your ownership certificate",
                SuggestedFileName = Prisara.Core.Ownership.OwnershipCert.FileName(_claimHost!),
                DefaultExtension = "kcert",
                FileTypeChoices = new[] { new FilePickerFileType("Prisara ownership certificate") { Patterns = new[] { "*.kcert" } } },
            });
            // A cancelled picker returns immediately. The return inside the try also skips the
            // rebuild at the end, which is harmless because the log did not change.
            if (file is null)
            {
                return;
            }
            await using var stream = await file.OpenWriteAsync();
            await stream.WriteAsync(bytes);
            Say("Certificate copy saved, locked with your passphrase. Keep the passphrase safe: without it the copy cannot be opened.", Green);
        }
        catch (Exception e)
        {
            Say("Not saved: " + e.Message, Red);
        }
        RebuildClaim();
    }

    /// <summary>
    /// jttp://site/edit shows an ownership certificate page, even when the page already exists.
    /// A site that has never been claimed goes straight to the story editor: anyone may take it.
    /// </summary>
    private static bool TryEditRoute(string address, out string host)
    {
        // The host is empty whenever false is returned.
        host = "";
        if (!JttpUrl.TryParse(address, out var parsed, out _))
        {
            return false;
        }
        // TrimEnd lets "/edit" and "/edit/" both match, while "/edit/page" or a bare "/" does not.
        if (!parsed.Path.TrimEnd('/').Equals("/edit", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        host = parsed.Host;
        return true;
    }

    private void OpenEditRoute(BrowserTab tab, string host, bool addHistory)
    {
        if (!_session.IsUnlocked)
        {
            _lockOverlay.IsVisible = true;
            SetStatus("unlock the profile to edit");
            return;
        }
        // The editor opens when the site is unclaimed or claimed by this profile. Only a site
        // claimed by someone else falls through to the certificate gate.
        var (claimed, mine) = _session.EditAccess(host);
        if (!claimed || mine)
        {
            OpenStoryEditor(tab, host);
            SetStatus(claimed
                ? $"jttp://{host}/ is yours · editing"
                : $"jttp://{host}/ is unclaimed · anyone can edit it for free");
            return;
        }
        var target = "jttp://" + host + "/edit";
        // Clearing page, draft, error and built-in content leaves EditGate as the only content the
        // tab renders.
        tab.Page = null;
        tab.Draft = null;
        tab.Error = null;
        tab.BuiltIn = null;
        tab.EditGate = host;
        tab.Address = target;
        tab.Title = "ownership certificate · " + host;
        tab.Unlocked.Clear();
        tab.Texts.Clear();
        ClearImages(tab);
        // An empty note clears any error left by an earlier certificate import.
        _gateNote = "";
        if (addHistory)
        {
            // Works like a browser history: entries after the current one are dropped. With
            // HistoryIndex 1 and four entries, keep is 2, two entries are removed, the target is
            // appended, and the index becomes 2.
            int keep = tab.HistoryIndex + 1;
            if (keep < tab.History.Count)
            {
                tab.History.RemoveRange(keep, tab.History.Count - keep);
            }
            // The target is not appended when it is already the last entry, so reopening the same
            // gate adds no duplicate.
            if (tab.History.Count == 0 || tab.History[^1] != target)
            {
                tab.History.Add(target);
            }
            tab.HistoryIndex = tab.History.Count - 1;
        }
        _address.Text = target;
        SetStatus($"jttp://{host}/ is claimed · present the ownership certificate to edit");
        // The address bar is updated before the render, which uses navigated: true.
        RenderAll(navigated: true);
    }
}
