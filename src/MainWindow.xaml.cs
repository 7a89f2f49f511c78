/*
 * The main window of a desktop app that shows a phone's screen sent over the network. It starts a
 * MirrorServer with the shared Settings and follows it through two events. StateChanged is posted
 * to the dispatcher and calls Refresh, which switches between the live stage and the pages.
 * FrameReady calls OnFrame, which copies pixels under _frameGate and posts a single Draw to the UI
 * thread. Closing the window hides it to a tray icon, and only Quit really closes it. Pairing
 * code, paired phones, screenshots and settings share the same Settings instance and save it after
 * each change.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using forms = System.Windows.Forms;
using drawing = System.Drawing;

namespace MirrorDesk;

public partial class MainWindow : Window
{
    /// <summary>
    /// Casts an application resource to a brush; the key must exist and hold a Brush.
    /// </summary>
    static Brush B(string key) => (Brush)Application.Current.Resources[key]!;

    /// <summary>
    /// The same Settings instance is passed to the server, so both sides see the same pairing code
    /// and phone list.
    /// </summary>
    readonly Settings _s = Settings.Load();
    readonly Net.MirrorServer _server;
    /// <summary>
    /// Guards _pending, _pw, _ph, _queued and _bmp, because OnFrame can run off the UI thread while
    /// Draw and Shot_Click run on it.
    /// </summary>
    readonly object _frameGate = new();
    WriteableBitmap? _bmp;
    /// <summary>
    /// The latest frame's pixels and size, overwritten by each new frame until Draw consumes them.
    /// </summary>
    byte[]? _pending;
    int _pw, _ph;
    /// <summary>
    /// True while a Draw is posted but has not yet run, so a burst of frames posts only one Draw
    /// and it paints the newest pixels.
    /// </summary>
    bool _queued;

    bool _full;
    /// <summary>
    /// The window state before fullscreen, restored when fullscreen is left.
    /// </summary>
    WindowState _prevState;
    /// <summary>
    /// Hides the fullscreen toolbar 2.5 seconds after the last mouse move over the stage.
    /// </summary>
    readonly DispatcherTimer _hideBar = new() { Interval = TimeSpan.FromSeconds(2.5) };
    forms.NotifyIcon? _tray;
    /// <summary>
    /// Set only by Quit, so the Closing handler lets the window really close instead of hiding it.
    /// </summary>
    bool _quitting;
    /// <summary>
    /// Set while LoadSettings fills the controls, so their change events don't save the values
    /// straight back.
    /// </summary>
    bool _loading;
    string? _portError;

    public MainWindow()
    {
        InitializeComponent();

        _server = new Net.MirrorServer(_s);
        // Refresh touches UI elements, so it is posted to the dispatcher rather than run on the
        // thread that raises the event.
        _server.StateChanged += () => Dispatcher.BeginInvoke(Refresh);
        // Not marshalled here; OnFrame takes the lock itself and posts Draw.
        _server.FrameReady += OnFrame;
        // If the port can't be opened, the window still opens and the status card keeps showing the
        // exception message; Refresh leaves it there.
        try { _server.Start(); }
        catch (Exception ex) { _portError = ex.Message; StatusShort.Text = "Can't open the network port"; StatusSub.Text = ex.Message; StatusDot.Fill = B("Bad"); }

        // Acts as a one-shot timer: it stops itself and fades the bar only if the window is still
        // fullscreen.
        _hideBar.Tick += (_, _) => { _hideBar.Stop(); if (_full) Fade(Bar, 0); };

        PreviewKeyDown += OnKey;

        StateChanged += (_, _) =>
            MaxGlyph.Data = Geometry.Parse(WindowState == WindowState.Maximized ? "M2,0 H10 V8 M0,2 H8 V10 H0 Z" : "M0,0 H10 V10 H0 Z");
        // Cancelling the close keeps the window object and the server alive; the app stays in the
        // tray until Quit runs.
        Closing += (_, e) => { if (!_quitting) { e.Cancel = true; Hide(); } };
        // Runs only on a real close; it disposes the server and hides the tray icon so no dead
        // icon is left behind.
        Closed += (_, _) =>
        {
            _server.Dispose();
            if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
        };

        SetupTray();
        LoadSettings();
        ShowCode();
        Topmost = _s.KeepOnTop;
        Refresh();

        // The start-with-Windows setting is applied again on every launch, not only when it
        // changes.
        AutoStart.Apply(_s.StartWithWindows);
    }

    void SetupTray()
    {
        // If the icon resource is missing, the tray falls back to the stock application icon.
        var iconRes = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/app.ico"));
        _tray = new forms.NotifyIcon
        {
            Icon = iconRes != null ? new drawing.Icon(iconRes.Stream, 32, 32) : drawing.SystemIcons.Application,
            Text = "MirrorDesk",
            Visible = true,
            ContextMenuStrip = new forms.ContextMenuStrip(),
        };
        _tray.ContextMenuStrip.Items.Add("Open MirrorDesk", null, (_, _) => ShowMain());
        _tray.ContextMenuStrip.Items.Add("Quit", null, (_, _) => Quit());
        _tray.MouseClick += (_, e) => { if (e.Button == forms.MouseButtons.Left) ShowMain(); };
    }

    /// <summary>
    /// Brings the window back after it was hidden to the tray or minimized.
    /// </summary>
    void ShowMain()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    void Quit()
    {
        // Must be set before Close, or the Closing handler would cancel the close and only hide
        // the window.
        _quitting = true;
        Close();
        Application.Current.Shutdown();
    }

    // ---------------- pages -------------------------------------------

    void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the XAML is still loading, before the page fields are assigned,
        // so this exits early then.
        if (PageMirror == null) return;
        PageMirror.Visibility = NavMirror.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PagePhones.Visibility = NavPhones.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageSettings.Visibility = NavSettings.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // The phone list is rebuilt each time its page is opened, so it reflects pairings made
        // since it was last shown.
        if (NavPhones.IsChecked == true) LoadPhones();
        // The stage is visible only on the Mirror page, so switching pages has to recompute it.
        Refresh();
    }

    void ShowCode()
    {
        // Splits the code after its third character, for example "123456" becomes "123 456"; the
        // code needs at least three characters.
        CodeText.Text = _s.PairCode[..3] + " " + _s.PairCode[3..];
        PcNameText.Text = "This PC shows as “" + _s.DeviceName + "” on your phone";
        var ip = LocalAddress();
        IpHint.Text = ip == null ? "" : $"PC not showing up on the phone? Tap Add a PC by IP address there and type {ip}.";
    }

    /// The IPv4 address of the first running adapter that has a gateway;
    /// loopback, tunnel and gateway-less adapters are skipped.
    static string? LocalAddress()
    {
        // Returns the first IPv4 address found, following the order the system lists the adapters
        // in; IPv6 addresses are skipped.
        foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up
                || nic.NetworkInterfaceType is System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                                            or System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
                continue;
            var props = nic.GetIPProperties();
            if (props.GatewayAddresses.Count == 0) continue;
            foreach (var a in props.UnicastAddresses)
                if (a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) return a.Address.ToString();
        }
        return null;
    }

    void Refresh()
    {
        bool live = _server.State == Net.MirrorState.Connected;
        bool onMirror = NavMirror.IsChecked == true;

        // The video stage replaces the scrolling pages only while a phone is connected and the
        // Mirror page is selected.
        Stage.Visibility = live && onMirror ? Visibility.Visible : Visibility.Collapsed;
        Scroll.Visibility = live && onMirror ? Visibility.Collapsed : Visibility.Visible;
        Art.Visibility = Scroll.Visibility;

        // A light fixed colour for the caption glyphs while they sit over the video stage, and the
        // theme ink colour otherwise.
        var ink = live && onMirror ? new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1)) : B("Ink2");
        MaxGlyph.Stroke = CloseGlyph.Stroke = MinGlyph.Stroke = ink;

        if (live)
        {
            StatusDot.Fill = B("Ok");
            StatusShort.Text = "Showing " + _server.PhoneName;
            StatusSub.Text = $"{_server.VideoWidth}×{_server.VideoHeight}, {_server.Fps:0} fps";
            BarName.Text = _server.PhoneName;
            BarInfo.Text = $"{_server.VideoWidth}×{_server.VideoHeight}  ·  {_server.Fps:0} fps  ·  {_server.Mbps:0.0} Mbps";
            Title = "MirrorDesk: " + _server.PhoneName;
            if (_tray != null) _tray.Text = "MirrorDesk: showing " + Trim(_server.PhoneName, 40);
            PinBtn.Tag = Topmost ? "on" : null;
        }
        else
        {
            // Leaving fullscreen first restores the sidebar and caption for the waiting view.
            if (_full) ToggleFull();
            // Dropping the bitmap makes the next connection build a new one, and leaves Shot_Click
            // with nothing to save.
            lock (_frameGate) { _bmp = null; Screen.Source = null; }
            Title = "MirrorDesk";
            if (_tray != null) _tray.Text = "MirrorDesk: waiting for your phone";
            // With no open port no phone can come, so the port error is not replaced.
            if (_portError == null)
            {
                StatusDot.Fill = B("Warn");
                StatusShort.Text = "Waiting for your phone";
                // Shows the last disconnect reason if there was one, otherwise the pairing code,
                // split the same way as in ShowCode.
                StatusSub.Text = _server.LastError != null ? "Last time: " + _server.LastError : "Code " + _s.PairCode[..3] + " " + _s.PairCode[3..];
            }
            WaitText.Text = _server.LastError != null ? "Disconnected: " + _server.LastError : "Waiting for your phone";
            ShowCode();
        }
    }

    /// <summary>
    /// Cuts text to at most n characters to keep the tray tooltip short; a 50-character phone name
    /// keeps its first 40.
    /// </summary>
    static string Trim(string s, int n) => s.Length <= n ? s : s[..n];

    // ---------------- pixels ------------------------------------------

    void OnFrame(byte[] bgra, int w, int h)
    {
        lock (_frameGate)
        {
            // The buffer is reused while the frame size in bytes stays the same, and replaced when
            // it changes.
            if (_pending == null || _pending.Length != bgra.Length) _pending = new byte[bgra.Length];
            // The pixels are copied, so the frame painted later does not depend on the caller's
            // array after OnFrame returns.
            Buffer.BlockCopy(bgra, 0, _pending, 0, bgra.Length);
            _pw = w; _ph = h;
            // A Draw is already posted and will read _pending when it runs, so this newer frame
            // replaces the older one without another post.
            if (_queued) return;
            _queued = true;
        }
        // Posted outside the lock at Render priority; Draw takes the lock again when it runs.
        Dispatcher.BeginInvoke(DispatcherPriority.Render, Draw);
    }

    void Draw()
    {
        lock (_frameGate)
        {
            // Cleared first, so any frame arriving after this point posts a new Draw.
            _queued = false;
            // Frames that arrive after a disconnect are dropped, which keeps Refresh's cleared
            // screen blank.
            if (_pending == null || _server.State != Net.MirrorState.Connected) return;
            // The bitmap is rebuilt and Screen re-pointed whenever the frame size changes, for
            // example when the phone rotates.
            if (_bmp == null || _bmp.PixelWidth != _pw || _bmp.PixelHeight != _ph)
            {
                _bmp = new WriteableBitmap(_pw, _ph, 96, 96, PixelFormats.Bgra32, null);
                Screen.Source = _bmp;
            }
            // The stride is four bytes per pixel for Bgra32, so a 1080-pixel-wide frame has 4320
            // bytes per row.
            _bmp.WritePixels(new Int32Rect(0, 0, _pw, _ph), _pending, _pw * 4, 0);
        }
    }

    // ---------------- fullscreen --------------------------------------

    void ToggleFull()
    {
        _full = !_full;
        if (_full)
        {
            _prevState = WindowState;
            SideCol.Width = new GridLength(0);
            Sidebar.Visibility = Visibility.Collapsed;
            Caption.Visibility = Visibility.Collapsed;
            ScreenFrame.Margin = new Thickness(0);
            ScreenFrame.CornerRadius = new CornerRadius(0);
            ScreenClip.CornerRadius = new CornerRadius(0);
            ScreenFrame.BorderThickness = new Thickness(0);
            // Setting Normal first makes sure maximizing takes effect even if the window was
            // already maximized.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
            FullGlyph.Data = Geometry.Parse("M5,1 V5 H1 M13,5 H9 V1 M9,13 V9 H13 M1,9 H5 V13");
            _hideBar.Start();
        }
        else
        {
            // Restores the windowed chrome from fixed values; they are not read back from the
            // XAML, so a layout change there needs the same numbers here.
            SideCol.Width = new GridLength(248);
            Sidebar.Visibility = Visibility.Visible;
            Caption.Visibility = Visibility.Visible;
            ScreenFrame.Margin = new Thickness(40, 108, 40, 36);
            ScreenFrame.CornerRadius = new CornerRadius(18);
            ScreenClip.CornerRadius = new CornerRadius(16);
            ScreenFrame.BorderThickness = new Thickness(1.5);
            WindowState = _prevState;
            FullGlyph.Data = Geometry.Parse("M1,5 V1 H5 M9,1 H13 V5 M13,9 V13 H9 M5,13 H1 V9");
            _hideBar.Stop();
            Fade(Bar, 1);
        }
    }

    /// <summary>
    /// Animates from the current opacity over 220 ms; a new animation on the same element replaces
    /// the running one.
    /// </summary>
    static void Fade(UIElement e, double to)
        => e.BeginAnimation(OpacityProperty, new DoubleAnimation(to, TimeSpan.FromMilliseconds(220)));

    void Stage_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_full) return;
        if (Bar.Opacity < 1) Fade(Bar, 1);
        _hideBar.Stop();
        // Restarting the timer pushes the hide back to 2.5 seconds after this move.
        _hideBar.Start();
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        // The shortcuts only work while a phone is connected.
        if (_server.State != Net.MirrorState.Connected) return;
        // F11 toggles fullscreen both ways, while Escape only leaves it.
        if (e.Key == Key.F11 || (e.Key == Key.Escape && _full)) { ToggleFull(); e.Handled = true; }
        else if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
        { Shot_Click(this, new RoutedEventArgs()); e.Handled = true; }
    }

    void Full_Click(object sender, RoutedEventArgs e) => ToggleFull();
    void Disconnect_Click(object sender, RoutedEventArgs e) => _server.Disconnect();
    void Screen_MouseDown(object sender, MouseButtonEventArgs e) { if (e.ClickCount == 2) ToggleFull(); }

    void Pin_Click(object sender, RoutedEventArgs e)
    {
        Topmost = !Topmost;
        // The change is saved immediately, and the settings checkbox is kept in step with it.
        _s.KeepOnTop = Topmost; _s.Save();
        PinBtn.Tag = Topmost ? "on" : null;
        SetTop.IsChecked = Topmost;
        ShowToast(Topmost ? "This window stays on top" : "This window no longer stays on top");
    }

    // ---------------- screenshot --------------------------------------

    string ShotDir => string.IsNullOrWhiteSpace(_s.SaveFolder)
        ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "MirrorDesk")
        : _s.SaveFolder;

    void Shot_Click(object sender, RoutedEventArgs e)
    {
        BitmapSource? snap;
        // The clone is taken under the lock so Draw cannot write pixels during the copy; encoding
        // and saving then happen outside it.
        lock (_frameGate) snap = _bmp?.Clone();
        if (snap == null) return;
        try
        {
            System.IO.Directory.CreateDirectory(ShotDir);
            // Names the file after the phone with unsafe characters removed, plus a timestamp that
            // uses dots because colons are not allowed in file names.
            var path = System.IO.Path.Combine(ShotDir, $"{Safe(_server.PhoneName)} {DateTime.Now:yyyy-MM-dd HH.mm.ss}.png");
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(snap));
            using (var fs = System.IO.File.Create(path)) enc.Save(fs);
            // The image goes to the clipboard only after the file has been written; a failure in
            // either step shows the error toast.
            Clipboard.SetImage(snap);
            ShowToast("Saved to Pictures\\MirrorDesk and copied");
        }
        catch (Exception ex) { ShowToast("Couldn't save the picture: " + ex.Message); }
    }

    /// <summary>
    /// Replaces each character that is invalid in file names with an underscore, so "A/B" becomes
    /// "A_B".
    /// </summary>
    static string Safe(string s) => new(s.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

    void ShowToast(string text)
    {
        ToastText.Text = text;
        // The toast fades in over 160 ms, stays fully visible until 1.9 s, then fades out by 2.2
        // s.
        var a = new DoubleAnimationUsingKeyFrames();
        a.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(160))));
        a.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1900))));
        a.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2200))));
        Toast.BeginAnimation(OpacityProperty, a);
    }

    // ---------------- phones ------------------------------------------

    void CopyCode_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard errors are ignored here; copying the code is best effort.
        try { Clipboard.SetText(_s.PairCode); } catch { }
    }

    void NewCode_Click(object sender, RoutedEventArgs e)
    {
        _s.PairCode = Settings.NewCode();
        _s.Save();
        ShowCode();
        // Refresh also shows the pairing code in the waiting status line, so it needs to run after
        // the new code is set.
        Refresh();
    }

    void LoadPhones()
    {
        PhoneList.Children.Clear();
        // Sessions change the list on their own threads, so it is copied under its lock.
        PairedPhone[] phones;
        // The list is copied under its lock with the most recently used phone first, and the rows
        // are built outside the lock.
        lock (_s.Phones) phones = _s.Phones.OrderByDescending(p => p.LastSeen).ToArray();
        PhonesEmpty.Visibility = phones.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var p in phones)
        {
            var forget = new Button { Content = "Forget", Style = (Style)FindResource("Ghost"), VerticalAlignment = VerticalAlignment.Center };
            // The id is copied into a local so that each Forget button acts on its own phone.
            var id = p.Id;
            forget.Click += (_, _) => { _server.Forget(id); LoadPhones(); };

            var pin = new Border
            {
                Width = 44, Height = 44, CornerRadius = new CornerRadius(12),
                Background = (Brush)FindResource("TintFill"),
                BorderBrush = (Brush)FindResource("AccentDiag"), BorderThickness = new Thickness(1),
                Child = new System.Windows.Shapes.Path
                {
                    Width = 14, Height = 22, Stretch = Stretch.Uniform,
                    Stroke = (Brush)FindResource("Accent"), StrokeThickness = 1.6,
                    Data = Geometry.Parse("M5,1.5 H13 V18.5 H5 Z M8,16 H10"),
                },
            };
            var text = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = p.Name, FontSize = 15, FontWeight = FontWeights.SemiBold });
            text.Children.Add(new TextBlock
            {
                Text = $"Paired {p.Since:d MMM yyyy}" + (p.LastSeen > DateTime.MinValue ? "  ·  last used " + Ago(p.LastSeen) : ""),
                Style = (Style)FindResource("Tiny"), Margin = new Thickness(0, 3, 0, 0),
            });

            var row = new DockPanel();
            DockPanel.SetDock(forget, Dock.Right);
            // The Forget button is added first because it is docked right; the last child, the
            // text, fills the space that is left.
            row.Children.Add(forget); row.Children.Add(pin); row.Children.Add(text);

            PhoneList.Children.Add(new Border
            {
                Style = (Style)FindResource("Card"), Padding = new Thickness(18, 14, 18, 14),
                Margin = new Thickness(0, 0, 0, 10), Child = row,
            });
        }
    }

    static string Ago(DateTime t)
    {
        var d = DateTime.Now - t;
        // Under 2 minutes gives "just now", under an hour whole minutes (45 gives "45 minutes
        // ago"), under a day whole hours, and older times a day and month; a time in the future
        // also counts as "just now".
        return d.TotalMinutes < 2 ? "just now" : d.TotalHours < 1 ? $"{(int)d.TotalMinutes} minutes ago" : d.TotalDays < 1 ? $"{(int)d.TotalHours} hours ago" : $"{t:d MMM}";
    }

    // ---------------- settings ----------------------------------------

    void LoadSettings()
    {
        _loading = true;
        SetName.Text = _s.DeviceName;
        SetTop.IsChecked = _s.KeepOnTop;
        SetStartup.IsChecked = _s.StartWithWindows;
        ShotFolder.Text = ShotDir;
        _loading = false;
    }

    void Setting_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Every checkbox is written back together, whichever one raised the event.
        _s.KeepOnTop = SetTop.IsChecked == true;
        Topmost      = _s.KeepOnTop;
        _s.StartWithWindows = SetStartup.IsChecked == true;
        // The auto-start change takes effect right away, not only at the next launch.
        AutoStart.Apply(_s.StartWithWindows);
        _s.Save();
    }

    void SetName_LostFocus(object sender, RoutedEventArgs e)
    {
        var name = SetName.Text.Trim();
        // An empty or unchanged name puts the saved name back in the box and saves nothing.
        if (name.Length == 0 || name == _s.DeviceName) { SetName.Text = _s.DeviceName; return; }
        _s.DeviceName = name; _s.Save();
        ShowCode();
    }

    void OpenShots_Click(object sender, RoutedEventArgs e)
    {
        // The folder is created first so that opening it works even before any screenshot has been
        // taken.
        System.IO.Directory.CreateDirectory(ShotDir);
        Process.Start(new ProcessStartInfo(ShotDir) { UseShellExecute = true });
    }

    void OpenLogs_Click(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo(Settings.Dir) { UseShellExecute = true });

    void Min_Click(object sender, RoutedEventArgs e)   => WindowState = WindowState.Minimized;
    void Max_Click(object sender, RoutedEventArgs e)   => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    /// <summary>
    /// Goes through the Closing handler, so this hides the window to the tray and does not quit.
    /// </summary>
    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
