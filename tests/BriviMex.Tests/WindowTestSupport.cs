using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using BriviMex.App;
using BriviMex.Shared;
using BriviMex.Shell;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(BriviMex.Tests.WindowTestSupport))]

namespace BriviMex.Tests;

/// <summary>
/// For [AvaloniaFact] window tests: the real App, headless; one temporary folder per test holds
/// the settings, templates, emergency copies and vaults. Dispose closes the windows and the folder.
/// </summary>
public sealed class WindowTestSupport : IDisposable
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<BriviMex.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public readonly string Dir = Path.Combine(Path.GetTempPath(), "bmx-win-" + Guid.NewGuid().ToString("N"));
    public string SettingsPath => Path.Combine(Dir, "settings.json");
    private readonly List<MainWindow> m_lWindows = new List<MainWindow>();

    public WindowTestSupport() => Directory.CreateDirectory(Dir);

    /// <summary>
    /// A shown window on the temporary folder. The settings file is written first when missing,
    /// so the user's own settings never reach a test.
    /// </summary>
    public MainWindow Open(string strLang = "es", string strTheme = "dark")
    {
        if (!File.Exists(SettingsPath))
            UiSettingsStore.Save(new UiSettings { Language = strLang, Theme = strTheme }, SettingsPath);
        var w = new MainWindow
        {
            SettingsFilePath = SettingsPath,
            CustomTemplatesFilePath = Path.Combine(Dir, "templates.json"),
            EmergencyRecoveryDirectory = Path.Combine(Dir, "emergency")
        };
        w.ReloadUiSettings();
        w.ReloadCustomTemplates();
        m_lWindows.Add(w);
        w.Show();
        return w;
    }

    /// <summary>A vault made (and filled, when asked) through the session, closed again; returns its path.</summary>
    public string CreateVault(string strPw, string strName = "boveda.kdbx", Action<VaultSession> fill = null)
    {
        string strPath = Path.Combine(Dir, strName);
        var s = new VaultSession();
        Assert.Equal(VaultSaveOutcome.Saved, s.Create(strPath, Encoding.UTF8.GetBytes(strPw), null).Outcome);
        if (fill != null)
        {
            fill(s);
            Assert.Equal(VaultSaveOutcome.Saved, s.Save(null).Outcome);
        }
        s.Close();
        return strPath;
    }

    /// <summary>A window unlocked on a new vault through the unlock view.</summary>
    public MainWindow Unlocked(string strPw, out string strPath) => UnlockedOn(strPath = CreateVault(strPw), strPw);

    /// <summary>A new window unlocked on the vault at strPath through the unlock view.</summary>
    public MainWindow UnlockedOn(string strPath, string strPw)
    {
        MainWindow w = Open();
        w.SetDatabasePath(strPath);
        Unlock(w, strPw);
        return w;
    }

    public static void Unlock(Window w, string strPw)
    {
        Type(Find<Control>(w, "PwBox"), strPw);
        Click(Find<Button>(w, "UnlockBtn"));
        Until(() => Shown(w, "VaultView"), "vault view");
    }

    /// <summary>An unsaved change made through the entry editor.</summary>
    public static void AddEntry(Window w, string strTitle)
    {
        Click(Find<Button>(w, "NewEntryBtn"));
        Find<TextBox>(w, "EditTitleBox").Text = strTitle;
        Click(Find<Button>(w, "SaveEntryFormBtn"));
        Assert.True(Shown(w, "UnsavedBadge"));
    }

    /// <summary>Titles in a vault on disk, read through a fresh session.</summary>
    public static string[] TitlesOnDisk(string strPath, string strPw)
    {
        var s = new VaultSession();
        Assert.True(s.TryOpen(strPath, Encoding.UTF8.GetBytes(strPw), null).Opened);
        try { return s.GetEntries().Select(e => e.Title).ToArray(); }
        finally { s.Close(); }
    }

    public static T Find<T>(Window w, string strName) where T : Control =>
        w.FindControl<T>(strName) ?? throw new InvalidOperationException("No control named " + strName);

    public static bool Shown(Window w, string strName) => Find<Control>(w, strName).IsVisible;

    public static string Text(Window w, string strName) => Find<TextBlock>(w, strName).Text;

    /// <summary>For the few buttons the layout leaves unnamed.</summary>
    public static Button ByContent(Window w, string strContent) =>
        w.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, strContent));

    public static void Click(Button b)
    {
        Assert.True(b.IsEffectivelyEnabled, "button disabled: " + (b.Name ?? b.Content));
        b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Text input as a keyboard sends it; works for SecretBox as for TextBox.</summary>
    public static void Type(Control c, string str) =>
        c.RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Text = str });

    /// <summary>
    /// Runs the UI thread's loop (session results and timers arrive there) until the condition
    /// holds; a nested frame, so timers such as the idle lock fire too.
    /// </summary>
    public static void Until(Func<bool> cond, string strWhat, int nMs = 20000)
    {
        DateTime dtEnd = DateTime.UtcNow.AddMilliseconds(nMs);
        var frame = new DispatcherFrame();
        var tm = new DispatcherTimer(TimeSpan.FromMilliseconds(10), DispatcherPriority.Background,
            (a, b) => frame.Continue = !cond() && DateTime.UtcNow < dtEnd);
        tm.Start();
        Dispatcher.UIThread.PushFrame(frame);
        tm.Stop();
        Assert.True(cond(), "timed out waiting for " + strWhat);
    }

    public void Dispose()
    {
        foreach (MainWindow w in m_lWindows)
        {
            if (w.IsVisible) w.ForceClose();
            Until(() => !w.IsSessionOpen, "session closed");
        }
        Directory.Delete(Dir, true);
    }
}
