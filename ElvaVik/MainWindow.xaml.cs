/*
 * Hosts the staff's remote window and implements IWidgetUi for the Controller that holds its
 * logic. At load it builds an Api on the saved session and asks for "me"; the answer leads to the
 * sign-in panel, the establishment list, or the remote panel with a new Controller. Signing in and
 * choosing an establishment take the same path through OpenAsync. While a Controller exists, a
 * one-second timer drives the visit countdown and periodic polls, and each Changed call redraws
 * every section from the Controller's state. Pickers and lists are rebuilt only when their content
 * differs from the last drawing.
 */
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ElvaVik.Core;
using Microsoft.Toolkit.Uwp.Notifications;

namespace ElvaVik;

/// <summary>
/// The remote: sign-in, then the establishment, then every staff control, each calling the
/// Controller. Closing only hides it, so gift notifications keep coming.
/// </summary>
public partial class MainWindow : Window, IWidgetUi
{
    private const string DefaultServer = "https://dratator.example/api/";

    private readonly string server;
    /// <summary>
    /// Read once at construction; a missing or unreadable file gives default settings.
    /// </summary>
    private readonly WidgetSettings settings = WidgetSettings.Load(Path.Combine(Installer.DataDir, "settings.json"));

    /// <summary>The session cookie is readable by this Windows user only.</summary>
    private readonly CookieStore cookies = new CookieStore(Path.Combine(Installer.DataDir, "session.dat"),
        raw => ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser),
        raw => ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser));

    /// <summary>
    /// Runs only while the remote panel is open: it starts after the Controller starts and is
    /// stopped by Stop.
    /// </summary>
    private readonly DispatcherTimer clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Each Toast resets its interval, so the delay follows the seconds of the current toast.
    /// </summary>
    private readonly DispatcherTimer toastClock = new DispatcherTimer();
    /// <summary>
    /// Replaced at each connection and sign-in, because an Api told to Forget never saves cookies
    /// again and a later sign-in needs a fresh one.
    /// </summary>
    private Api? api;
    private Controller? controller;
    private ToastAction? toastAction;
    private string amount = "";
    private int ticks;
    /// <summary>
    /// Set only by Quit, so that closing then really closes instead of hiding.
    /// </summary>
    private bool quitting;

    /// <summary>Set while code fills the pickers, so their change events are not taken as the user's.</summary>
    private bool drawing;

    /// <summary>What each list shows now; a list is rebuilt only when its content changes.</summary>
    private readonly Dictionary<FrameworkElement, string> shown = new Dictionary<FrameworkElement, string>();

    /// <summary>
    /// Identifies the QR on screen; the image is decoded again only when this key changes.
    /// </summary>
    private string? qrShown;

    public MainWindow(string? server, bool background)
    {
        InitializeComponent();
        this.server = server ?? DefaultServer;
        if (background) WindowState = WindowState.Minimized;
        VersionText.Text = "v" + Installer.Version;
        AutostartBox.IsChecked = Installer.AutostartEnabled;
        // Preset items carry their minute count as an int tag, and the last two carry the strings
        // "tonight" and "custom", which StartOverride_Click and MinutesPicker_Changed switch on.
        MinutesPicker.ItemsSource = Model.OverridePresets
            .Select(m => new ComboBoxItem { Content = Strings.T("ui.minutes", ("count", m)), Tag = m })
            .Append(new ComboBoxItem { Content = Strings.T("ui.tonight"), Tag = "tonight" })
            .Append(new ComboBoxItem { Content = Strings.T("ui.custom"), Tag = "custom" }).ToList();
        MinutesPicker.SelectedIndex = 0;
        clock.Tick += OnClock;
        toastClock.Tick += (_, _) => HideToast();
        // Connects once the window has loaded; an ApiException there ends on the sign-in panel.
        Loaded += async (_, _) => await ConnectAsync();
    }

    public void ShowFromOutside()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The flag is set before Close so OnClosing lets the window close, and Stop disposes the
    /// Controller first.
    /// </summary>
    public void Quit()
    {
        quitting = true;
        Stop();
        Close();
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Any close not started by Quit, such as the title bar's button, is cancelled and only hides
    /// the window.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!quitting)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// A new Api each time, so the read-only flag of the establishment just left does not block
    /// choosing another; "me" decides the panel.
    /// </summary>
    private async Task ConnectAsync()
    {
        api = new Api(server, cookies);
        try
        {
            await OpenAsync((JsonObject)await api.GetAsync("me"));
        }
        catch (ApiException error)
        {
            // A 401 only means there is no saved session, so the sign-in panel opens without an
            // error. Any other failure, such as status 0 for no answer, shows its message.
            ShowSignIn(error.Unauthenticated ? "" : error.Message);
        }
    }

    private async Task OpenAsync(JsonObject me)
    {
        // When the account must pick an establishment, the list is rebuilt from "establishments",
        // and no Controller is made until Establishment_Click selects one.
        if (Json.Bool(me, "selection_required"))
        {
            Show(EstablishmentPanel);
            EstablishmentList.Items.Clear();
            foreach (var place in Json.Arr(await api!.GetAsync("establishments"), "data").Objects())
            {
                // Read-only places get a tag appended to their name, and the item's Tag holds the
                // ulid that the select call needs.
                var name = Json.Str(place, "name") + (Json.Str(place, "access") == "read_only" ? " " + Strings.T("ui.read_only_tag") : "");
                EstablishmentList.Items.Add(new ListBoxItem { Content = name, Tag = Json.Str(place, "ulid") });
            }
            return;
        }

        // Kept in a local as well, so the calls below keep using this Controller even if a
        // sign-out clears the field while they await.
        var c = controller = new Controller(api!, settings, this);
        Show(RemotePanel);
        await c.StartAsync(me);
        clock.Start();
        // Media is the override picker's first choice.
        await c.LoadMediaAsync();
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // Disabled so that a second login cannot start while this one is in flight.
        SignInButton.IsEnabled = false;
        api = new Api(server, cookies);
        try
        {
            var me = (JsonObject)await api.PostAsync("login", new JsonObject { ["email"] = EmailBox.Text.Trim(), ["password"] = PasswordBox.Password });
            // Cleared only after the login call succeeds; a refused login keeps the password for
            // correction.
            PasswordBox.Clear();
            await OpenAsync(me);
        }
        catch (ApiException error)
        {
            SignInError.Text = error.Message;
        }
        finally
        {
            SignInButton.IsEnabled = true;
        }
    }

    private async void Establishment_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no row is selected.
        if (EstablishmentList.SelectedItem is not ListBoxItem { Tag: string ulid }) return;
        try
        {
            await OpenAsync((JsonObject)await api!.PostAsync("establishments/" + ulid + "/select", null));
        }
        catch (ApiException error)
        {
            // A lost session goes back to sign-in, and other refusals leave the list shown with a
            // toast.
            if (error.Unauthenticated) ShowSignIn(""); else Toast(error.Message);
        }
    }

    public void LoggedOut(string reason)
    {
        Stop();
        // A lost selection keeps the session: reconnecting asks for "me" again, and the answer
        // decides the panel. Only expiry deletes the saved session and asks for a new sign-in.
        if (reason == "selection_lost")
        {
            _ = ConnectAsync();
            return;
        }
        api?.Forget();
        ShowSignIn(Strings.T("ui.expired"));
    }

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // Stop comes first, so the Controller is disposed before the session it uses is forgotten.
        Stop();
        api?.Forget();
        ShowSignIn("");
    }

    private void Stop()
    {
        clock.Stop();
        controller?.Dispose();
        controller = null;
    }

    private void ShowSignIn(string message)
    {
        SignInError.Text = message;
        Show(SignInPanel);
    }

    private void Show(FrameworkElement panel)
    {
        // Exactly one of the three panels is visible, and sign-out is disabled only on the sign-in
        // panel.
        foreach (var each in new FrameworkElement[] { SignInPanel, EstablishmentPanel, RemotePanel })
        {
            each.Visibility = each == panel ? Visibility.Visible : Visibility.Collapsed;
        }
        SignOutButton.IsEnabled = panel != SignInPanel;
    }

    /// <summary>Each second the visit's countdown; each Controller.TickSeconds a poll, which redraws.</summary>
    private async void OnClock(object? sender, EventArgs e)
    {
        if (controller is not Controller c) return;
        // With a TickSeconds of 5, ticks 5, 10 and 15 poll, and the others only refresh the
        // countdown. A poll tick skips DrawVisit here and relies on the redraw that the poll
        // brings.
        if (++ticks % Controller.TickSeconds == 0) await c.TickAsync();
        else DrawVisit(c);
    }

    public void Toast(string message, ToastAction? action = null, int seconds = 4)
    {
        ToastText.Text = message;
        toastAction = action;
        ToastButton.Content = action?.Label;
        ToastButton.Visibility = action != null ? Visibility.Visible : Visibility.Collapsed;
        ToastPanel.Visibility = Visibility.Visible;
        // Restarting the timer gives a new toast its full time even while an older one is still
        // showing, and the new toast's button replaces the old one.
        toastClock.Stop();
        toastClock.Interval = TimeSpan.FromSeconds(seconds);
        toastClock.Start();
    }

    private void HideToast()
    {
        toastClock.Stop();
        toastAction = null;
        ToastPanel.Visibility = Visibility.Collapsed;
    }

    private void ToastButton_Click(object sender, RoutedEventArgs e)
    {
        // Taken before HideToast clears the field, so the action runs once, after the toast is
        // gone.
        var action = toastAction;
        HideToast();
        action?.Run();
    }

    public void Gift(JsonObject request)
    {
        var text = Strings.T("ui.gift", ("name", Json.Str(Json.Obj(request, "customer"), "first_name") ?? Strings.T("customer.unknown")),
            ("gift", Json.Str(Json.Obj(request, "reward"), "name") ?? ""));
        try
        {
            // The system notification also shows while the window is hidden. Any failure there is
            // ignored, and the in-window toast stays up for 8 seconds.
            new ToastContentBuilder().AddText(Strings.T("ui.gift_title")).AddText(text).Show();
        }
        catch (Exception)
        {
            // Notifications off or unavailable: the in-window toast still tells.
        }
        Toast(text, null, 8);
    }

    public void Changed()
    {
        if (controller is not Controller c) return;
        // Set for the whole redraw so that selection events fired by Fill are ignored, and cleared
        // even when drawing throws.
        drawing = true;
        try
        {
            Draw(c);
        }
        finally
        {
            drawing = false;
        }
    }

    private void Draw(Controller c)
    {
        var pick = c.Screens.Select(s => (Json.Str(s, "name") ?? "?", (object?)Json.Str(s, "ulid"))).ToList();
        // The "all" choice is offered only when there are two screens or more.
        if (pick.Count >= 2) pick.Add((Strings.T("ui.all_screens"), "all"));
        Fill(ScreenPicker, pick, c.Selection);
        // With a single screen selected, the status line takes the tone of that screen's mode
        // through a resource key of "Tone." plus the tone name. Otherwise it uses the plain window
        // text color.
        var one = c.Selection == "all" ? null : c.Targets().FirstOrDefault();
        StatusLine.Text = c.StatusText();
        StatusLine.SetResourceReference(TextBlock.ForegroundProperty, one != null ? "Tone." + Model.ModeTone(c.ModeOf(one)) : "WindowText");
        ReadOnlyNotice.Visibility = Visible(c.ReadOnly);
        LiveText.Text = Strings.T(c.RealtimeConnected ? "ui.live" : "ui.polling");
        Actions.IsEnabled = !c.Busy;

        var slideshow = c.SlideshowPlan();
        SlideshowButton.Content = Strings.T("slideshow." + slideshow.SubKey, ("count", slideshow.Count));

        GamesSection.Visibility = Visible(c.GamesEnabled);
        // The first item, a random game, has a null tag, so launching it passes no slug.
        Fill(GamePicker, (c.Games ?? []).Select(g => (Json.Str(g, "name") ?? "?", (object?)Json.Str(g, "slug")))
            .Prepend((Strings.T("ui.random_game"), null)).ToList(), null);
        StopGamesButton.IsEnabled = c.RunningGames().Count > 0;

        // Loyalty needs one specific screen, so the section hides when nothing or "all" is
        // selected.
        LoyaltySection.Visibility = Visible(c.LoyaltyEnabled && c.Selection is not (null or "all"));
        // An empty entry shows as 0, and StartVisitButton stays disabled while AmountCents gives
        // null.
        AmountText.Text = (amount.Length > 0 ? amount : "0") + " €";
        PointsText.Text = Strings.T("ui.points", ("count", Model.PointsFor(Model.AmountCents(amount))));
        StartVisitButton.IsEnabled = Model.AmountCents(amount) != null;
        DrawVisit(c);
        var presentation = c.CurrentPresentation();
        PresentationPanel.Visibility = Visible(presentation != null);
        PresentationText.Text = Strings.T("ui.presentation", ("name", Json.Str(presentation, "first_name") ?? Strings.T("customer.unknown")));

        GiftsSection.Visibility = Visible(c.LoyaltyEnabled);
        PendingText.Text = Strings.T("ui.pending", ("count", c.Pending));
        DrawRequests(c);

        // Lists media or programs according to the radio button; the first item is selected after
        // each rebuild.
        Fill(ContentPicker, (MediaRadio.IsChecked == true ? c.Media ?? [] : c.ProgramList)
            .Select(m => (Json.Str(m, "name") ?? "?", (object?)Json.Str(m, "ulid"))).ToList(), null);
        var forced = c.OverridePlan();
        // EndsAt is passed as an ISO 8601 round-trip string, or null when there is none.
        OverrideLine.Text = Strings.T("override." + forced.SubKey, ("count", forced.Count),
            ("until", c.UntilLabel(forced.EndsAt?.ToString("O"))));
        StopOverridesButton.IsEnabled = c.ForcedTargets().Count > 0;
    }

    /// <summary>The waiting visit's QR and countdown, in place of the keypad.</summary>
    private void DrawVisit(Controller c)
    {
        var visit = c.WaitingVisit();
        KeypadPanel.Visibility = Visible(visit == null);
        VisitPanel.Visibility = Visible(visit != null);
        if (visit == null) return;
        var phase = c.VisitPhase(visit);
        VisitCountdown.Text = Strings.T("ui.visit_" + phase.Phase, ("seconds", phase.RemainingS));
        var png = c.QrImage(visit);
        // Adding ":png" makes the image decode again once the QR's bytes arrive for the same
        // visit.
        var key = Json.Str(visit, "ulid") + (png != null ? ":png" : "");
        if (key == qrShown) return;
        qrShown = key;
        QrImage.Source = png == null ? null : Decode(png);
    }

    private static BitmapImage Decode(byte[] png)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, and Freeze makes the image immutable and
        // usable from other threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        image.EndInit();
        image.Freeze();
        return image;
    }

    private void DrawRequests(Controller c)
    {
        // Rows are rebuilt only when the list of request ulids changes.
        var now = string.Join(",", c.Requests.Select(r => Json.Str(r, "ulid")));
        if (shown.GetValueOrDefault(RequestList) == now) return;
        shown[RequestList] = now;
        RequestList.Children.Clear();
        foreach (var request in c.Requests)
        {
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            // Both buttons dock right in this order, so refuse sits at the far right with deliver
            // to its left. The text block, added last, fills the remaining width.
            foreach (var (label, action) in new[] { ("ui.refuse", "refuse"), ("ui.deliver", "deliver") })
            {
                var button = new Button { Content = Strings.T(label) };
                // Each handler captures its own request and action from this iteration.
                button.Click += async (_, _) => await c.HandleRequestAsync(request, action);
                DockPanel.SetDock(button, Dock.Right);
                row.Children.Add(button);
            }
            row.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Text = Strings.T("ui.request", ("gift", Json.Str(Json.Obj(request, "reward"), "name") ?? ""),
                    ("name", Json.Str(Json.Obj(request, "customer"), "first_name") ?? Strings.T("customer.unknown")),
                    ("code", Model.FormatGiftCode(Json.Str(request, "code")))),
            });
            RequestList.Children.Add(row);
        }
    }

    /// <summary>Rebuilt only when its items change, so an open list keeps the user's place.</summary>
    private void Fill(ComboBox picker, List<(string Label, object? Tag)> items, string? selected)
    {
        // One line per item, with label and tag separated by a tab, compared with the last key
        // stored for this picker.
        var now = string.Join("\n", items.Select(i => i.Label + "\t" + i.Tag));
        if (shown.GetValueOrDefault(picker) != now)
        {
            shown[picker] = now;
            picker.ItemsSource = items.Select(i => new ComboBoxItem { Content = i.Label, Tag = i.Tag }).ToList();
            // A picker with no wanted selection falls back to its first item, but only when its
            // items were replaced.
            if (selected == null) picker.SelectedIndex = 0;
        }
        if (selected != null)
        {
            // Reapplied on every draw; a value absent from the items leaves nothing selected.
            picker.SelectedItem = picker.Items.Cast<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, selected));
        }
    }

    private static Visibility Visible(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    private static object? TagOf(ComboBox picker) => (picker.SelectedItem as ComboBoxItem)?.Tag;

    private void ScreenPicker_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Only a user's choice of a screen or "all" reaches the Controller.
        if (!drawing && TagOf(ScreenPicker) is string screen) controller?.Select(screen);
    }

    private async void Slideshow_Click(object sender, RoutedEventArgs e) => await controller!.ToggleSlideshowAsync();

    private async void LaunchGame_Click(object sender, RoutedEventArgs e) => await controller!.LaunchGameAsync(TagOf(GamePicker) as string);

    private async void StopGames_Click(object sender, RoutedEventArgs e) => await controller!.StopGamesAsync();

    private void Key_Click(object sender, RoutedEventArgs e)
    {
        // The key's tag goes to Model.PressKey, which returns the new amount string.
        amount = Model.PressKey(amount, (string)((Button)sender).Tag);
        Changed();
    }

    private async void StartVisit_Click(object sender, RoutedEventArgs e)
    {
        await controller!.StartVisitAsync(amount);
        // The entry is cleared only when a waiting visit exists afterwards, so a failed start
        // keeps the typed amount.
        if (controller?.WaitingVisit() != null)
        {
            amount = "";
            Changed();
        }
    }

    private async void CancelVisit_Click(object sender, RoutedEventArgs e) => await controller!.CancelVisitAsync();

    private async void StopPresentation_Click(object sender, RoutedEventArgs e) => await controller!.StopPresentationAsync();

    private void GiftCode_Changed(object sender, TextChangedEventArgs e)
    {
        var formatted = Model.FormatGiftCode(GiftCodeBox.Text);
        // Returning when nothing changed keeps the assignment below from raising this handler
        // again endlessly.
        if (formatted == GiftCodeBox.Text) return;
        GiftCodeBox.Text = formatted;
        // Replacing the text moves the caret, so it is put back at the end.
        GiftCodeBox.CaretIndex = formatted.Length;
    }

    private async void DeliverCode_Click(object sender, RoutedEventArgs e) => await controller!.DeliverCodeAsync(GiftCodeBox.Text);

    private async void OverrideKind_Checked(object sender, RoutedEventArgs e)
    {
        if (controller is not Controller c) return;
        // Media is fetched the first time it is chosen, then the window redraws.
        if (MediaRadio.IsChecked == true && c.Media == null) await c.LoadMediaAsync();
        Changed();
    }

    private void MinutesPicker_Changed(object sender, SelectionChangedEventArgs e)
    {
        CustomMinutes.Visibility = Visible(Equals(TagOf(MinutesPicker), "custom"));
    }

    private async void StartOverride_Click(object sender, RoutedEventArgs e)
    {
        var c = controller!;
        // Presets give their own count, "tonight" asks the Controller, and any other tag, custom
        // included, parses the typed minutes; null means the entry was refused.
        int? minutes = TagOf(MinutesPicker) switch
        {
            int preset => preset,
            "tonight" => c.TonightMinutes(),
            _ => Model.OverrideMinutes(CustomMinutes.Text),
        };
        if (minutes == null)
        {
            Toast(Strings.T("ui.minutes_invalid"));
            return;
        }
        await c.StartOverrideAsync(MediaRadio.IsChecked == true ? "media" : "program", TagOf(ContentPicker) as string, minutes.Value);
    }

    private async void StopOverrides_Click(object sender, RoutedEventArgs e) => await controller!.StopOverridesAsync();

    private void Autostart_Click(object sender, RoutedEventArgs e) => Installer.SetAutostart(AutostartBox.IsChecked == true);

    private void Quit_Click(object sender, RoutedEventArgs e) => Quit();
}
