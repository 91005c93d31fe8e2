/*
 * Drives the real App and MainWindow headlessly and checks both what the window shows and what
 * reaches the vault file and the settings file. Each test gets windows, vaults and a settings path
 * from its own WindowTestSupport instance in m_t. The statically imported helpers find controls by
 * name or caption, type, click, and wait through Until on steps whose result comes later.
 * TitlesOnDisk is handed the path and the password for every on-disk check.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Styling;
using BriviMex.App;
using BriviMex.Shared;
using Xunit;
using static BriviMex.Tests.WindowTestSupport;

namespace BriviMex.Tests;

/// <summary>Issue 7's jobs through the real App and MainWindow: start, create, unlock, lock, close, language, theme, About.</summary>
public sealed class AppWindowTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so no two tests share this fixture,
    /// its directory or its settings file.
    /// </summary>
    private readonly WindowTestSupport m_t = new WindowTestSupport();

    public void Dispose() => m_t.Dispose();

    [AvaloniaFact]
    public void StartOpensOnUnlockViewInSettingsLanguageAndThemeWithCommandLinePath()
    {
        // As Program starts it: App with a desktop lifetime and the path as first argument.
        using (var lt = new ClassicDesktopStyleApplicationLifetime { Args = new[] { "/datos/boveda.kdbx" } })
        {
            // Builds App with a desktop lifetime and calls OnFrameworkInitializationCompleted to
            // start it as Program does; the using block disposes that lifetime before the fixture
            // opens the next window.
            new BriviMex.App.App { ApplicationLifetime = lt }.OnFrameworkInitializationCompleted();
            Assert.Equal("/datos/boveda.kdbx", Find<TextBox>(lt.MainWindow, "PathBox").Text);
        }

        // Opened with explicit "en" and "light", so the English browse caption and the Light
        // variant show that both values reach the UI.
        MainWindow w = m_t.Open("en", "light");
        Assert.True(Shown(w, "UnlockView"));
        Assert.False(Shown(w, "CreateView") || Shown(w, "VaultView") || Shown(w, "AboutOverlay"));
        Assert.Equal(UiStrings.Get("unlock.browse", "en"), Find<Button>(w, "BrowseDbBtn").Content);
        Assert.Equal(ThemeVariant.Light, Application.Current.ActualThemeVariant);
    }

    [AvaloniaFact]
    public void CreateRefusesDifferentPasswordsThenCreatesAndOpens()
    {
        MainWindow w = m_t.Open();
        // The default Open shows Spanish, which is why the button is found by its Spanish caption.
        Click(ByContent(w, "Crear base nueva…"));
        Until(() => Shown(w, "CreateView"), "create view");
        string strPath = Path.Combine(m_t.Dir, "nueva.kdbx");
        Find<TextBox>(w, "NewPathBox").Text = strPath;
        Type(Find<Control>(w, "NewPwBox"), "una-clave");
        Type(Find<Control>(w, "NewPwConfirmBox"), "otra-clave");
        Click(Find<Button>(w, "CreateBtn"));
        Assert.Equal("Las contraseñas no coinciden; escríbalas de nuevo.", Text(w, "CreateErrorText"));
        Assert.True(Shown(w, "CreateErrorText"));
        // A password mismatch shows the error and creates no file at the chosen path.
        Assert.False(File.Exists(strPath));

        Type(Find<Control>(w, "NewPwBox"), "una-clave");
        Type(Find<Control>(w, "NewPwConfirmBox"), "una-clave");
        Click(Find<Button>(w, "CreateBtn"));
        Until(() => Shown(w, "VaultView"), "vault view");
        Assert.True(w.IsSessionOpen);
        // The file opens with the password typed twice.
        Assert.Empty(TitlesOnDisk(strPath, "una-clave"));
    }

    [AvaloniaFact]
    public void UnlockSaysWrongKeyThenOpensWithTheRightOne()
    {
        string strPath = m_t.CreateVault("correcta");
        MainWindow w = m_t.Open();
        // SetDatabasePath fills in the vault created above without going through the file picker.
        w.SetDatabasePath(strPath);
        Type(Find<Control>(w, "PwBox"), "incorrecta");
        Click(Find<Button>(w, "UnlockBtn"));
        Until(() => Shown(w, "ErrorText"), "error text");
        Assert.Equal("Clave incorrecta.", Text(w, "ErrorText"));
        // After a wrong key the session must end up closed, and the vault view must not appear.
        Until(() => !w.IsSessionOpen, "failed open closed");
        Assert.False(Shown(w, "VaultView"));

        Unlock(w, "correcta");
    }

    [AvaloniaFact]
    public void ManualLockPromptsForUnsavedChangesAndSavesBeforeLocking()
    {
        MainWindow w = m_t.Unlocked("clave", out string strPath);
        AddEntry(w, "Banco");

        // Ctrl+L reaches the same lock as LockBtn; with unsaved changes it only raises the prompt,
        // and Cancel keeps the vault open.
        w.KeyPress(Key.L, RawInputModifiers.Control, PhysicalKey.L, "l");
        Assert.True(Shown(w, "UnsavedClosePanel"));
        Assert.Contains("bloquear", Text(w, "UnsavedCloseText"));
        Click(Find<Button>(w, "UnsavedCancelBtn"));
        Assert.False(Shown(w, "UnsavedClosePanel"));
        Assert.True(Shown(w, "VaultView") && w.IsSessionOpen);

        Click(Find<Button>(w, "LockBtn"));
        Click(Find<Button>(w, "UnsavedSaveBtn"));
        // Choosing Save writes the file before locking, and the path stays in PathBox for the next
        // unlock.
        Until(() => !w.IsSessionOpen && Shown(w, "UnlockView"), "locked");
        Assert.Equal(strPath, Find<TextBox>(w, "PathBox").Text);
        Assert.Equal(new[] { "Banco" }, TitlesOnDisk(strPath, "clave"));

        // A lock pressed while a save runs waits for it, then asks about the draft still open.
        Unlock(w, "clave");
        AddEntry(w, "Caja");
        Click(Find<Button>(w, "NewEntryBtn"));
        Find<TextBox>(w, "EditTitleBox").Text = "Borrador";
        Click(Find<Button>(w, "SaveVaultBtn"));
        w.KeyPress(Key.L, RawInputModifiers.Control, PhysicalKey.L, "l");
        Until(() => Shown(w, "UnsavedClosePanel") || !w.IsSessionOpen, "prompt or lock");
        // The draft titled Borrador is not written by the save, so the disk holds only Banco and
        // Caja, and the lock stops at the prompt with the editor still shown.
        Assert.True(w.IsSessionOpen && Shown(w, "EntryEditView"));
        Assert.Equal(new[] { "Banco", "Caja" }, TitlesOnDisk(strPath, "clave"));
    }

    [AvaloniaFact]
    public void IdleAutoLockSavesChangesToDisk()
    {
        MainWindow w = m_t.Unlocked("clave", out string strPath);
        AddEntry(w, "Correo");
        // Cutting the idle delay to 300 ms makes the auto-lock fire inside the test; it saves the
        // entry instead of asking.
        w.IdleLockDelay = TimeSpan.FromMilliseconds(300);
        Until(() => !w.IsSessionOpen && Shown(w, "UnlockView"), "auto-lock");
        Assert.Equal("Bloqueo automático: cambios guardados automáticamente en la base.", Text(w, "ErrorText"));
        Assert.Equal(new[] { "Correo" }, TitlesOnDisk(strPath, "clave"));
    }

    [AvaloniaFact]
    public void CloseWithUnsavedChangesPromptsAndDiscardCloses()
    {
        MainWindow w = m_t.Unlocked("clave", out string strPath);
        AddEntry(w, "Borrador");
        w.Close();
        // Close is held back while the unsaved prompt is up, so the window stays visible.
        Assert.True(w.IsVisible);
        Assert.True(Shown(w, "UnsavedClosePanel"));
        Assert.Contains("cerrar", Text(w, "UnsavedCloseText"));

        Click(Find<Button>(w, "UnsavedDiscardBtn"));
        Until(() => !w.IsVisible && !w.IsSessionOpen, "closed");
        // Discard closes without saving, so the file still holds no entries.
        Assert.Empty(TitlesOnDisk(strPath, "clave"));
    }

    [AvaloniaFact]
    public void LanguageAndThemeTogglesAreKeptInSettings()
    {
        MainWindow w = m_t.Open();
        Button btnLock = Find<Button>(w, "LockBtn");
        Assert.Equal("Bloquear", btnLock.Content);
        Click(ByContent(w, "ES / EN"));
        // The same btnLock instance changes caption, so the text updates in place, and the
        // settings file already holds "en".
        Assert.Equal(UiStrings.Get("toolbar.lock", "en"), btnLock.Content);
        Assert.Equal("en", UiSettingsStore.Load(m_t.SettingsPath).Language);

        // Keeps the Panel resource from the dark theme so the string forms can show it changes
        // after the toggle.
        object brPanelDark = Application.Current.FindResource("Panel");
        Click(Find<Button>(w, "ThemeToggleBtn"));
        Assert.Equal(ThemeVariant.Light, Application.Current.ActualThemeVariant);
        Assert.NotEqual(brPanelDark.ToString(), Application.Current.FindResource("Panel").ToString());
        Assert.Equal("light", UiSettingsStore.Load(m_t.SettingsPath).Theme);

        // The next start reads both back.
        MainWindow w2 = m_t.Open();
        Assert.Equal("en", w2.CurrentLanguage);
        Assert.Equal("light", w2.CurrentTheme);
        Click(ByContent(w2, "ES / EN"));
        Click(Find<Button>(w2, "ThemeToggleBtn"));
        // Toggling both back restores Spanish and Dark, and both values are written to the
        // settings file again.
        Assert.Equal("Bloquear", Find<Button>(w2, "LockBtn").Content);
        Assert.Equal(ThemeVariant.Dark, Application.Current.ActualThemeVariant);
        UiSettings s = UiSettingsStore.Load(m_t.SettingsPath);
        Assert.Equal(("es", "dark"), (s.Language, s.Theme));
    }

    [AvaloniaFact]
    public void AboutShowsNoticeAndThirdPartyNotices()
    {
        MainWindow w = m_t.Open();
        Click(Find<Button>(w, "UnlockAboutBtn"));
        Assert.True(Shown(w, "AboutOverlay"));
        TextBox tbNotices = Find<TextBox>(w, "AboutNoticesBox");
        Assert.Contains("GPL-3.0-or-later", tbNotices.Text);
        Assert.Contains("stubs/KeePassLib", tbNotices.Text);

        // The third-party notices go into the same box as the notice, so the package table appears
        // in tbNotices.Text.
        Click(Find<Button>(w, "AboutLoadThirdPartyBtn"));
        Assert.Contains("Microsoft.Win32.SystemEvents", tbNotices.Text);
        Assert.Contains("| Avalonia, Avalonia.Desktop, Avalonia.Themes.Fluent | 11.3.23 | MIT |", tbNotices.Text);
        Click(Find<Button>(w, "CloseAboutBtn"));
        Assert.False(Shown(w, "AboutOverlay"));
    }
}
