/*
 * Builds three hidden modal overlays for the browser window: a registry trust panel listing pinned
 * owner keys, a device confirmation dialog, and a sign-in and profile-creation lock screen. Each
 * builder styles shared label and input fields and returns a Grid whose first child is a
 * translucent backdrop filling the grid and whose second is a centered panel. The trust panel
 * reloads registry state from storage on every open and after every approval, then rebuilds its
 * pin rows. On the lock screen, Enter keys are wired across the name, key and confirm boxes so
 * profile creation can be completed from the keyboard.
 */
namespace Prisara.Browser;

public sealed partial class BrowserWindow
{
    /// <summary>
    /// The header and detail text set here only show until RefreshShield overwrites them, which
    /// OpenShield calls before showing the overlay.
    /// </summary>
    private Avalonia.Controls.Grid BuildShieldOverlay()
    {
        _shieldHead.Text = "REGISTRY TRUST";
        _shieldHead.FontSize = 12;
        _shieldHead.Foreground = C(Accent);
        _shieldHead.FontWeight = Avalonia.Media.FontWeight.Bold;
        _shieldDetail.FontSize = 10;
        _shieldDetail.Foreground = C(Muted);
        _shieldDetail.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        // Closing only hides the overlay; the pin rows stay in place until the next RefreshShield
        // clears them.
        var close = Btn("CLOSE", () => { _shieldOverlay.IsVisible = false; });
        var head = new Avalonia.Controls.StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 7, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        head.Children.Add(close);
        var stack = new Avalonia.Controls.StackPanel { Spacing = 10 };
        stack.Children.Add(_shieldHead);
        stack.Children.Add(_shieldDetail);
        stack.Children.Add(new Avalonia.Controls.Border { Height = 1, Background = C(Line) });
        stack.Children.Add(_shieldPins);
        stack.Children.Add(head);
        var panel = new Avalonia.Controls.Border
        {
            Background = C(Panel2), BorderBrush = C("#3a5570"), BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(12), Padding = new Avalonia.Thickness(18), Width = 540,
            MaxHeight = 560, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Child = new Avalonia.Controls.ScrollViewer { Content = stack }
        };
        return new Avalonia.Controls.Grid
        {
            IsVisible = false,
            Children = { new Avalonia.Controls.Border { Background = C("#aa000000") }, panel }
        };
    }

    /// <summary>
    /// Refreshing before setting IsVisible means the panel never shows pins left over from an
    /// earlier open.
    /// </summary>
    private void OpenShield()
    {
        RefreshShield();
        _shieldOverlay.IsVisible = true;
    }

    private void RefreshShield()
    {
        // State is loaded from storage on each refresh rather than cached, so the panel reflects
        // what was last saved.
        var mirror = Prisara.Core.Registry.RegistryStateStore.Load(_session.Paths);
        // Clearing first keeps repeated refreshes from stacking duplicate rows.
        _shieldPins.Children.Clear();
        // A Version of 0 is treated as no snapshot accepted yet, and selects the "NOT SYNCED"
        // header and explanatory text.
        _shieldHead.Text = mirror.Version == 0
            ? "REGISTRY TRUST · NOT SYNCED"
            : $"REGISTRY TRUST · v{mirror.Version}";
        _shieldDetail.Text = mirror.Version == 0
            ? "No signed registry snapshot has been accepted on this device. Snapshots are refused unless the Ed25519 and ML-DSA-65 signatures both verify."
            : $"root {ShortFingerprint(mirror.RootHash)} · {mirror.Pins.Count} pinned owner key(s). A changed owner key stays pending until you approve it.";
        // With no pins, a single placeholder line is shown and no rows are built.
        if (mirror.Pins.Count == 0)
        {
            _shieldPins.Children.Add(T("No owner keys pinned yet.", 10, Muted));
            return;
        }
        // Ordinal comparison gives a culture-independent order by code point, so "Zeta" sorts
        // before "alpha".
        foreach (var pin in mirror.Pins.Values.OrderBy(p => p.Name, StringComparer.Ordinal))
            _shieldPins.Children.Add(ShieldPinRow(pin));
    }

    /// <summary>
    /// Lays out a two-column row: pin details fill the star column, and an approve button goes in
    /// the Auto column only when the pin has a pending fingerprint.
    /// </summary>
    private Avalonia.Controls.Control ShieldPinRow(Prisara.Core.Registry.RegistryPin pin)
    {
        var info = new Avalonia.Controls.StackPanel { Spacing = 2 };
        info.Children.Add(T(pin.Name, 11.5, Text, bold: true));
        info.Children.Add(T("owner " + ShortFingerprint(pin.OwnerFingerprint) + " · pinned " + PinnedAt(pin.PinnedUtc), 9, Muted, mono: true));
        var row = new Avalonia.Controls.Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,Auto") };
        row.Children.Add(info);
        if (pin.PendingFingerprint is not null)
        {
            info.Children.Add(T("CHANGED · new key " + ShortFingerprint(pin.PendingFingerprint) + " · awaiting approval", 9, Amber, mono: true));
            // The handler captures only the name; ApproveShieldPin reloads state and looks the pin
            // up again, so this row's snapshot does not decide the approval.
            var approve = Btn("APPROVE", () => ApproveShieldPin(pin.Name), true);
            approve.Height = 26;
            approve.Margin = new Avalonia.Thickness(10, 0, 0, 0);
            // Putting the pin name in the accessible name lets screen readers tell apart several
            // approve buttons in the list.
            Avalonia.Automation.AutomationProperties.SetName(approve, "Approve changed owner key for " + pin.Name);
            row.Children.Add(approve);
            // Column 1 is the Auto column, so the button sits at the right edge while the details
            // take the remaining width.
            Avalonia.Controls.Grid.SetColumn(approve, 1);
        }
        return new Avalonia.Controls.Border
        {
            Background = C(Panel2), BorderBrush = C(Line), BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(8), Padding = new Avalonia.Thickness(10), Child = row
        };
    }

    /// <summary>
    /// Loads a fresh mirror, lets ApproveChange modify it, and saves only when that call returns
    /// true. A false result leaves storage untouched and only reports status. After a save,
    /// RefreshShield reloads from storage, so the rows show the persisted result.
    /// </summary>
    private void ApproveShieldPin(string name)
    {
        var mirror = Prisara.Core.Registry.RegistryStateStore.Load(_session.Paths);
        if (!Prisara.Core.Registry.RegistryMirror.ApproveChange(mirror, name))
        {
            SetStatus("no pending owner change for " + name);
            return;
        }
        Prisara.Core.Registry.RegistryStateStore.Save(_session.Paths, mirror);
        SetStatus("owner key approved · " + name);
        RefreshShield();
    }

    /// <summary>
    /// Returns "—" for null or empty input, otherwise the first min(12, length) characters plus
    /// "…". A 64-character value gives 12 characters and "…"; "abcde" gives "abcde…", because the
    /// ellipsis is added even when nothing is cut.
    /// </summary>
    private static string ShortFingerprint(string? value)
        => string.IsNullOrEmpty(value) ? "—" : value[..Math.Min(12, value.Length)] + "…";

    /// <summary>
    /// Converts positive Unix seconds to a UTC date in invariant culture, so 86400 gives
    /// "1970-01-02"; zero or negative values give "unknown".
    /// </summary>
    private static string PinnedAt(long unix)
        => unix > 0
            ? DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : "unknown";

    /// <summary>
    /// Cancel only hides the overlay; _confirmOpen is placed after it as is, with no label or
    /// handler set by this builder.
    /// </summary>
    private Avalonia.Controls.Grid BuildConfirmOverlay()
    {
        _confirmTitle.Text = "DEVICE CONFIRMATION";
        _confirmTitle.FontSize = 10;
        _confirmTitle.Foreground = C(Amber);
        _confirmTitle.FontWeight = Avalonia.Media.FontWeight.Bold;
        _confirmText.FontSize = 11.5;
        _confirmText.Foreground = C(Text);
        _confirmText.FontFamily = Mono;
        _confirmText.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        var cancel = Btn("CANCEL", () => { _confirmOverlay.IsVisible = false; });
        var actions = new Avalonia.Controls.StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 7, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        actions.Children.Add(cancel);
        actions.Children.Add(_confirmOpen);
        var stack = new Avalonia.Controls.StackPanel { Spacing = 11 };
        stack.Children.Add(_confirmTitle);
        stack.Children.Add(_confirmText);
        stack.Children.Add(actions);
        // Unlike the trust panel, this one has no MaxHeight or ScrollViewer, so long confirmation
        // text makes the panel taller.
        var panel = new Avalonia.Controls.Border
        {
            Background = C(Panel2), BorderBrush = C("#3a5570"), BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(12), Padding = new Avalonia.Thickness(18), Width = 540,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Child = stack
        };
        return new Avalonia.Controls.Grid
        {
            IsVisible = false,
            Children = { new Avalonia.Controls.Border { Background = C("#aa000000") }, panel }
        };
    }

    /// <summary>
    /// One panel serves both sign-in and profile creation; _profileCreateMode decides what Enter in
    /// the key box and the create button do.
    /// </summary>
    private Avalonia.Controls.Grid BuildLockOverlay()
    {
        StyleInput(_pinBox, "user key");
        _pinBox.PasswordChar = '●';
        _pinBox.Width = 190;
        _pinBox.Height = 34;
        // In create mode, Enter moves focus to the confirm box instead of signing in, giving the
        // sequence name, Enter, key, Enter, confirm, Enter.
        _pinBox.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                if (_profileCreateMode)
                {
                    _confirmPinBox.Focus();
                    return;
                }
                UnlockSession();
            }
        };

        _unlockProfileButton = Btn("SIGN IN", UnlockSession, true);
        _unlockProfileButton.Height = 34;

        _profileNameBox.Width = 250;
        _profileNameBox.Height = 34;
        StyleInput(_profileNameBox, "new profile name");
        // Enter in the name box moves focus on to the key box, the next field in the creation
        // sequence.
        _profileNameBox.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
                _pinBox.Focus();
        };

        _confirmPinBox.Width = 250;
        _confirmPinBox.Height = 34;
        _confirmPinBox.PasswordChar = '●';
        StyleInput(_confirmPinBox, "confirm user key (8+ characters)");
        // Enter in the confirm box is the final step and calls CreateProfile directly.
        _confirmPinBox.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
                CreateProfile();
        };

        _profilePicker.Width = 250;
        _profilePicker.Height = 34;
        // Selection events are ignored while _updatingProfilePicker is set, and when the selected
        // item is not a string label.
        _profilePicker.SelectionChanged += (_, _) =>
        {
            if (_updatingProfilePicker || _profilePicker.SelectedItem is not string label)
                return;
            // The id is derived from the displayed label; reselecting the current profile returns
            // early so SwitchProfile is not called again for it.
            var profileId = Prisara.Core.Session.ProfileCatalog.CreateId(label);
            if (string.Equals(profileId, _selectedProfileId, StringComparison.Ordinal))
                return;
            SwitchProfile(profileId);
        };

        // The same button has two steps: the first press starts creation mode, and a press while
        // in that mode creates the profile.
        _createProfileButton = Btn("CREATE PROFILE", () =>
        {
            if (_profileCreateMode)
                CreateProfile();
            else
                BeginProfileCreation();
        }, true);
        _createProfileButton.Height = 34;

        _cancelProfileCreateButton = Btn("CANCEL", CancelProfileCreation);
        _cancelProfileCreateButton.Height = 34;

        var signInRow = new Avalonia.Controls.StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 7,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
        };
        signInRow.Children.Add(_pinBox);
        signInRow.Children.Add(_unlockProfileButton);

        var actionRow = new Avalonia.Controls.StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 7,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
        };
        actionRow.Children.Add(_createProfileButton);
        actionRow.Children.Add(_cancelProfileCreateButton);

        var stack = new Avalonia.Controls.StackPanel { Spacing = 12 };
        _gateTitle.Text = "SIGN IN";
        _gateTitle.FontSize = 16;
        _gateTitle.Foreground = C(Amber);
        _gateTitle.FontWeight = Avalonia.Media.FontWeight.Bold;
        _gateMessage.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        _gateMessage.FontSize = 11;
        _gateMessage.Foreground = C(Muted);
        stack.Children.Add(_gateTitle);
        stack.Children.Add(_gateMessage);
        stack.Children.Add(_profilePicker);
        stack.Children.Add(_profileNameBox);
        stack.Children.Add(_confirmPinBox);
        stack.Children.Add(signInRow);
        stack.Children.Add(actionRow);

        var lockPanel = new Avalonia.Controls.Border
        {
            Background = C(Panel2),
            BorderBrush = C(Line),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(12),
            Padding = new Avalonia.Thickness(24),
            Width = 520,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Child = stack
        };
        // This backdrop has a higher alpha (cc) than the aa backdrops of the other two overlays,
        // so more of the window behind it is hidden.
        return new Avalonia.Controls.Grid
        {
            IsVisible = false,
            Children =
            {
                new Avalonia.Controls.Border { Background = C("#cc05070a") },
                lockPanel
            }
        };
    }
}
