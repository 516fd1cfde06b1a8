/*
 * Renders and maintains the FreeChat side panel, persists its per-profile preferences in encrypted
 * form, drives the profile sign-in/creation gate, and manages the tab strip and omnibox
 * suggestions. The block set, saved login, key pins and signing key live in window fields:
 * ToggleChatBlock and SignOutChat change them, SaveChatPrefs writes them through the unlocked
 * session, and LoadChatPrefs reads them back. Switching profile tears down everything tied to the
 * old session (tab plaintext, chat, mail, news state) before a new BrowserSession is built and a
 * single home tab replaces the old tabs. Tabs are a list indexed by _active, and ActivateTab
 * reopens a page through the current session to rebuild its unlocked text.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Prisara.Core.FreeChat;
using Prisara.Core;
using Prisara.Core.Crypto;
using Prisara.Core.Games;
using Prisara.Core.Mail;
using Prisara.Core.News;
using Prisara.Core.Names;
using Prisara.Core.Registry;
using Prisara.Core.Session;
using Prisara.Core.Storage;
using Prisara.Core.Util;
using SkiaSharp;

namespace Prisara.Browser;

/// <summary>Minimal native shell with no page scripts: tabs and first-party packages only.</summary>
public sealed partial class BrowserWindow : Window
{
    /// <summary>
    /// Rebuilds both the member list and the blocked list from scratch. With no signed-in user it
    /// returns before clearing anything, so the previous rows stay on screen.
    /// </summary>
    private void RefreshChatPeople()
    {
        var me = _chatClient?.User;
        if (me is null) return;
        _chatMembers.Children.Clear();
        // Members are sorted by numeric id so rows keep a stable order between refreshes.
        foreach (var member in _chatClient!.Members.OrderBy(m => m.UserId))
        {
            var g = new Grid
            {
                ColumnDefinitions = new("*,Auto")
            };
            var info = new StackPanel { Spacing = 1 };
            info.Children.Add(T(member.Username + (member.UserId == me.Id ? " (you)" : ""),
                9.5, Text, false, member.UserId == me.Id));
            // A username in KeyAlerts gets a red warning and an ACCEPT KEY button in place of
            // BLOCK, so a changed-key member cannot be blocked from this row until the key is
            // accepted.
            var alert = _chatClient.KeyAlerts.Contains(member.Username);
            var keyText = alert ? "KEY CHANGED · not given the room key"
                    : (member.HasSecret ? "key ✓" : "key pending") + " · #" + member.UserId;
            info.Children.Add(T(keyText, 8, alert ? Red
                    : member.HasSecret ? Green : Amber));
            // The fingerprint line is added only for other members, never for your own row.
            if (member.UserId != me.Id)
            {
                info.Children.Add(T(FreeChatClient.KeyFingerprint(member), 7, Muted, true));
            }
            g.Children.Add(info);
            if (alert)
            {
                // After accepting, the panel is rebuilt so the row reflects whatever alert state
                // the client now reports.
                var accept = Btn("ACCEPT KEY", () =>
                {
                    _chatClient.AcceptKey(member.Username);
                    RefreshChatPeople();
                });
                accept.FontSize = 7.5;
                accept.Padding = new(6, 1);
                accept.Height = 20;
                Grid.SetColumn(accept, 1);
                g.Children.Add(accept);
            }
            else if (member.UserId != me.Id
                     && !string.IsNullOrWhiteSpace(member.Username))
            {
                var blocked = _chatBlocked.Contains(member.Username);
                var action = Btn(blocked ? "UNBLOCK" : "BLOCK",
                    () => ToggleChatBlock(member.Username));
                action.FontSize = 7.5;
                action.Padding = new(6, 1);
                action.Height = 20;
                Grid.SetColumn(action, 1);
                g.Children.Add(action);
            }
            _chatMembers.Children.Add(g);
        }
        if (_chatMembers.Children.Count == 0)
        {
            _chatMembers.Children.Add(T(
                "No members yet. Share your ID and keep this room open.", 8.5,
                Muted));
        }

        _chatBlockedList.Children.Clear();
        // Sorted case-insensitively, the same order SaveChatPrefs uses when it writes the list.
        foreach (var username in _chatBlocked.OrderBy(n => n,
                     StringComparer.OrdinalIgnoreCase))
        {
            var row = new Grid
            {
                ColumnDefinitions = new("*,Auto")
            };
            row.Children.Add(T("@" + username, 9, Amber));
            var remove = Btn("UNBLOCK", () => ToggleChatBlock(username));
            remove.FontSize = 7.5;
            remove.Padding = new(6, 1);
            remove.Height = 20;
            Grid.SetColumn(remove, 1);
            row.Children.Add(remove);
            _chatBlockedList.Children.Add(row);
        }
        if (_chatBlockedList.Children.Count == 0)
        {
            _chatBlockedList.Children.Add(T("Nobody blocked.", 8.5, Muted));
        }
        // The explanatory note is appended after the rows or the placeholder, so it is shown in
        // both cases.
        _chatBlockedList.Children.Add(T(
            "Blocking hides incoming messages from that ID on this profile. It is a local filter; the room is a group broadcast, so their ciphertext still reaches other members.",
            8, Muted));
    }

    private void ToggleChatBlock(string username)
    {
        if (string.IsNullOrWhiteSpace(username)) return;
        // Add returns false when the name is already present, and only then is it removed, so one
        // call flips membership either way.
        if (!_chatBlocked.Add(username)) _chatBlocked.Remove(username);
        // Saving comes before the refresh and the status message, which reads membership after the
        // flip to choose "blocked" or "unblocked".
        SaveChatPrefs();
        RefreshChatPeople();
        SetStatus(_chatBlocked.Contains(username)
            ? "blocked @" + username + " · incoming chat hidden"
            : "unblocked @" + username);
    }

    private void CopyChatId()
    {
        var me = _chatClient?.User;
        if (me is null)
        {
            SetStatus("sign in before sharing a chat id");
            return;
        }
        // For a user named "user" with id 42 this copies "@user · FreeChat ID #42".
        CopyText($"@{me.Username} · FreeChat ID #{me.Id}", "chat id");
    }

    /// <summary>
    /// Forgets the saved login and the block list, then writes that cleared state so a later
    /// LoadChatPrefs cannot restore them. Key pins and the signing key are not cleared here, so
    /// they are written again with the cleared preferences.
    /// </summary>
    private void SignOutChat()
    {
        _chatSavedUser = null;
        _chatSavedPin = null;
        _chatBlocked.Clear();
        SaveChatPrefs();
        _chatClient?.Dispose();
        _chatClient = null;
        _chatMessages.Children.Clear();
        _chatMembers.Children.Clear();
        _chatBlockedList.Children.Clear();
        _chatPin.Text = "";
        _chatTimer?.Stop();
        _chatTimer = null;
        ShowChatAuth();
        SetStatus("freechat signed out · local credentials erased");
    }

    private void SendChatMessage()
    {
        var text = (_chatInput.Text ?? "").Trim();
        if (text.Length == 0) return;
        var client = _chatClient;
        if (client is null || !client.IsConnected)
        {
            _chatRoomStatus.Text = "not connected · press RECONNECT";
            return;
        }
        // The input is emptied before the asynchronous send and is put back by
        // SendChatMessageAsync if sending fails.
        _chatInput.Text = "";
        // Fire-and-forget: SendChatMessageAsync catches its own exceptions and reports them in the
        // room status.
        _ = SendChatMessageAsync(text);
    }

    private async Task SendChatMessageAsync(string text)
    {
        // Checked again because the client can be closed between the click and this call.
        if (_chatClient is null) return;
        try
        {
            // The message is sent as the image produced by ChatTextImage.Render, not as the typed
            // string; ChatTickAsync then runs after a successful send.
            var image = ChatTextImage.Render(text);
            await _chatClient.SendAsync(image);
            await ChatTickAsync();
        }
        catch (Exception ex)
        {
            // On failure the original text is restored, replacing anything typed into the box
            // since the send began.
            _chatInput.Text = text;
            _chatRoomStatus.Text = "send failed · " + ex.Message;
        }
    }

    /// <summary>
    /// Loads preferences only while the session is unlocked. The file is opened with the
    /// "freechat-prefs" label that SaveChatPrefs also uses, then parsed as JSON. A missing file
    /// leaves the fields unchanged, and any exception is swallowed without a status message.
    /// </summary>
    private void LoadChatPrefs()
    {
        try
        {
            if (!_session.IsUnlocked)
            {
                return;
            }
            var path = ChatPrefsPath;
            if (!File.Exists(path)) return;
            var protectedPrefs = File.ReadAllBytes(path);
            var plain = _session.OpenProfileData("freechat-prefs", protectedPrefs);
            try
            {
                var prefs = System.Text.Json.JsonSerializer
                    .Deserialize<ChatPrefs>(plain);
                if (prefs is null) return;
                _chatSavedUser = prefs.Username;
                _chatSavedPin = prefs.Pin;
                _chatBlocked.Clear();
                // A file without a Blocked list leaves the block set empty.
                foreach (var name in prefs.Blocked ?? new()) _chatBlocked.Add(name);
                // A missing KeyPins entry becomes an empty collection rather than null.
                _chatKeyPins = prefs.KeyPins ?? new();
                var signing = prefs.SigningKey;
                // The signing key is replaced only when the file holds a non-empty value;
                // otherwise the key already in memory is kept.
                if (signing is { Length: > 0 })
                {
                    _chatSigningKey = Convert.FromBase64String(signing);
                }
            }
            finally
            {
                // The decrypted bytes are zeroed whether or not parsing succeeds.
                CryptographicOperations.ZeroMemory(plain);
            }
        }
        catch (Exception)
        {
            // A damaged or unreadable file leaves the saved preferences unset.
        }
    }

    // Passing a new signing key replaces the stored one before writing; normal
    // preference changes reuse the existing local signing key. No private value
    // is stored in plaintext, including the user's chosen name.
    private void SaveChatPrefs(byte[]? newSigningKey = null)
    {
        if (newSigningKey is not null)
        {
            // The new key is stored in memory before the unlock check, so it is kept even when the
            // session is locked and nothing can be written.
            _chatSigningKey = newSigningKey;
        }
        try
        {
            // A locked session makes the save a silent no-op, with no status message.
            if (!_session.IsUnlocked)
            {
                return;
            }
            var path = ChatPrefsPath;
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            var prefs = new ChatPrefs
            {
                Username = _chatSavedUser, Pin = _chatSavedPin,
                Blocked = _chatBlocked.OrderBy(name => name,
                    StringComparer.OrdinalIgnoreCase).ToList(),
                KeyPins = _chatKeyPins,
                SigningKey = _chatSigningKey is null
                    ? null : Convert.ToBase64String(_chatSigningKey),
            };
            var json = System.Text.Json.JsonSerializer.Serialize(prefs);
            var plain = Encoding.UTF8.GetBytes(json);
            var protectedPrefs = _session.ProtectProfileData(
                "freechat-prefs", plain);
            // The plaintext buffer is zeroed once ProtectProfileData has returned the protected
            // bytes.
            CryptographicOperations.ZeroMemory(plain);
            // Write a complete unique temp file, then replace atomically. A
            // concurrent save may be last-writer-wins, but can never expose or
            // leave a truncated encrypted header that suppresses credentials.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temporary, protectedPrefs);
                File.Move(temporary, path, overwrite: true);
            }
            finally
            {
                // If the write or the move fails, the temporary file is deleted here; after a
                // successful move it no longer exists and nothing is deleted.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }
        catch (Exception ex)
             when (ex is IOException
                or UnauthorizedAccessException or CryptographicException)
        {
            // Only I/O, access and cryptographic failures are reported here; any other exception
            // propagates to the caller.
            SetStatus("freechat preferences could not be saved · " + ex.Message);
        }
    }

    private void RefreshProfileGate()
    {
        // An empty catalog forces create mode, because there is no profile to sign in to.
        var profiles = ProfileCatalog.List(_dataRoot);
        if (profiles.Count == 0)
        {
            _profileCreateMode = true;
        }
        // The flag is raised around the programmatic ItemsSource and SelectedItem changes and
        // lowered right after them.
        _updatingProfilePicker = true;
        _profilePicker.ItemsSource = profiles.Select(ProfileCatalog.DisplayName).ToArray();
        // The picker shows the selected profile if it still exists, otherwise the first listed
        // profile.
        if (profiles.Contains(_selectedProfileId, StringComparer.Ordinal))
        {
            _profilePicker.SelectedItem = ProfileCatalog.DisplayName(_selectedProfileId);
        }
        else if (profiles.Count > 0)
        {
            _profilePicker.SelectedItem = ProfileCatalog.DisplayName(profiles[0]);
        }
        _updatingProfilePicker = false;
        var canUnlock = _session.HasProfile;
        _gateTitle.Text = _profileCreateMode
            ? (_demoMode ? "CREATE A DEMO OR PRIVATE PROFILE" : "CREATE PROFILE")
            : (_demoMode ? "DEMO SESSION · SIGN IN OR CREATE" : "SIGN IN");
        _gateMessage.Text = _profileCreateMode
            ? "Create an encrypted local profile with a name and your own 8+ character key. New profiles do not use the demo 1234 key. Recovery and cloud sync are not available."
            : (_demoMode
                ? "The throwaway demo profile is ready with key 1234. Or choose CREATE NEW PROFILE and use your own key. Do not put personal data in the demo profile."
                : "Sign in to " + ProfileCatalog.DisplayName(_selectedProfileId)
                  + " with its local user key. Profile data remains encrypted until sign-in.");
        // Example with no profiles: create mode is forced, the picker is hidden, and the cancel
        // button is hidden because profiles.Count is 0, so the gate stays in create mode.
        _profilePicker.IsVisible = profiles.Count > 0 && !_profileCreateMode;
        _profileNameBox.IsVisible = _profileCreateMode;
        _confirmPinBox.IsVisible = _profileCreateMode;
        _unlockProfileButton.IsVisible = canUnlock && !_profileCreateMode;
        _createProfileButton.Content = _profileCreateMode ? "CREATE PROFILE" : "CREATE NEW PROFILE";
        // The create button shows in create mode, whenever the session has a profile, or in demo
        // mode.
        _createProfileButton.IsVisible = _profileCreateMode || canUnlock || _demoMode;
        _cancelProfileCreateButton.IsVisible = _profileCreateMode && profiles.Count > 0;
    }

    private void BeginProfileCreation()
    {
        _profileCreateMode = true;
        _pinBox.Text = "";
        _confirmPinBox.Text = "";
        RefreshProfileGate();
        // Focus moves to the name box because create mode starts with choosing a profile name.
        _profileNameBox.Focus();
    }

    private void CancelProfileCreation()
    {
        _profileCreateMode = false;
        _profileNameBox.Text = "";
        _pinBox.Text = "";
        _confirmPinBox.Text = "";
        RefreshProfileGate();
        _pinBox.Focus();
    }

    private void SwitchProfile(string profileId)
    {
        // Selecting the profile that is already active does nothing, so the open session is not
        // torn down.
        if (string.Equals(profileId, _selectedProfileId, StringComparison.Ordinal)) return;
        try
        {
            _profileEpoch++;
            _pinBox.Text = "";
            _confirmPinBox.Text = "";
            // Decrypted texts and images held by the old tabs are dropped before the old session
            // is disposed.
            foreach (var old in _tabs)
            {
                old.Unlocked.Clear();
                old.Texts.Clear();
                ClearImages(old);
            }
            _mailOverlay.IsVisible = false;
            _chatOverlay.IsVisible = false;
            // The chat client, login, block list, pins and signing key are the old profile's.
            CloseChat();
            _chatKeyPins = null;
            _chatSigningKey = null;
            _mailTimer?.Stop(); _mailTimer = null;
            _mail?.Dispose(); _mail = null;
            _session.Dispose();
            _selectedProfileId = profileId;
            _session = new BrowserSession(_dataRoot, profileId);
            _mail = new MailService(_session.Paths);
            _savedItems = new SavedItemsStore(_dataRoot, _session);
            _sources.Clear();
            _rssNews.Clear();
            _newIds.Clear();
            _seenSiteIds.Clear();
            _newsSignature = "";
            _homeAdCollapsed = false;
            _newsModeSaved = false;
            StyleModeButton(_streamButton, true);
            StyleModeButton(_savedButton, false);
            // Tabs are cleared and _active set to -1 before NewTab, so the fresh home tab becomes
            // index 0.
            _tabs.Clear();
            _active = -1;
            NewTab();
            // The new profile starts locked, so the gate overlay is shown again.
            _lockOverlay.IsVisible = true;
            SetPill(_sessionPill, "LOCKED", Amber, "#241f0d");
            RefreshProfileGate();
            RefreshRegistryNews();
            SetStatus("selected profile " + ProfileCatalog.DisplayName(profileId)
                      + " · sign in to unlock");
        }
        catch (Exception ex)
        {
            SetStatus("profile switch failed · " + ex.Message);
        }
    }

    /// <summary>
    /// Validates the key, its confirmation and the profile name before any session change. It then
    /// switches to the new id and creates the keystore under the new session. The new profile is
    /// left locked for a normal sign-in.
    /// </summary>
    private void CreateProfile()
    {
        if (!_profileCreateMode) return;
        var pin = _pinBox.Text ?? "";
        try
        {
            // Keys shorter than 8 characters are rejected, so the demo key "1234" (4 characters)
            // cannot be used here.
            if (pin.Length < 8)
            {
                throw new ArgumentException("User key must be at least 8 characters.");
            }
            if (!string.Equals(pin, _confirmPinBox.Text ?? "", StringComparison.Ordinal))
            {
                throw new ArgumentException("The user key confirmation does not match.");
            }
            // The id is derived from the entered name, and an existing keystore for that id is
            // rejected rather than overwritten.
            var id = ProfileCatalog.CreateId(_profileNameBox.Text ?? "");
            if (Keystore.Exists(new DataPaths(_dataRoot, id)))
            {
                throw new InvalidOperationException("A profile with that name already exists.");
            }
            SwitchProfile(id);
            _session.CreateProfile(pin);
            _pinBox.Text = "";
            _confirmPinBox.Text = "";
            _profileCreateMode = false;
            _lockOverlay.IsVisible = true;
            SetPill(_sessionPill, "LOCKED", Amber, "#241f0d");
            SetStatus("profile " + ProfileCatalog.DisplayName(id)
                      + " created · sign in to unlock");
            _profileNameBox.Text = "";
            RefreshProfileGate();
            _pinBox.Focus();
        }
        catch (Exception ex)
        {
            SetStatus("profile creation failed · " + ex.Message);
            // On failure the key box is selected so the user can type over it.
            _pinBox.SelectAll();
        }
    }

    private void NewTab()
    {
        // A new home tab is appended and becomes the active tab.
        var tab = new BrowserTab { Address = "", Title = "home" };
        _tabs.Add(tab);
        _active = _tabs.Count - 1;
        OpenHome(tab);
    }

    private void NewTab(string address)
    {
        // Games are stopped before the new tab is added and navigated to the address.
        StopAllGames();
        _tabs.Add(new BrowserTab());
        _active = _tabs.Count - 1;
        NavigateToActive(address, true, true);
    }

    private void NavigateHome()
    {
        var tab = Active;
        if (tab is null)
        {
            NewTab();
            return;
        }
        // Unlike a new tab, going home keeps the current search query and results.
        OpenHome(tab, resetSearch: false);
    }

    /// <summary>
    /// Resets every page, game and verification field on the tab. Search state is cleared only when
    /// resetSearch is true.
    /// </summary>
    private void OpenHome(BrowserTab tab, bool resetSearch = true)
    {
        StopAllGames();
        tab.Page = null; tab.Draft = null; tab.Error = null; tab.EditGate = null; tab.Game = null; tab.BuiltIn = null; tab.Address = ""; tab.Title = "home";
        tab.Verified = false; tab.Ownership = null; tab.ContentHash = ""; tab.Transport = null;
        tab.TransportFingerprint = null; tab.Unlocked.Clear(); tab.Texts.Clear(); if (resetSearch) { tab.HomeQuery = ""; tab.HomeResults.Clear(); tab.HomeHint = DefaultHomeHint; }
        ClearImages(tab);
        _address.Text = "";
        SetStatus("home · no address looked up · arcade array + PFS tag search");
        RenderAll(fresh: true);
        // Focus the home search box once the rebuilt page has been attached, unless the lock
        // overlay covers it: a key typed at start must reach the gate, not the tag search.
        Dispatcher.UIThread.Post(() => { if (!_lockOverlay.IsVisible) _homeSearchBox?.Focus(); });
    }
    private void OpenGame(BrowserTab tab, string gameId)
    {
        // Tic-tac-toe gets a fresh 9-cell board with every cell at its default char value; the
        // memory game is reset through ResetMemoryGame.
        if (gameId == "tic-tac-toe") { tab.TttBoard = new char[9]; tab.TttMessage = "Your turn."; }
        else if (gameId == "memory") ResetMemoryGame(tab);
        tab.Game = gameId; tab.Page = null; tab.Draft = null; tab.Error = null; tab.EditGate = null; tab.BuiltIn = null; tab.Address = "";
        tab.Title = "arcade · " + gameId; tab.Unlocked.Clear(); tab.Texts.Clear(); ClearImages(tab);
        RenderAll(fresh: true);
    }

    private void CloseTab(int index)
    {
        // Games are stopped even when the index turns out to be out of range.
        StopAllGames();
        if (index < 0 || index >= _tabs.Count) return;
        // Only a non-blank address is remembered; closing a home tab clears the reopen memory.
        _lastClosedAddress = string.IsNullOrWhiteSpace(_tabs[index].Address)
            ? null : _tabs[index].Address;
        ClearImages(_tabs[index]);
        _tabs.RemoveAt(index);
        // Closing the last tab opens a new one at HomeUrl, so the strip is never left empty.
        if (_tabs.Count == 0) { NewTab(HomeUrl); return; }
        // Example: with 3 tabs, active 2, closing index 0 shifts active to 1. Closing the active
        // last tab (index 2 of 3) clamps active to 1. Closing an active middle tab keeps the same
        // index, which now points at the following tab.
        if (_active >= _tabs.Count) _active = _tabs.Count - 1;
        else if (_active > index) _active--;
        ActivateTab(_active);
    }

    private void SelectRelativeTab(int delta)
    {
        if (_tabs.Count < 2) return;
        // Adding the count keeps the result non-negative: with 3 tabs, active 0 and delta -1, (0 -
        // 1 + 3) % 3 = 2, the last tab.
        ActivateTab((_active + delta + _tabs.Count) % _tabs.Count);
    }

    private void SelectTab(int oneBasedIndex) // Ctrl+9 means the last tab.
    {
        StopAllGames();
        if (_tabs.Count == 0) return;
        // 1 to 8 map to indexes 0 to 7 and 9 maps to the last tab; an index past the end is
        // ignored.
        var index = oneBasedIndex == 9 ? _tabs.Count - 1 : oneBasedIndex - 1;
        if (index >= 0 && index < _tabs.Count) ActivateTab(index);
    }

    private void ReopenLastClosedTab()
    {
        // Exactly one closure memory: repeated Ctrl+Shift+T must not recreate
        // state the user explicitly removed or ping-pong between two tabs.
        var address = _lastClosedAddress;
        _lastClosedAddress = null;
        // With no remembered address a plain home tab opens.
        if (string.IsNullOrWhiteSpace(address)) { NewTab(); return; }
        NewTab(address);
    }

    /// <summary>
    /// Tries the address bar, page host and news feed in turn, starting where the previous cycle
    /// stopped. It stops at the first region that accepts focus. Example: with the index at 1 it
    /// tries the page host, then the news feed, then the address bar, and falls back to the address
    /// bar if none accepts focus.
    /// </summary>
    private void CycleKeyboardFocus()
    {
        var regions = new Control[] { _address, _pageHost, _newsFeed };
        for (var attempt = 0; attempt < regions.Length; attempt++)
        {
            var region = regions[_focusCycleIndex % regions.Length];
            _focusCycleIndex = (_focusCycleIndex + 1) % regions.Length;
            if (region.Focus()) return;
        }
        _address.Focus();
    }

    private void ActivateTab(int index)
    {
        if (index < 0 || index >= _tabs.Count) return;
        _active = index;
        // Reload after returning to the managed session.
        var tab = _tabs[index];
        // Only page tabs are reopened: the address is opened again in the current session, and
        // each blob in tab.Unlocked is unlocked again to refill Texts. Ownership and transport
        // details are refreshed as well.
        if (tab.Page is not null)
        {
            try
            {
                _session.Open(tab.Address);
                foreach (var blob in tab.Unlocked) tab.Texts[blob] = _session.UnlockBlob(blob);
                tab.Ownership = _session.OwnershipOf(tab.Page.Site);
                tab.Transport = _session.LastTransport;
                tab.TransportFingerprint = _session.LastTransportFingerprint;
            }
            catch (Exception ex) { tab.Error = ex.Message; }
        }
        RenderAll(fresh: false);
    }

    private void RefreshOmniboxSuggestions()
    {
        _omniboxSuggestions.Children.Clear();
        _omniboxSuggestionUrls.Clear();
        var text = (_address.Text ?? "").Trim();
        // Suggestions are hidden for input under 2 characters, when the address bar is not
        // focused, or while the lock overlay is up.
        if (text.Length < 2 || !_address.IsFocused || _lockOverlay.IsVisible)
        {
            _omniboxSuggestions.IsVisible = false;
            return;
        }
        var suggestions = new List<(string display, string url, string hint)>();
        var target = InputClassifier.Classify(text);
        // Addresses and open-web URLs produce a single suggestion. Search text can produce up to 5
        // matching active local registry names, shown as jttp URLs.
        if (target.Lane == InputLane.Jttp && target.Url is not null)
        {
            suggestions.Add((target.Url, target.Url, "address"));
        }
        else if (target.Lane == InputLane.OpenWeb && target.Url is not null)
        {
            suggestions.Add((target.Url, target.Url, "open web · external browser"));
        }
        else if (target.Lane == InputLane.Search)
        {
            // Trailing slashes are removed so "games/" matches like "games". Text containing a
            // space is not looked up, and the registry is read only while the session is unlocked.
            var lookup = text.TrimEnd('/');
            if (lookup.Length > 0 && !lookup.Contains(' ') && _session.IsUnlocked)
            {
                try
                {
                    var registry = LocalRegistry.LoadOrEmpty(_session.Paths);
                    suggestions.AddRange(registry.Records
                        .Where(r => r.Status == "active"
                            && r.Name.StartsWith(lookup, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                        .Take(5)
                        .Select(r => ("jttp://" + r.Name + "/", "jttp://" + r.Name + "/",
                            "local site")));
                }
                // Suggestions are purely advisory; never disturb typing or a draft
                // for a missing, corrupt, or still locking registry.
                catch
                {
                }
            }
        }
        // The first row is highlighted as active, and at most 6 rows are built.
        _omniboxActiveIndex = 0;
        foreach (var suggestion in suggestions.Take(6))
        {
            // rowIndex equals the position of the URL in _omniboxSuggestionUrls, which is the
            // index AcceptOmniboxSuggestion receives.
            var rowIndex = _omniboxSuggestionUrls.Count;
            _omniboxSuggestionUrls.Add(suggestion.url);
            var row = new Grid { ColumnDefinitions = new("*,Auto") };
            row.Children.Add(T(suggestion.display, 11, Text, true));
            var hint = T(suggestion.hint, 9, Muted);
            hint.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(hint);
            Grid.SetColumn(hint, 1);
            var button = new Button
            {
                Content = row,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = C(rowIndex == _omniboxActiveIndex ? "#203044" : "#101a24"),
                BorderThickness = new(0),
                Padding = new(9, 7),
                MinHeight = 32
            };
            // Select by captured row, not by "current input equals href": the
            // click can arrive after the omnibox lost focus and erased the draft.
            button.Click += (_, _) => AcceptOmniboxSuggestion(rowIndex);
            AutomationProperties.SetName(button, suggestion.hint + ": " + suggestion.display);
            _omniboxSuggestions.Children.Add(button);
        }
        // The panel is shown only when at least one row was built.
        _omniboxSuggestions.IsVisible = _omniboxSuggestionUrls.Count > 0;
    }
}
