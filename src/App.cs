using System;
using System.Linq;
using System.Threading;
using System.Windows;

namespace MirrorDesk;

public partial class App : Application {
    /// <summary>
    /// The static field keeps the mutex handle, and with it the single-instance claim, alive for
    /// the whole process.
    /// </summary>
    static Mutex? _single;

    protected override void OnStartup(StartupEventArgs e) {
        // Pin everything to en-US so formatting doesn't depend on the user's locale.
        var culture = new System.Globalization.CultureInfo("en-US");
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
        // OverrideMetadata may run only once per type, so this must stay in startup.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement), new FrameworkPropertyMetadata(
                System.Windows.Markup.XmlLanguage.GetLanguage("en-US")));
        base.OnStartup(e);
        // Single instance: a second launch signals the first rather than running.
        _single = new Mutex(true, @"Local\MirrorDesk-single", out bool first);
        if (!first) {
            try {
                // The first instance creates this event only after taking the mutex, so opening it
                // can briefly fail; this launch then just exits.
                using var ev = EventWaitHandle.OpenExisting(@"Local\MirrorDesk-show");
                ev.Set();
            } catch { }
            Shutdown();
            return;
        }
        var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\MirrorDesk-show");
        var w = new MainWindow();
        MainWindow = w;
        // Runs as a background thread so it never keeps the process alive. Window calls go through
        // the Dispatcher because w belongs to the UI thread.
        new Thread(() => {
            while (show.WaitOne())
                Dispatcher.BeginInvoke(new Action(() => { w.Show(); w.WindowState = WindowState.Normal; w.Activate(); }));
        }) { IsBackground = true, Name = "show-signal" }.Start();
        // Launched with --tray (at login) the window stays hidden; otherwise show it.
        if (!e.Args.Contains("--tray")) w.Show();
    }
}
