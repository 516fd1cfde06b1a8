/*
 * Builds and drives the mail overlay: a dimmed full-window layer that shows either a password
 * panel (create or unlock) or a main panel with an identity sidebar, a message list, a reader and
 * a compose form. OpenMail requires an unlocked profile session, creates the mail service on first
 * use, and then chooses the auth or main view from the service's state. ShowMailAuth sets
 * _mailCreating, and MailSubmitAsync reads it to run either setup or unlock, with _mailBusy
 * blocking overlapping submits. ShowMailMain starts the listener when no port is open and starts a
 * 2-second timer that refreshes the list. CloseMailOverlay and MailLock stop that timer and drop
 * it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Prisara.Core.Mail;
using Prisara.Core.Session;

namespace Prisara.Browser;

public sealed partial class BrowserWindow
{
    /// <summary>
    /// Configures the field controls, places them in a control tree and returns the overlay root in
    /// a hidden state. The panels that get children (_mailAuthPanel, _mailReader,
    /// _mailComposePanel, _mailMainPanel) are cleared before any adds.
    /// </summary>
    private Grid BuildMailOverlay()
    {
        StyleInput(_mailPassword, "mail password (8+ chars)");
        _mailPassword.PasswordChar = '●';
        _mailPassword.Height = 36;
        // Pressing Enter in either password box does the same as the button, and MailSubmit
        // decides between create and unlock.
        _mailPassword.KeyDown += (_, e) => { if (e.Key == Key.Enter) MailSubmit(); };

        StyleInput(_mailPasswordConfirm, "confirm mail password");
        _mailPasswordConfirm.PasswordChar = '●';
        _mailPasswordConfirm.Height = 36;
        _mailPasswordConfirm.KeyDown += (_, e) => { if (e.Key == Key.Enter) MailSubmit(); };

        StyleInput(_mailHandle, "display handle");
        _mailHandle.Height = 36;
        // Prefills the handle from the profile's display name. ShowMailAuth refills it later only
        // when the box is blank.
        _mailHandle.Text = DefaultMailHandle();
        _mailError.FontSize = 10.5;
        _mailError.Foreground = C(Red);
        _mailError.TextWrapping = TextWrapping.Wrap;
        _mailAuthTitle.FontSize = 16;
        _mailAuthTitle.FontWeight = FontWeight.Bold;
        _mailAuthTitle.Foreground = C(Amber);
        _mailAuthHint.FontSize = 10.5;
        _mailAuthHint.Foreground = C(Muted);
        _mailAuthHint.TextWrapping = TextWrapping.Wrap;
        _mailAuthButton = Btn("CREATE MAIL", MailSubmit, accent: true);
        _mailAuthButton.Height = 34;
        _mailAuthPanel.Width = 430;
        _mailAuthPanel.HorizontalAlignment = HorizontalAlignment.Center;
        _mailAuthPanel.VerticalAlignment = VerticalAlignment.Center;
        // Clearing first fixes the order: title, hint, handle, passwords, button, error and
        // footnote.
        _mailAuthPanel.Children.Clear();
        _mailAuthPanel.Children.Add(_mailAuthTitle);
        _mailAuthPanel.Children.Add(_mailAuthHint);
        _mailAuthPanel.Children.Add(T("HANDLE", 8.5, Accent, false, true));
        _mailAuthPanel.Children.Add(_mailHandle);
        _mailAuthPanel.Children.Add(T("MAIL PASSWORD · THIS IS NOT YOUR PROFILE KEY", 8.5, Accent, false, true));
        _mailAuthPanel.Children.Add(_mailPassword);
        _mailAuthPanel.Children.Add(_mailPasswordConfirm);
        _mailAuthPanel.Children.Add(_mailAuthButton);
        _mailAuthPanel.Children.Add(_mailError);
        _mailAuthPanel.Children.Add(T("The password never leaves this computer. It unwraps the local SQLite key; the Pinwheel server only stores your public bundle.",
            9, Muted, false, false));

        _mailIdentity.FontSize = 10;
        _mailIdentity.FontFamily = Mono;
        _mailIdentity.Foreground = C(Text);
        _mailIdentity.TextWrapping = TextWrapping.Wrap;
        _mailStatus.FontSize = 9;
        _mailStatus.Foreground = C(Muted);
        _mailStatus.TextWrapping = TextWrapping.Wrap;

        StyleInput(_mailEndpointBox, "host:port (TLS key pin is added for you)");
        _mailEndpointBox.Height = 28;
        var publishEndpoint = Btn("PUBLISH", MailSaveEndpoint);
        publishEndpoint.Height = 28;
        // The endpoint box takes the remaining width, and the publish button in column 1 is sized
        // to its content.
        var endpointRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 6 };
        endpointRow.Children.Add(_mailEndpointBox);
        Grid.SetColumn(publishEndpoint, 1);
        endpointRow.Children.Add(publishEndpoint);

        var copyId = Btn("COPY ID", MailCopyId);
        var compose = Btn("COMPOSE", ShowMailCompose, accent: true);
        var refresh = Btn("REFRESH", () => RefreshMailList());
        var lockMail = Btn("LOCK", MailLock);
        copyId.Height = 26; compose.Height = 26; refresh.Height = 26; lockMail.Height = 26;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        actions.Children.Add(compose); actions.Children.Add(copyId);
        actions.Children.Add(refresh); actions.Children.Add(lockMail);

        _mailRowsScroll.Content = _mailRows;
        _mailRowsScroll.VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
        _mailRowsScroll.HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
        var sidebar = new StackPanel { Margin = new Thickness(14, 12, 10, 12), Spacing = 8 };
        sidebar.Children.Add(T("YOUR PFS ID · SHARE THIS NUMBER", 8.5, Accent, false, true));
        sidebar.Children.Add(_mailIdentity);
        sidebar.Children.Add(T("DIRECT ENDPOINT · LOOKED UP ON PINWHEEL", 8.5, Muted, false, true));
        sidebar.Children.Add(endpointRow);
        sidebar.Children.Add(actions);
        sidebar.Children.Add(_mailStatus);
        sidebar.Children.Add(new Border { Background = C(Line), Height = 1, Margin = new Thickness(0, 4) });
        sidebar.Children.Add(_mailRowsScroll);

        _mailReader.Children.Clear();
        var readerScroll = new ScrollViewer { Content = _mailReader,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Padding = new Thickness(18, 14), };

        StyleInput(_mailTo, "eight-digit PFS id"); _mailTo.Height = 32; _mailTo.MaxLength = 12;
        StyleInput(_mailSubject, "subject"); _mailSubject.Height = 32; _mailSubject.MaxLength = 200;
        StyleInput(_mailBody, "write the message…");
        _mailBody.AcceptsReturn = true;
        _mailBody.TextWrapping = TextWrapping.Wrap;
        _mailBody.Height = 220;
        // The 90000 limit matches the maximum given in the compose header.
        _mailBody.MaxLength = 90000;
        var send = Btn("SEND DIRECT", SendMail, accent: true);
        var cancel = Btn("CANCEL", ShowMailBlank);
        var composeActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        composeActions.Children.Add(send); composeActions.Children.Add(cancel);
        _mailComposePanel.Children.Clear();
        // The rows are header, recipient, subject, then the body in the star row that fills the
        // leftover height, then the actions.
        _mailComposePanel.RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto");
        _mailComposePanel.RowSpacing = 8;
        _mailComposePanel.Margin = new Thickness(18, 14);
        _mailComposePanel.Children.Add(T("NEW SEALED MAIL · 90,000 CHARACTERS MAX", 9, Accent, false, true));
        Grid.SetRow(_mailTo, 1); _mailComposePanel.Children.Add(_mailTo);
        Grid.SetRow(_mailSubject, 2); _mailComposePanel.Children.Add(_mailSubject);
        Grid.SetRow(_mailBody, 3); _mailComposePanel.Children.Add(_mailBody);
        Grid.SetRow(composeActions, 4); _mailComposePanel.Children.Add(composeActions);
        // The compose panel shares readerPane's single cell with the reader scroll, so its
        // visibility decides which of the two covers the pane.
        _mailComposePanel.IsVisible = false;

        var readerPane = new Grid();
        readerPane.Children.Add(readerScroll);
        readerPane.Children.Add(_mailComposePanel);
        var readerBorder = new Border
        {
            Background = C("#0b131c"), BorderBrush = C(Line), BorderThickness = new Thickness(1, 0, 0, 0),
            Child = readerPane,
        };
        _mailMainPanel.Children.Clear();
        _mailMainPanel.ColumnDefinitions = new ColumnDefinitions("320,*");
        _mailMainPanel.Children.Add(sidebar);
        Grid.SetColumn(readerBorder, 1);
        _mailMainPanel.Children.Add(readerBorder);
        // The auth and main panels share the center cell. ShowMailAuth and ShowMailMain flip their
        // visibility so that only one shows.
        _mailMainPanel.IsVisible = false;

        var center = new Grid();
        center.Children.Add(_mailAuthPanel);
        center.Children.Add(_mailMainPanel);

        var close = Btn("CLOSE", CloseMailOverlay);
        close.Height = 26;
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(16, 12, 16, 8) };
        var titles = new StackPanel { Spacing = 2 };
        titles.Children.Add(T("KICKLMAIL · DIRECT PFS", 12, Accent, false, true));
        titles.Children.Add(T("Dilithium-authenticated · RSA-3072 key wrap · AES-256-GCM · SQLite on this device",
            8.5, Muted, false, false));
        header.Children.Add(titles);
        Grid.SetColumn(close, 1);
        header.Children.Add(close);

        var body = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        body.Children.Add(header);
        Grid.SetRow(center, 1);
        body.Children.Add(center);
        var panel = new Border
        {
            Background = C(Panel2), BorderBrush = C("#3a5570"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Width = 1000, Height = 620,
            MaxHeight = 660, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = body,
        };
        // The root starts hidden. Its first child is a near-opaque dark backdrop that covers the
        // window behind the centered 1000-wide panel.
        var overlay = new Grid { IsVisible = false };
        overlay.Children.Add(new Border { Background = C("#dd05070a") });
        overlay.Children.Add(panel);
        return overlay;
    }

    /// <summary>
    /// Strips control characters, trims, falls back to "member" when the result is empty, and cuts
    /// the result to 32 characters. Example: " Ana\n " becomes "Ana", and a 40-character name keeps
    /// its first 32.
    /// </summary>
    private string DefaultMailHandle()
    {
        var display = ProfileCatalog.DisplayName(_selectedProfileId);
        display = new string(display.Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (display.Length == 0) display = "member";
        return display.Length <= 32 ? display : display[..32];
    }

    /// <summary>
    /// Entry point for the mail view. If the profile is locked, it shows the lock overlay instead
    /// and returns. The mail service is created once and then reused. When the overlay is already
    /// open, it only refreshes the list.
    /// </summary>
    private void OpenMail()
    {
        if (!_session.IsUnlocked)
        {
            _lockOverlay.IsVisible = true;
            // Focus is posted to the dispatcher so it runs in a later pass, after the lock
            // overlay's visibility change has been processed.
            Dispatcher.UIThread.Post(() => _pinBox.Focus());
            SetStatus("unlock the profile before opening mail");
            return;
        }
        _mail ??= new MailService(_session.Paths);
        if (_mailOverlay.IsVisible)
        {
            if (_mail.IsUnlocked) RefreshMailList();
            return;
        }
        _mailOverlay.IsVisible = true;
        // When no mail password exists yet, the create form opens. Otherwise the unlock form
        // opens. Both start with empty password boxes.
        if (_mail.IsUnlocked) ShowMailMain();
        else ShowMailAuth(create: !_mail.HasPassword, preserveInput: false);
    }

    /// <summary>
    /// The create flag set here picks the path that MailSubmitAsync takes. preserveInput defaults
    /// to true, so typed passwords survive unless the caller passes false, as OpenMail does.
    /// </summary>
    private void ShowMailAuth(bool create, bool preserveInput = true)
    {
        _mailCreating = create;
        _mailAuthPanel.IsVisible = true;
        _mailMainPanel.IsVisible = false;
        _mailAuthTitle.Text = create ? "CREATE YOUR MAIL PASSWORD" : "UNLOCK KICKLMAIL";
        _mailAuthHint.Text = create
            ? "Bridge your profile with a separate mail password. It seals the local SQLite vault; losing it means losing the mail in that vault."
            : "Enter the mail password to unwrap the local SQLite key and open the direct listener.";
        _mailHandle.IsVisible = create;
        _mailPasswordConfirm.IsVisible = create;
        _mailAuthButton.Content = create ? "CREATE MAIL" : "UNLOCK MAIL";
        _mailError.Text = "";
        if (!preserveInput) { _mailPassword.Text = ""; _mailPasswordConfirm.Text = ""; }
        // Only an empty handle is refilled, so a handle the user typed is kept.
        if (create && string.IsNullOrWhiteSpace(_mailHandle.Text)) _mailHandle.Text = DefaultMailHandle();
    }

    /// <summary>
    /// Clears both password boxes first so no password text stays in the controls after a
    /// successful setup or unlock.
    /// </summary>
    private void ShowMailMain()
    {
        _mailPassword.Text = "";
        _mailPasswordConfirm.Text = "";
        _mailAuthPanel.IsVisible = false;
        _mailMainPanel.IsVisible = true;
        RefreshMailIdentity();
        RefreshMailList();
        ShowMailBlank();
        try
        {
            // A listener is started only when no port is open, so repeated calls do not start a
            // second one. A failure shows in the status line and the main view still opens.
            if (_mail?.ListeningPort is null) _mail?.StartListener();
        }
        catch (Exception ex) { _mailStatus.Text = "listener unavailable · " + ex.Message; }
        StartMailTimer();
    }

    /// <summary>
    /// Only hides the overlay and stops the timer. The mail service stays unlocked, so the next
    /// OpenMail goes straight to the main view; MailLock is what also locks the service.
    /// </summary>
    private void CloseMailOverlay()
    {
        _mailOverlay.IsVisible = false;
        _mailTimer?.Stop();
        _mailTimer = null;
    }

    private void MailLock()
    {
        _mail?.Lock();
        CloseMailOverlay();
        SetStatus("mail locked · SQLite key and listener keys erased");
    }

    /// <summary>
    /// Starts the async submit and discards the task. Errors inside the try are turned into UI
    /// messages by MailSubmitAsync's own catch.
    /// </summary>
    private void MailSubmit() => _ = MailSubmitAsync();

    private async Task MailSubmitAsync()
    {
        // The busy flag ignores Enter presses and clicks while an earlier submit is still
        // awaiting.
        if (_mail is null || _mailBusy) return;
        var password = _mailPassword.Text ?? "";
        _mailBusy = true;
        _mailError.Text = "";
        try
        {
            if (_mailCreating)
            {
                // An exact, case-sensitive comparison. A mismatch throws into the catch below,
                // which shows the message and leaves the inputs as typed.
                if (!string.Equals(password, _mailPasswordConfirm.Text ?? "", StringComparison.Ordinal))
                    throw new ArgumentException("The mail password confirmation does not match.");
                var handle = (_mailHandle.Text ?? "").Trim();
                if (handle.Length == 0) handle = DefaultMailHandle();
                // The button is disabled across the await, and the finally block re-enables it on
                // every outcome.
                _mailAuthButton.IsEnabled = false;
                _mailAuthHint.Text = "Generating RSA-3072 + ML-DSA-65 keys and publishing the public bundle…";
                await _mail.SetupAsync(password, handle);
                ShowMailMain();
                // ShowMailMain has already said why when the listener did not start.
                if (_mail.ListeningPort is not null)
                    _mailStatus.Text = "identity published · direct listener ready on " + _mail.Endpoint;
            }
            else
            {
                _mailAuthButton.IsEnabled = false;
                _mailAuthHint.Text = "Unwrapping the SQLite vault…";
                // The default handle is passed on unlock too, taken from the current profile's
                // display name.
                await _mail.UnlockAsync(password, DefaultMailHandle());
                ShowMailMain();
            }
        }
        catch (Exception ex)
        {
            // If the vault is already unlocked with an identity, the exception is treated as a
            // failed publish: the main view opens and the error appears in the status line instead
            // of the auth panel.
            if (_mail.IsUnlocked && _mail.Store.Identity is not null)
            {
                ShowMailMain();
                _mailStatus.Text = "local vault ready · Pinwheel publish failed · " + ex.Message;
            }
            else
            {
                // Otherwise the view stays on the auth panel. ShowMailAuth is not called here, so
                // the password, confirmation and handle keep their text for a retry.
                _mailError.Text = ex.Message;
                _mailAuthHint.Text = _mailCreating
                    ? "Your input is still here. Fix the error and try again; the password was not changed."
                    : "Your input is still here. Check the password and try again.";
            }
        }
        finally
        {
            _mailBusy = false;
            _mailAuthButton.IsEnabled = true;
        }
    }

    private void RefreshMailIdentity()
    {
        // Returns without touching the labels when ShortId is null, and binds it to id otherwise.
        if (_mail?.ShortId is not { } id) return;
        _mailIdentity.Text = "PFS ID " + FormatMailId(id) + " · @" + _mail.Handle;
        _mailEndpointBox.Text = _mail.Endpoint ?? "";
    }

    /// <summary>
    /// "12345678" becomes "1234 5678". A value of any other length is returned unchanged.
    /// </summary>
    private static string FormatMailId(string shortId) =>
        shortId.Length == 8 ? shortId[..4] + " " + shortId[4..] : shortId;

    private void StartMailTimer()
    {
        // Keeps a single timer alive. CloseMailOverlay nulls the field, so the next ShowMailMain
        // creates a fresh timer.
        if (_mailTimer is not null) return;
        _mailTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _mailTimer.Tick += (_, _) =>
        {
            // DispatcherTimer ticks on the UI thread, so the refresh can touch controls. It skips
            // refreshing while the auth panel is showing.
            if (_mailMainPanel.IsVisible) RefreshMailList();
        };
        _mailTimer.Start();
    }
}
