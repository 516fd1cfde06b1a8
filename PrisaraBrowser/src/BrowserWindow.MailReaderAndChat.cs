/*
 * Drives the mail reader and the chat overlay of the browser window. Mail rows come from the mail
 * store, and a message is read only when its row is clicked. Its body is split into text pages,
 * and each page is drawn by MailBodyImage and shown as an image, with the open message held in
 * _mailOpenId, _mailPages and _mailPage. Chat needs an unlocked session, then a signed-in,
 * registered or guest client, then ConnectChatAsync. After that a three-second DispatcherTimer
 * calls ChatTickAsync, which polls the shared _chatClient and adds each returned message to the
 * message list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using HtmlAgilityPack;
using Prisara.Core.FreeChat;
using Prisara.Core.Session;
using Prisara.Core.Mail;
using SkiaSharp;

namespace Prisara.Browser;

public sealed partial class BrowserWindow : Window
{
    private void RefreshMailList()
    {
        // When mail is absent or locked the method returns before clearing, so rows already shown
        // stay on screen.
        if (_mail is null || !_mail.IsUnlocked) return;
        _mailRows.Children.Clear();
        var records = _mail.Store.List();
        if (records.Count == 0)
        { _mailRows.Children.Add(T("No mail yet. Ask the other person for their eight-digit PFS ID. Delivery is direct, so their device must be online with mail unlocked.", 9, Muted)); return; }
        foreach (var item in records)
        {
            var incoming = item.Direction == "in";
            var grid = new Grid { ColumnDefinitions = new("Auto,*,Auto") };
            var marker = T(item.Unread ? "●" : "○", 9, item.Unread ? Amber : Muted);
            marker.VerticalAlignment = VerticalAlignment.Top; marker.Margin = new(0,2,7,0);
            grid.Children.Add(marker);
            var who = new StackPanel { Spacing = 2 };
            who.Children.Add(T((incoming ? "FROM @" : "TO @") + item.PeerHandle, 10, Text, false, item.Unread));
            who.Children.Add(T((incoming ? "incoming" : "sent") + " · " + FormatMailId(item.PeerShortId) + " · " + Stamp(item.CreatedAt), 8.5, Muted));
            who.Children.Add(T("SEALED · click to open", 8, incoming ? Accent : Green));
            Grid.SetColumn(who, 1); grid.Children.Add(who);
            // Integer division rounds down, so 1500 bytes shows "1 KB" and 900 bytes shows "0 KB".
            var size = T((item.ImageBytes / 1024) + " KB", 8, Muted); size.VerticalAlignment = VerticalAlignment.Top; Grid.SetColumn(size, 2); grid.Children.Add(size);
            var row = new Button { Content = grid, Background = C(item.Unread ? "#102030" : "#0c1621"), Foreground = C(Text), BorderBrush = C("#1d2c3c"), BorderThickness = new(1), CornerRadius = new(6), Padding = new(8,6), HorizontalContentAlignment = HorizontalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch, Cursor = new(StandardCursorType.Hand) };
            // The handler captures this record's id, so each row opens its own message.
            var id = item.Id; row.Click += (_, _) => OpenMailMessage(id); _mailRows.Children.Add(row);
        }
    }

    private void OpenMailMessage(string id)
    {
        if (_mail is null) return;
        try
        {
            // Read runs before any reader state is assigned, so a failure leaves the previously
            // open message and page unchanged.
            var content = _mail.Read(id);
            _mailOpenId = id; _mailOpenSubject = content.Subject; _mailPages = SplitMailPages(content.Body); _mailPage = 0;
            // The list is rebuilt from the store after the read, so row markers show the store's
            // state after opening.
            _mailComposePanel.IsVisible = false; ShowMailPage(); RefreshMailList();
        }
        catch (Exception ex) { _mailStatus.Text = "open failed · " + ex.Message; }
    }

    private static List<string> SplitMailPages(string body)
    {
        var pages = new List<string>();
        var sb = new StringBuilder();
        var lines = 0;
        foreach (var raw in body.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            // Flush the current page before a line would push it past 2400 characters, counting
            // the newline AppendLine adds. A page can still run a little over, since on Windows
            // AppendLine writes two newline characters. A page also ends at 50 lines, since the
            // page image has room for about 80 drawn lines and drops the rest.
            if (sb.Length > 0 && (sb.Length + raw.Length + 1 > 2400 || lines == 50)) { pages.Add(sb.ToString()); sb.Clear(); lines = 0; }
            // A line over 2400 characters skips the builder and goes straight into pages as
            // 2400-character chunks, and the line counter is untouched. For example, a
            // 5000-character line gives pages of 2400, 2400 and 200 characters, and the last chunk
            // stays a page of its own. Any text already gathered was flushed above, so page order
            // follows the body.
            if (raw.Length > 2400)
            {
                for (var i = 0; i < raw.Length; i += 2400) pages.Add(raw.Substring(i, Math.Min(2400, raw.Length - i)));
            }
            else { sb.AppendLine(raw); lines++; }
        }
        if (sb.Length > 0) pages.Add(sb.ToString());
        if (pages.Count == 0) pages.Add("");
        return pages;
    }

    private void ShowMailPage()
    {
        _mailReader.Children.Clear();
        if (_mailOpenId is null || _mailPages.Count == 0) return;
        var nav = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        var inbox = Btn("INBOX", ShowMailBlank, false); inbox.Height = 25; nav.Children.Add(inbox);
        // Each step changes _mailPage and redraws the whole reader; the bounds checks repeat the
        // IsEnabled rule below.
        var prev = Btn("PREV", () => { if (_mailPage > 0) { _mailPage--; ShowMailPage(); } }, false);
        var next = Btn("NEXT", () => { if (_mailPage < _mailPages.Count - 1) { _mailPage++; ShowMailPage(); } }, false);
        prev.Height = 25; next.Height = 25; prev.IsEnabled = _mailPage > 0; next.IsEnabled = _mailPage < _mailPages.Count - 1;
        nav.Children.Add(prev); nav.Children.Add(next);
        nav.Children.Add(T($"page {_mailPage + 1} / {_mailPages.Count}", 9, Muted));
        _mailReader.Children.Add(nav);
        // The page index and count are passed along with the text, so the renderer draws that
        // page's position in the message; the subject falls back to an empty string.
        var png = MailBodyImage.RenderPage(_mailOpenSubject ?? "", _mailPages[_mailPage], _mailPage, _mailPages.Count);
        _mailReader.Children.Add(new Image { Source = new Bitmap(new MemoryStream(png)), Width = 620, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left });
    }

    private void ShowMailBlank()
    {
        // Clearing _mailOpenId makes any later ShowMailPage call return after emptying the reader.
        _mailOpenId = null; _mailOpenSubject = null; _mailPages = [];
        _mailComposePanel.IsVisible = false;
        _mailReader.Children.Clear();
        _mailReader.Children.Add(T("No message open.", 11, Text, false, true));
        _mailReader.Children.Add(T("Click a sealed row. Nothing is decrypted or previewed until you click it.", 9.5, Muted));
    }

    private void ShowMailCompose()
    {
        if (_mail is null || !_mail.IsUnlocked) return;
        // Opening compose drops the open message and clears all three fields, so a previous draft
        // is not kept.
        _mailOpenId = null; _mailOpenSubject = null; _mailPages = [];
        _mailReader.Children.Clear();
        _mailComposePanel.IsVisible = true;
        _mailTo.Text = ""; _mailSubject.Text = ""; _mailBody.Text = "";
        _mailStatus.Text = "direct delivery · no server mailbox";
        _mailTo.Focus();
    }

    private void SendMail() => _ = SendMailAsync();
    private async Task SendMailAsync()
    {
        if (_mail is null) return;
        // Only ASCII digits are kept, so "1234 5678" or "1234-5678" both become "12345678" before
        // the eight-digit check.
        var recipient = new string((_mailTo.Text ?? "").Where(char.IsAsciiDigit).ToArray());
        var subject = _mailSubject.Text ?? "";
        var body = _mailBody.Text ?? "";
        if (recipient.Length != 8) { _mailStatus.Text = "recipient PFS id must be eight digits"; return; }
        if (body.Length == 0) { _mailStatus.Text = "write a message first"; return; }
        // The length is counted in UTF-16 chars against MailCrypto.MaxBodyChars.
        if (body.Length > MailCrypto.MaxBodyChars) { _mailStatus.Text = "messages are limited to 90,000 characters"; return; }
        _mailStatus.Text = "sealing · looking up " + FormatMailId(recipient) + " on Pinwheel…";
        try
        {
            await _mail.SendAsync(recipient, subject, body, null);
            _mailStatus.Text = "delivered directly · sealed copy kept in local SQLite";
            // The form is cleared only after a successful send; on failure the fields stay filled
            // so the user can press send again.
            _mailBody.Text = ""; _mailSubject.Text = ""; _mailTo.Text = ""; _mailComposePanel.IsVisible = false;
            ShowMailBlank(); RefreshMailList();
        }
        catch (Exception ex) { _mailStatus.Text = "send failed · " + ex.Message; }
    }

    private void MailSaveEndpoint() => _ = MailSaveEndpointAsync();
    private async Task MailSaveEndpointAsync()
    {
        if (_mail is null) return;
        // The address is trimmed but not otherwise checked, so an empty box is passed on as an
        // empty string.
        var address = (_mailEndpointBox.Text ?? "").Trim();
        try
        {
            _mailStatus.Text = "rebinding direct listener and publishing endpoint…";
            await _mail.UpdateEndpointAsync(address);
            RefreshMailIdentity();
            // The port is read after the update, so it shows the listener the update left in
            // place.
            _mailStatus.Text = "endpoint published · listening on port " + _mail.ListeningPort;
        }
        catch (Exception ex) { _mailStatus.Text = "endpoint failed · " + ex.Message; }
    }

    private void MailCopyId()
    {
        // A non-null id implies _mail was non-null, which the null-forgiving operator on the next
        // line relies on.
        var id = _mail?.ShortId; if (id is null) return;
        CopyText(FormatMailId(id) + " · @" + _mail!.Handle, "mail id");
    }

    private string ChatPrefsPath => Path.Combine(_session.Paths.ProfileRoot, "private", "freechat-prefs.kpf");

    private void OpenChat()
    {
        if (!_session.IsUnlocked)
        {
            // Chat is refused while the profile is locked; the PIN box is focused on a posted
            // callback, after the overlay is shown.
            _lockOverlay.IsVisible = true;
            Dispatcher.UIThread.Post(() => _pinBox.Focus());
            SetStatus("unlock the profile before opening chat");
            return;
        }
        LoadChatPrefs();
        _chatOverlay.IsVisible = true;
        // The checks run from most to least connected: a live client only needs polling restarted,
        // because CloseChatOverlay stopped the timer.
        if (_chatClient?.IsConnected == true)
        {
            ShowChatRoom();
            StartChatPolling();
            return;
        }
        // A client that exists but is not connected is shown at once and reconnected in the
        // background.
        if (_chatClient is not null)
        {
            ShowChatRoom();
            _ = ConnectChatAsync();
            return;
        }
        // A remembered username and PIN only prefill the form; nothing is sent until the user
        // presses SIGN IN.
        if (_chatSavedUser is not null)
        {
            ShowChatAuth();
            _chatUsername.Text = _chatSavedUser;
            _chatPin.Text = _chatSavedPin;
            _chatError.Text = "Saved session · press SIGN IN to reconnect.";
            return;
        }
        ShowChatAuth();
    }

    private void CloseChatOverlay()
    {
        // Hiding the overlay stops polling but keeps the client and saved credentials, so
        // reopening can resume quickly.
        _chatOverlay.IsVisible = false;
        _chatTimer?.Stop();
        _chatTimer = null;
    }

    private void CloseChat()
    {
        CloseChatOverlay();
        // Unlike CloseChatOverlay, this also disposes the client and forgets the credentials,
        // block list and shown messages. The prefs file is not written here.
        _chatClient?.Dispose();
        _chatClient = null;
        _chatSavedUser = null;
        _chatSavedPin = null;
        _chatBlocked.Clear();
        _chatMessages.Children.Clear();
        _chatMembers.Children.Clear();
        _chatBlockedList.Children.Clear();
        _chatInput.Text = "";
        _chatPin.Text = "";
    }

    private void ShowChatAuth()
    {
        _chatAuthPanel.IsVisible = true;
        _chatRoomPanel.IsVisible = false;
        _chatError.Text = "";
    }

    private void ShowChatRoom()
    {
        _chatAuthPanel.IsVisible = false;
        _chatRoomPanel.IsVisible = true;
        _chatError.Text = "";
        var user = _chatClient?.User;
        if (user is not null)
        {
            _chatIdentity.Text = $"@{user.Username} · FREECHAT ID #{user.Id} · ML-KEM-1024";
            _chatRoomStatus.Text = _chatClient!.IsConnected
                ? $"room {_chatClient.SessionId} · encrypted · {_chatClient.Members.Count} member(s)"
                : "signed in · not connected";
        }
        RefreshChatPeople();
    }

    private void ChatSignIn() => _ = ChatAuthenticateAsync(false);
    private void ChatRegister() => _ = ChatAuthenticateAsync(true);
    private void ChatGuest() => _ = ChatGuestAsync();

    private async Task ChatAuthenticateAsync(bool register)
    {
        if (!_session.IsUnlocked) return;
        var username = (_chatUsername.Text ?? "").Trim();
        var pin = _chatPin.Text ?? "";
        // The username is trimmed before its length check, but the PIN is measured as typed.
        if (username.Length < 3 || pin.Length < 4)
        {
            _chatError.Text = "Username must be at least 3 characters and PIN at least 4.";
            return;
        }
        _chatError.Text = register ? "Creating account…" : "Signing in…";
        try
        {
            var previous = _chatClient;
            var client = NewChatClient();
            try
            {
                // The new client is fully authenticated before it replaces anything; on failure it
                // is disposed and the old client is left in place.
                if (register)
                    await client.RegisterAsync(username, pin);
                else
                    await client.SignInAsync(username, pin);
            }
            catch
            {
                client.Dispose();
                throw;
            }
            // The previous client is disposed only after the new one has signed in.
            previous?.Dispose();
            _chatClient = client;
            _chatSavedUser = username;
            _chatSavedPin = pin;
            SaveChatPrefs();
            ShowChatRoom();
            // ConnectChatAsync catches its own errors, so a failed connection shows in the room
            // status, not in this method's catch.
            await ConnectChatAsync();
        }
        catch (Exception ex)
        {
            _chatError.Text = ex.Message;
            ShowChatAuth();
            // ShowChatAuth clears the error text, so the message is set again after the panel
            // switch.
            _chatError.Text = ex.Message;
        }
    }

    private async Task ChatGuestAsync()
    {
        if (!_session.IsUnlocked) return;
        _chatError.Text = "Opening a guest session…";
        try
        {
            var client = NewChatClient();
            // A guest attempt disposes the old client before contacting the server. On failure the
            // catch below also sets _chatClient to null, so a failed guest session leaves no
            // client at all.
            _chatClient?.Dispose();
            _chatClient = client;
            await client.GuestAsync();
            // A guest session clears the saved credentials before the prefs are saved.
            _chatSavedUser = null;
            _chatSavedPin = null;
            SaveChatPrefs();
            ShowChatRoom();
            await ConnectChatAsync();
        }
        catch (Exception ex)
        {
            _chatClient?.Dispose();
            _chatClient = null;
            _chatError.Text = ex.Message;
            ShowChatAuth();
            _chatError.Text = ex.Message;
        }
    }

    private async Task ConnectChatAsync()
    {
        if (_chatClient is null) return;
        // The timer is stopped during the connect so that no tick polls the client mid-handshake;
        // StartChatPolling creates a fresh one afterwards.
        _chatTimer?.Stop();
        _chatTimer = null;
        _chatRoomStatus.Text = "connecting · ML-KEM-1024 key exchange…";
        try
        {
            await _chatClient.ConnectAsync();
            ShowChatRoom();
            StartChatPolling();
            // One tick runs at once, so messages appear without waiting the first three seconds.
            await ChatTickAsync();
        }
        catch (Exception ex)
        {
            _chatRoomStatus.Text = "offline · " + ex.Message + " · press RECONNECT";
        }
    }

    private void StartChatPolling()
    {
        // The null check makes repeated calls harmless; only one timer exists at a time.
        if (_chatTimer is not null) return;
        _chatTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // Ticks discard their task, so overlapping runs are kept apart by the _chatBusy flag in
        // ChatTickAsync.
        _chatTimer.Tick += (_, _) => _ = ChatTickAsync();
        _chatTimer.Start();
    }

    private async Task ChatTickAsync()
    {
        // A tick is skipped while another is in progress, when there is no client, or when the
        // overlay is hidden.
        if (_chatBusy || _chatClient is null || !_chatOverlay.IsVisible) return;
        _chatBusy = true;
        try
        {
            // Pending outgoing work is handled first, then new messages are polled and each one is
            // rendered in the order returned.
            await _chatClient.DistributePendingAsync();
            foreach (var message in await _chatClient.PollAsync())
                RenderChatMessage(message);
            RefreshChatPeople();
            if (_chatClient.IsConnected)
                _chatRoomStatus.Text = $"encrypted · {_chatClient.Members.Count} member(s) · auto-refresh 3 s";
        }
        catch (Exception ex) when (ex is FreeChatException or HttpRequestException or TaskCanceledException)
        {
            // Network and chat errors leave the timer running, so the next tick three seconds
            // later retries.
            _chatRoomStatus.Text = "offline · " + ex.Message + " · retrying";
        }
        catch (ObjectDisposedException)
        {
            // A disposed client, as after CloseChat during an in-flight tick, stops polling
            // instead of retrying.
            _chatTimer?.Stop();
            _chatTimer = null;
        }
        finally { _chatBusy = false; }
    }

    private void RenderChatMessage(FreeChatMessage message)
    {
        // Blocking filters only at render time; rows already on screen for that user stay.
        if (_chatBlocked.Contains(message.Username)) return;
        var row = new Grid { ColumnDefinitions = new("*,Auto,Auto"), ColumnSpacing = 6 };
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        left.Children.Add(T("@" + message.Username, 9.5, Accent, false, true));
        left.Children.Add(T("#" + message.UserId, 8.5, Muted));
        // ServerAuthentic is nullable, so a null value adds no roll tag at all.
        if (message.ServerAuthentic == false) left.Children.Add(T("ROLL TAG MISMATCH", 8.5, Amber, false, true));
        else if (message.ServerAuthentic == true) left.Children.Add(T("SERVER ROLL OK", 8.5, Muted));
        switch (message.Trust)
        {
            case SenderTrust.Known: left.Children.Add(T("✓ SIGNED", 8.5, Green, false, true)); break;
            case SenderTrust.TrustedNewKey: left.Children.Add(T("✓ SIGNED · NEW KEY", 8.5, Green, false, true)); break;
            case SenderTrust.KeyChanged: left.Children.Add(T("⚠ SIGNING KEY CHANGED", 8.5, Red, false, true)); break;
            case SenderTrust.Rejected: left.Children.Add(T("✖ FORGED OR WRONG SENDER", 8.5, Red, false, true)); break;
            // Any trust value not listed above is shown as unsigned.
            default: left.Children.Add(T("unsigned", 8.5, Muted)); break;
        }
        row.Children.Add(left);
        var time = T(message.CreatedAt, 8.5, Muted); Grid.SetColumn(time, 1); row.Children.Add(time);
        var block = Btn("BLOCK", () => ToggleChatBlock(message.Username));
        block.FontSize = 7.5; block.Padding = new(6,1); block.Height = 20; Grid.SetColumn(block, 2); row.Children.Add(block);

        var body = new StackPanel { Spacing = 5 };
        body.Children.Add(row);
        if (message.Png.Length > 0)
        {
            try
            {
                // An attached PNG that fails to decode is replaced by a warning line, so one bad
                // image does not stop the rest of the message.
                var bitmap = new Bitmap(new MemoryStream(message.Png));
                body.Children.Add(new Image { Source = bitmap, Width = 240, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left });
            }
            catch (Exception) { body.Children.Add(T("[image could not be decoded]", 9, Amber)); }
        }
        _chatMessages.Children.Add(new Border { Background = C("#0c1621"), BorderBrush = C("#1d2c3c"), BorderThickness = new(1), CornerRadius = new(7), Padding = new(9,7), Child = body });
        // The scroll is posted, not run directly, so it happens after the new border has joined
        // the list.
        Dispatcher.UIThread.Post(() => _chatMessagesScroll.ScrollToEnd());
    }
    
}
