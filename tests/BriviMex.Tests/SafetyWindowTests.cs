/*
 * Exercises the main window's saving and safety features end to end. These are saving by button
 * and by Ctrl+S, and the prompt when the vault file changed on disk, where the user can save a
 * copy, cancel or overwrite. They also include read-only mode for a second window on the same
 * file, changing the master key with a purge of old backups, and the idle auto-lock with its
 * emergency file and in-memory fallbacks. Outside changes are made by copying a fresh vault, with
 * the same password, over the file. Results are read back from disk with TitlesOnDisk, and since
 * saves and locks complete asynchronously, most checks first wait with Until.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using BriviMex.App;
using BriviMex.Shell;
using Xunit;
using static BriviMex.Tests.WindowTestSupport;

namespace BriviMex.Tests;

/// <summary>Issue 9's saving and safety jobs A13 to A16 through the real window.</summary>
public sealed class SafetyWindowTests : IDisposable
{
    private readonly WindowTestSupport m_t = new WindowTestSupport();

    public void Dispose() => m_t.Dispose();

    /// <summary>Another program writes a different vault (same password) over the file.</summary>
    private void ChangeOutside(string strPath) =>
        File.Copy(m_t.CreateVault("clave", Guid.NewGuid().ToString("N") + ".kdbx"), strPath, true);

    /// <summary>
    /// The file is opened in a separate session that is closed again, so the check leaves nothing
    /// open and reports only whether the password opened it.
    /// </summary>
    private static bool Opens(string strPath, string strPw)
    {
        var s = new VaultSession();
        bool bOk = s.TryOpen(strPath, Encoding.UTF8.GetBytes(strPw), null).Opened;
        s.Close();
        return bOk;
    }

    private static void SaveAndWait(Window w, Func<bool> cond)
    {
        Click(Find<Button>(w, "SaveVaultBtn"));
        // Until waits on cond because the save result shows up asynchronously.
        Until(cond, "save result");
    }

    [AvaloniaFact]
    public void SaveCtrlSExternalChangeCopyCancelAndOverwrite()
    {
        MainWindow w = m_t.Unlocked("clave", out string strPath);
        AddEntry(w, "Uno");
        SaveAndWait(w, () => !Shown(w, "UnsavedBadge"));
        Assert.Equal("Base guardada.", Text(w, "SaveBannerText"));
        AddEntry(w, "Dos");
        // A Ctrl+S key press is simulated on the headless window, and the badge clears once the
        // save ends. The expected titles are in alphabetical order, not the order they were added.
        w.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, "s");
        Until(() => !Shown(w, "UnsavedBadge"), "Ctrl+S");
        Assert.Equal(new[] { "Dos", "Uno" }, TitlesOnDisk(strPath, "clave"));

        AddEntry(w, "Tres");
        // Tres is unsaved in memory when the file is replaced, so the next save detects the change
        // and shows the banner instead of writing.
        ChangeOutside(strPath);
        SaveAndWait(w, () => Shown(w, "ExternalChangeBanner"));
        Assert.Contains("ha cambiado en disco", Text(w, "ExternalChangeText"));
        string strCopy = Path.Combine(m_t.Dir, "copia.kdbx");
        // The override ignores its four arguments and always returns the copy path.
        w.FileSavePickerOverrideAsync = (a, b, c, d) => Task.FromResult(strCopy);
        Click(Find<Button>(w, "ExtCopyBrowseBtn"));
        Until(() => Find<TextBox>(w, "ExtCopyPathBox").Text == strCopy, "picked path");
        Click(Find<Button>(w, "ExtSaveCopyBtn"));
        Until(() => !Shown(w, "ExternalChangeBanner"), "copy saved");
        Assert.StartsWith("Copia guardada en «copia.kdbx»", Text(w, "SaveBannerText"));
        // The copy holds all three entries from memory, while the original path keeps the outside
        // vault with none.
        Assert.Equal(new[] { "Dos", "Tres", "Uno" }, TitlesOnDisk(strCopy, "clave"));
        Assert.Empty(TitlesOnDisk(strPath, "clave"));

        SaveAndWait(w, () => Shown(w, "ExternalChangeBanner"));
        // Cancelling keeps the changes in memory only: the badge stays and the file is untouched.
        Click(Find<Button>(w, "ExtCancelBtn"));
        Assert.False(Shown(w, "ExternalChangeBanner"));
        Assert.Equal("Guardado cancelado; los cambios siguen en memoria sin guardar.", Text(w, "SaveBannerText"));
        Assert.True(Shown(w, "UnsavedBadge"));
        Assert.Empty(TitlesOnDisk(strPath, "clave"));

        SaveAndWait(w, () => Shown(w, "ExternalChangeBanner"));
        // Overwriting takes two clicks, a prompt and then a confirm. The outside file is kept
        // aside as the only boveda.externo-*.kdbx file and still holds the empty outside vault,
        // while the main path gets the three entries.
        Click(Find<Button>(w, "ExtOverwritePromptBtn"));
        Click(Find<Button>(w, "ExtOverwriteConfirmBtn"));
        Until(() => !Shown(w, "UnsavedBadge"), "overwritten");
        string strAside = Assert.Single(Directory.GetFiles(m_t.Dir, "boveda.externo-*.kdbx"));
        Assert.Equal("Base sobrescrita y guardada (fichero externo apartado como «" + Path.GetFileName(strAside) + "»).",
            Text(w, "SaveBannerText"));
        Assert.Empty(TitlesOnDisk(strAside, "clave"));
        Assert.Equal(new[] { "Dos", "Tres", "Uno" }, TitlesOnDisk(strPath, "clave"));
    }

    [AvaloniaFact]
    public void SecondWindowIsReadOnlyUntilItTakesControl()
    {
        m_t.Unlocked("clave", out string strPath);
        // The first window still holds the file, so a second window on the same path opens
        // read-only with entry creation disabled.
        MainWindow w2 = m_t.UnlockedOn(strPath, "clave");
        Assert.True(Shown(w2, "ReadOnlyBanner"));
        Assert.Contains("abierta en otra sesión", Text(w2, "ReadOnlyBannerText"));
        Assert.False(Find<Button>(w2, "NewEntryBtn").IsEnabled);

        // Taking control also needs a prompt and a confirm. Afterwards the second window can save,
        // and the disk shows only Nueva because the first window saved nothing.
        Click(Find<Button>(w2, "TakeControlBtn"));
        Click(Find<Button>(w2, "TakeControlConfirmBtn"));
        Until(() => !Shown(w2, "ReadOnlyBanner"), "writable");
        Assert.StartsWith("Control tomado", Text(w2, "SaveBannerText"));
        AddEntry(w2, "Nueva");
        SaveAndWait(w2, () => !Shown(w2, "UnsavedBadge"));
        Assert.Equal(new[] { "Nueva" }, TitlesOnDisk(strPath, "clave"));
    }

    /// <summary>
    /// This fills the current, new and confirm boxes, submits, then waits for either the error text
    /// or the purge panel. It returns the check boxes of the purge candidates, each row a
    /// StackPanel, and after an error the list is empty.
    /// </summary>
    private static CheckBox[] ChangeKey(Window w, string strCur, string strNew)
    {
        Click(Find<Button>(w, "ChangeKeyBtn"));
        Type(Find<Control>(w, "CurrentMasterPwBox"), strCur);
        Type(Find<Control>(w, "NewMasterPwBox"), strNew);
        Type(Find<Control>(w, "ConfirmMasterPwBox"), strNew);
        Click(Find<Button>(w, "ConfirmChangeKeyBtn"));
        Until(() => Shown(w, "ChangeKeyErrorText") || Shown(w, "PurgeConfirmPanel"), "key change result");
        return Find<StackPanel>(w, "PurgeCandidatesList").Children
            .SelectMany(r => ((StackPanel)r).Children.OfType<CheckBox>()).ToArray();
    }

    [AvaloniaFact]
    public void ChangeMasterKeyWithPurgeAndSkip()
    {
        MainWindow w = m_t.Unlocked("vieja", out string strPath);
        AddEntry(w, "A");
        SaveAndWait(w, () => !Shown(w, "UnsavedBadge"));
        // The MCP server's rollback copy, under the old key.
        string strBak = strPath + ".bak", strRb = strPath + ".mcp-rollback.bak";
        // strBak is never written by the test, so the save itself leaves the .bak beside the
        // vault, as the candidate list later shows.
        File.Copy(strPath, strRb);

        // A wrong current password yields no candidates and shows its error in the key panel, not
        // in the save banner.
        Assert.Empty(ChangeKey(w, "mala", "nueva"));
        Assert.Equal("La contraseña maestra actual no es correcta; la clave no se ha cambiado.", Text(w, "ChangeKeyErrorText"));
        Assert.False(Shown(w, "SaveBanner"));
        Click(Find<Button>(w, "CancelChangeKeyBtn"));

        CheckBox[] vBoxes = ChangeKey(w, "vieja", "nueva");
        // Each candidate carries its file path as Tag, with the .bak first. The .bak is checked by
        // default and the rollback copy is not.
        Assert.Equal(new[] { strBak, strRb }, vBoxes.Select(c => (string)c.Tag));
        Assert.Equal(new bool?[] { true, false }, vBoxes.Select(c => c.IsChecked));
        Click(Find<Button>(w, "PurgeSkipBtn"));
        Assert.StartsWith("Purga omitida", Text(w, "SaveBannerText"));
        Assert.True(File.Exists(strBak) && File.Exists(strRb));

        // The second change, from nueva to otra, has the defaults inverted so that only the
        // rollback copy is purged.
        vBoxes = ChangeKey(w, "nueva", "otra");
        vBoxes[0].IsChecked = false;
        vBoxes[1].IsChecked = true;
        Click(Find<Button>(w, "PurgeConfirmBtn"));
        Until(() => !Shown(w, "PurgeConfirmPanel"), "purged");
        Assert.StartsWith("Purga: 1 fichero(s)", Text(w, "SaveBannerText"));
        Assert.False(File.Exists(strRb));
        // The .bak now holds the vault as it was under nueva. The vault itself opens with neither
        // earlier password, only with otra.
        Assert.True(Opens(strBak, "nueva"));
        Assert.False(Opens(strPath, "vieja") || Opens(strPath, "nueva"));
        Assert.Equal(new[] { "A" }, TitlesOnDisk(strPath, "otra"));
    }

    /// <summary>An unsaved entry, a change on disk, then the idle lock.</summary>
    private void IdleLockAfterChange(MainWindow w, string strPath, string strTitle)
    {
        AddEntry(w, strTitle);
        ChangeOutside(strPath);
        // Shortening the delay to 300 ms triggers the idle lock, and the wait ends once the
        // session is closed and the unlock view shows. The delay is then set back to 10 minutes so
        // the following steps are not locked again.
        w.IdleLockDelay = TimeSpan.FromMilliseconds(300);
        Until(() => !w.IsSessionOpen && Shown(w, "UnlockView"), "auto-lock");
        w.IdleLockDelay = TimeSpan.FromMinutes(10);
    }

    [AvaloniaFact]
    public void IdleLockCascadeEmergencyCopyThenMemoryCopyRecoveredOnReopen()
    {
        MainWindow w = m_t.Unlocked("clave", out string strPath);
        IdleLockAfterChange(w, strPath, "Urgente");
        // The lock fails to save because of the outside change and writes an encrypted emergency
        // copy instead. It is the only file in the recovery folder and opens with the vault
        // password.
        string strEmerg = Assert.Single(Directory.GetFiles(w.EmergencyRecoveryDirectory));
        Assert.Equal("Bloqueo automático: no se pudo guardar en la base; copia de emergencia cifrada en «"
            + Path.GetFileName(strEmerg) + "».", Text(w, "ErrorText"));
        Assert.Equal(new[] { "Urgente" }, TitlesOnDisk(strEmerg, "clave"));

        // The emergency folder below a regular file cannot exist: the copy stays in memory.
        w.EmergencyRecoveryDirectory = Path.Combine(strPath, "emergencia");
        Unlock(w, "clave");
        IdleLockAfterChange(w, strPath, "Memoria");
        Assert.Equal("Bloqueo automático: no se pudo escribir en disco; copia cifrada conservada en memoria"
            + " mientras no cierre BRIVIMEX.", Text(w, "ErrorText"));
        Unlock(w, "clave");
        Assert.True(Shown(w, "MemoryRecoveryBanner"));
        // On unlock the in-memory copy is offered, and saving it writes to the path prefilled in
        // this box, not to the vault file, which still holds the empty outside vault.
        string strTarget = Find<TextBox>(w, "MemoryRecoverySaveBox").Text;
        Click(Find<Button>(w, "MemoryRecoverySaveBtn"));
        Until(() => !Shown(w, "MemoryRecoveryBanner"), "memory copy saved");
        Assert.Equal("Copia recuperada de la memoria guardada en «" + Path.GetFileName(strTarget) + "».", Text(w, "SaveBannerText"));
        Assert.Equal(new[] { "Memoria" }, TitlesOnDisk(strTarget, "clave"));
        Assert.Empty(TitlesOnDisk(strPath, "clave"));

        IdleLockAfterChange(w, strPath, "Descartada");
        Unlock(w, "clave");
        // A third lock yields another memory copy. It is discarded, and after a manual lock and
        // unlock no banner returns, so discarding drops the copy.
        Click(Find<Button>(w, "MemoryRecoveryDiscardBtn"));
        Assert.False(Shown(w, "MemoryRecoveryBanner"));
        Click(Find<Button>(w, "LockBtn"));
        Until(() => !w.IsSessionOpen, "locked");
        Unlock(w, "clave");
        Assert.False(Shown(w, "MemoryRecoveryBanner"));
    }
}
