/*
 * Drives the life of one open vault: it unlocks, locks and closes a VaultSession, refuses to close
 * while work is unsaved, and locks on inactivity or on Windows session and power events. Blocking
 * session calls go through RunSession, which chains each one onto m_tSession so they run one at a
 * time on the thread pool, in the order they were queued. Every lock path, whether manual, idle,
 * event-driven or at shutdown, ends in LockVaultCore, which wipes editor secrets, hides every
 * panel, clears the clipboard and then closes the session. When changes are unsaved,
 * AutoLockCoreAsync runs first and tries a disk save, then an encrypted emergency file, then an
 * encrypted in-memory buffer before it locks.
 */
using BriviMex.Shared;
using BriviMex.Shell;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using KeePassLib.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace BriviMex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The one session every handler shares; its Save, SaveEmergencyCopy,
    /// SerializeEncryptedToMemory and Close calls are queued through RunSession rather than called
    /// directly.
    /// </summary>
    private readonly VaultSession m_session = new VaultSession();
    /// <summary>
    /// Polling timer for the idle lock; its interval is retuned whenever IdleLockDelay is set.
    /// </summary>
    private readonly DispatcherTimer m_tmIdle = new DispatcherTimer();
    /// <summary>
    /// Each tick clears the clipboard; ClipboardClearDelay reads and writes this interval directly.
    /// </summary>
    private readonly DispatcherTimer m_tmClip = new DispatcherTimer();
    /// <summary>
    /// Refreshed by the tunnelling key and pointer handlers and compared with m_tsIdle on every
    /// idle tick.
    /// </summary>
    private DateTime m_dtLastInput = DateTime.UtcNow;
    /// <summary>
    /// Default of 600 s; the 5 s poll set in the constructor equals what IdleLockDelay would
    /// compute for it (600000 / 4 capped at 5000 ms).
    /// </summary>
    private TimeSpan m_tsIdle = TimeSpan.FromSeconds(600);
    /// <summary>
    /// Tail of the session task chain; it starts completed so the first RunSession call runs at
    /// once.
    /// </summary>
    private Task m_tSession = Task.CompletedTask;
    private string m_lang = "es";
    private string m_theme = "dark";
    private List<CustomEntryTemplate> m_customTemplates = new List<CustomEntryTemplate>();
    private readonly List<DynamicEditField> m_dynamicEditFields = new List<DynamicEditField>();
    private readonly List<EntryFieldTemplate> m_extraCustomTemplates = new List<EntryFieldTemplate>();
    /// <summary>
    /// Ordinal comparison, so keys that differ only in case count as distinct.
    /// </summary>
    private readonly HashSet<string> m_removedCustomKeys = new HashSet<string>(StringComparer.Ordinal);
    private readonly DispatcherTimer m_tmTotp = new DispatcherTimer();

    /// <summary>
    /// InitRichUi runs right after InitializeComponent because the named controls it uses must
    /// exist first.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        InitRichUi();
        m_tmIdle.Interval = TimeSpan.FromSeconds(5.0);
        // Locks only if the vault is shown, a session is open and no auto-lock is running. With a
        // 600 s delay and a 5 s poll, the lock fires between 600 and 605 s after the last input.
        m_tmIdle.Tick += (a, b) =>
        {
            if (VaultView.IsVisible && m_session.IsOpen && !m_bAutoLockRunning && (DateTime.UtcNow - m_dtLastInput) >= m_tsIdle)
                _ = AutoLockCoreAsync();
        };
        m_tmIdle.Start();
        m_tmClip.Interval = TimeSpan.FromSeconds(12.0);
        m_tmClip.Tick += async (a, b) => await ClearClipboardAsync();
        // Tunnel routing lets the window see keys before the focused child control, so shortcuts
        // and activity tracking work wherever focus is.
        AddHandler(KeyDownEvent, OnAnyKey, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: false);
        // Pointer movement counts as activity just like a key press.
        AddHandler(PointerMovedEvent, (a, b) => m_dtLastInput = DateTime.UtcNow, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: false);
        EditPwBox.Changed += OnEditPwChanged;
        // SystemEvents is Windows-only, so session and power locking is wired only there.
        if (OperatingSystem.IsWindows()) HookWindowsSession(true);
        Opened += (a, b) =>
        {
            // A path already filled in, for example through SetDatabasePath, moves focus straight
            // to the password.
            if (!string.IsNullOrEmpty(PathBox.Text)) PwBox.Focus();
            else PathBox.Focus();
        };
        Closing += OnWindowClosing;
        Closed += async (a, b) =>
        {
            // Set first so AutoLockCoreAsync, LockForReason and the pending-close helpers stop
            // early once the window is gone.
            m_bClosed = true;
            if (OperatingSystem.IsWindows()) HookWindowsSession(false);
            // Same counter that LockVaultCore increments, so closing advances it just as a lock
            // does.
            m_nLockGen++;
            EditPwBox.Wipe();
            ClearDynamicEditControls();
            DisposeActiveTotpKey();
            DisposePreviewBitmap();
            ClearChangeKeyBoxes();
            ClearMemoryEmergencyBuffer();
            // The clipboard is cleared before the session is closed, matching the order in
            // LockVaultCore.
            await ClearClipboardAsync();
            await CloseSessionAsync();
        };
    }

    /// <summary>Directorio de copias de emergencia de la sesión.</summary>
    public string EmergencyRecoveryDirectory
    {
        get => m_session.EmergencyRecoveryDirectory;
        set => m_session.EmergencyRecoveryDirectory = value;
    }

    /// <summary>Cierre forzado: no consulta cambios sin guardar y libera la ventana.</summary>
    public void ForceClose()
    {
        // Makes HandleClosingRequest return false, so the Closing event is not cancelled and no
        // prompt appears.
        m_bForceClose = true;
        Close();
    }

    /// <summary>
    /// Zeroes the buffer's bytes before dropping the reference, then forgets which database they
    /// came from.
    /// </summary>
    private void ClearMemoryEmergencyBuffer()
    {
        if (m_pbMemoryEmergency != null)
        {
            Array.Clear(m_pbMemoryEmergency, 0, m_pbMemoryEmergency.Length);
            m_pbMemoryEmergency = null;
        }
        m_strMemoryEmergencyDbPath = null;
    }

    /// <summary>
    /// Counts only saves started by the UI; IsBusySaving also counts saves the session reports
    /// itself.
    /// </summary>
    public bool IsUiSaving => m_nSavesInFlight > 0;

    /// <summary>Override para pruebas headless del selector de apertura.</summary>
    public Func<string, string, string[], Task<string>> FileOpenPickerOverrideAsync { get; set; }

    /// <summary>Override para pruebas headless del selector de guardado.</summary>
    public Func<string, string, string, string[], Task<string>> FileSavePickerOverrideAsync { get; set; }

    private bool IsBusySaving => m_nSavesInFlight > 0 || m_session.IsSaving;

    /// <summary>Detecta cierre vía X / Cerrar del SO y delega en la lógica unificada.</summary>
    private void OnWindowClosing(object sender, WindowClosingEventArgs e)
    {
        // A true result means the close was deferred or needs a decision, so the OS close is
        // cancelled.
        if (HandleClosingRequest(e.CloseReason))
            e.Cancel = true;
    }

    /// <summary>
    /// Gestiona el cierre desde la X, Alt+F4, menú del sistema o aplicación en curso.
    /// CERO PÉRDIDA SILENCIOSA: durante guardado debe terminar antes; si hay cambios/edición/búsqueda pendiente del apagado,
    /// se abre el panel propio de cambios y la aplicación NO cierra hasta decisión explícita.
    /// </summary>
    public bool HandleClosingRequest(WindowCloseReason reason)
    {
        // Returns true to cancel. A forced close always passes through without checks.
        if (m_bForceClose)
            return false;
        // On OS or application shutdown there is no prompt: unsaved work goes through the
        // auto-lock save cascade, and the window is then force-closed.
        if (reason == WindowCloseReason.OSShutdown || reason == WindowCloseReason.ApplicationShutdown)
        {
            if (m_session.IsOpen && VaultView.IsVisible && (m_session.IsModified || HasPendingEditorInput()))
            {
                _ = FinishShutdownCloseAsync();
                return true;
            }
            return false;
        }
        // For any other close while a save or queued session task is running, cancel now and
        // re-check once the chain has drained.
        if (IsBusySaving || !m_tSession.IsCompleted)
        {
            _ = FinishPendingSessionCloseAsync();
            return true;
        }
        // Unsaved changes or an uncommitted editor draft open the leave panel instead of closing.
        if (m_session.IsOpen && VaultView.IsVisible && (m_session.IsModified || HasPendingEditorInput()))
        {
            PromptManualLeave(PendingLeaveAction.Close);
            return true;
        }
        return false;
    }

    private async Task FinishShutdownCloseAsync()
    {
        await AutoLockCoreAsync();
        // The save cascade awaits, so the window may already have closed by the time it finishes.
        if (!m_bClosed)
        {
            m_bForceClose = true;
            Close();
        }
    }

    /// <summary>
    /// Exceptions from the awaited chain are ignored because only its completion matters; the same
    /// unsaved-work test as HandleClosingRequest then decides between prompting and force-closing.
    /// </summary>
    private async Task FinishPendingSessionCloseAsync()
    {
        try
        {
            await m_tSession;
        }
        catch (Exception)
        {
        }
        if (m_bClosed)
            return;
        if (m_session.IsOpen && VaultView.IsVisible && (m_session.IsModified || HasPendingEditorInput()))
        {
            PromptManualLeave(PendingLeaveAction.Close);
            return;
        }
        m_bForceClose = true;
        Close();
    }

    private Task<T> RunSession<T>(Func<T> f)
    {
        // TaskContinuationOptions.None runs f after the previous task ends, whether it succeeded
        // or faulted, so one failing call never blocks later ones. Its exception surfaces only to
        // its own awaiter. Queuing Save and then Close makes Close wait for Save.
        var t = m_tSession.ContinueWith(tPrev => f(), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        // The new task becomes the tail, so the next call is chained after this one.
        m_tSession = t;
        return t;
    }

    /// <summary>
    /// A failing Close is swallowed so lock and window teardown always finish.
    /// </summary>
    private async Task CloseSessionAsync()
    {
        try
        {
            await RunSession(() => { m_session.Close(); return true; });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Rellena solo el campo ruta, nunca contraseña ni keyfile.</summary>
    public void SetDatabasePath(string strPath)
    {
        // A null path becomes empty so the Opened handler focuses the path box.
        PathBox.Text = strPath ?? string.Empty;
    }

    public bool IsSessionOpen => m_session.IsOpen;

    /// <summary>Tiempo máximo sin interacción antes de bloqueo automático.</summary>
    public TimeSpan IdleLockDelay
    {
        get => m_tsIdle;
        set
        {
            m_tsIdle = value;
            // Polls at a quarter of the delay, clamped to 100–5000 ms: 600 s gives 5000 ms, 2 s
            // gives 500 ms and 200 ms gives 100 ms. The lock therefore fires at most about a
            // quarter of the delay late.
            double ivMs = Math.Max(100.0, Math.Min(5000.0, value.TotalMilliseconds / 4.0));
            m_tmIdle.Interval = TimeSpan.FromMilliseconds(ivMs);
        }
    }

    /// <summary>Retardo de limpieza del portapapeles.</summary>
    public TimeSpan ClipboardClearDelay
    {
        get => m_tmClip.Interval;
        set => m_tmClip.Interval = value;
    }

    /// <summary>Portapapeles seguro inyectable.</summary>
    public ISecretClipboard SecretClipboard
    {
        get
        {
            // Built lazily. On Windows a missing or plain clipboard is replaced by the Windows one
            // as soon as a non-zero native handle is available; this also replaces a plain one set
            // through the setter. The plain one is used only when none exists and Clipboard is
            // non-null.
            if (m_clip == null || m_clip is PlainSecretClipboard)
            {
                if (OperatingSystem.IsWindows())
                {
                    IPlatformHandle h = TryGetPlatformHandle();
                    if (h != null && h.Handle != IntPtr.Zero)
                        m_clip = new WindowsSecretClipboard(h.Handle);
                }
                if (m_clip == null && Clipboard != null)
                    m_clip = new PlainSecretClipboard(Clipboard);
            }
            return m_clip;
        }
        set => m_clip = value;
    }


    /// <summary>Bloqueo automático por suspensión/bloqueo/fin de sesión.</summary>
    public bool LockEventsHooked => m_bLockHooked;

    /// <summary>
    /// Subscribes to session switch, power mode and session ending events. If any subscription
    /// throws, everything is unhooked again so m_bLockHooked stays false.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private void HookWindowsSession(bool bHook)
    {
        if (bHook)
        {
            try
            {
                Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;
                Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
                Microsoft.Win32.SystemEvents.SessionEnding += OnSessionEnding;
                m_bLockHooked = true;
            }
            catch (Exception)
            {
                HookWindowsSession(false);
            }
        }
        else
        {
            // Each removal has its own try so one failure does not skip the others.
            try { Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch; } catch (Exception) { }
            try { Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged; } catch (Exception) { }
            try { Microsoft.Win32.SystemEvents.SessionEnding -= OnSessionEnding; } catch (Exception) { }
            m_bLockHooked = false;
        }
    }

    [SupportedOSPlatform("windows")]
    private void OnSessionSwitch(object? sender, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        // LockEvents maps the Windows reason, and LockForReason decides whether it locks at all.
        LockForEvent(LockEvents.FromSessionSwitch(e.Reason), false);
    }

    [SupportedOSPlatform("windows")]
    private void OnPowerModeChanged(object? sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        LockForEvent(LockEvents.FromPowerMode(e.Mode), false);
    }

    [SupportedOSPlatform("windows")]
    private void OnSessionEnding(object? sender, Microsoft.Win32.SessionEndingEventArgs e)
    {
        // Session end is the one case that waits for the lock, because the process may end soon
        // after.
        LockForEvent(LockReason.SessionEnding, true);
    }

    private void LockForEvent(LockReason r, bool bWait)
    {
        try
        {
            var t = LockForReason(r);
            // Waits up to 2000 ms only off the UI thread. On the UI thread, blocking would
            // deadlock, because the lock itself is dispatched to that thread.
            if (bWait && !Dispatcher.UIThread.CheckAccess())
                t.Wait(2000);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Bloqueo UI lógico por evento de sesión/energía (sin minimizar BRIVIMEX).</summary>
    public Task LockForReason(LockReason r)
    {
        // Does nothing after close or when LockEvents rejects the reason; otherwise it runs the
        // full save cascade on the UI thread, not a plain lock.
        if (m_bClosed || !LockEvents.ShouldLock(r))
            return Task.CompletedTask;
        return Dispatcher.UIThread.InvokeAsync(AutoLockCoreAsync);
    }

    /// <summary>
    /// Compares normalised full paths, ignoring case only on Windows, so "C:\a\..\db.kdbx" and
    /// "c:\DB.kdbx" match there. Null, empty or unparsable paths give false.
    /// </summary>
    private static bool SameFullPath(string strA, string strB)
    {
        if (String.IsNullOrEmpty(strA) || String.IsNullOrEmpty(strB)) return false;
        try
        {
            return String.Equals(Path.GetFullPath(strA), Path.GetFullPath(strB),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Cero pérdida acumulativa: cadena fija obligatoria antes de bloquear/cerrar una DB con cambios.
    /// 1) Si hay cambios y el guardado en disco es OK → lock con aviso.
    /// 2) Si no se puede escribir en ruta activa → copia de emergencia cifrada.
    /// 3) Si tampoco → buffer cifrado en memoria, nunca solo en claro.
    /// 4) Si los tres fallan → aviso crítico y bloqueo forzado.
    /// </summary>
    private async Task AutoLockCoreAsync()
    {
        // Re-entrancy guard: a second request while the cascade runs returns at once instead of
        // waiting.
        if (m_bAutoLockRunning || m_bClosed) return;
        m_bAutoLockRunning = true;
        try
        {
            // Waits for queued session work, such as a running save, so IsModified reflects its
            // result.
            if (!m_tSession.IsCompleted)
            {
                try { await m_tSession; } catch (Exception) { }
            }
            // The window may have closed during the wait.
            if (m_bClosed) return;
            // Si el editor tiene contenido sin confirmar, se intenta aplicar como borrador antes de la cascada de guardado.
            if (m_session.IsOpen && VaultView.IsVisible && HasPendingEditorInput())
                TryCommitPendingDraftForLeave(autoLockDraft: true);
            // With nothing open or nothing modified after the draft commit, it locks without a
            // notice.
            if (!m_session.IsOpen || !VaultView.IsVisible || !m_session.IsModified)
            {
                await LockVaultCore();
                return;
            }

            // Read-only sessions skip the disk save and go straight to the emergency copy.
            if (!m_session.IsReadOnly)
            {
                VaultSaveResult r0 = null;
                try
                {
                    // A thrown exception is treated the same as a non-success outcome, and the
                    // cascade moves on.
                    r0 = await RunSession(() => m_session.Save(null));
                }
                catch (Exception)
                {
                }
                if (r0 != null && r0.Outcome == VaultSaveOutcome.Success)
                {
                    // Si la copia en memoria correspondía a esta ruta, se limpia: ya quedó en disco.
                    if (SameFullPath(m_strMemoryEmergencyDbPath, m_session.FilePath))
                        ClearMemoryEmergencyBuffer();
                    await LockVaultCore("Bloqueo automático: cambios guardados automáticamente en la base.");
                    return;
                }
            }

            string strEmergPath = null;
            VaultSaveResult r1 = null;
            try
            {
                // strEmergPath is set inside the pooled closure and read only after the await,
                // once it has been assigned.
                r1 = await RunSession(() =>
                {
                    VaultSaveResult res = m_session.SaveEmergencyCopy(out string strPath);
                    strEmergPath = strPath;
                    return res;
                });
            }
            catch (Exception)
            {
            }
            // Success also requires a reported path, since the notice names the file.
            if (r1 != null && r1.Outcome == VaultSaveOutcome.Success && !string.IsNullOrEmpty(strEmergPath))
            {
                string strEmergAviso = "Bloqueo automático: no se pudo guardar en la base; copia de emergencia cifrada en «"
                    + Path.GetFileName(strEmergPath) + "».";
                await LockVaultCore(strEmergAviso);
                return;
            }

            // --- Copia en memoria cifrada (último recurso antes del aviso crítico) ---------------------------------
            string strDbPath = m_session.FilePath;
            byte[] pbMem = null;
            try
            {
                // Last fallback: the encrypted serialisation stays only in this process's memory.
                pbMem = await RunSession(() => m_session.SerializeEncryptedToMemory());
            }
            catch (Exception)
            {
            }
            // A null or empty result counts as failure.
            if (pbMem != null && pbMem.Length > 0)
            {
                // Zeroes any earlier buffer first, so only one in-memory copy is kept.
                ClearMemoryEmergencyBuffer();
                m_pbMemoryEmergency = pbMem;
                // Remembering the path lets a later successful disk save of the same database
                // discard this buffer.
                m_strMemoryEmergencyDbPath = strDbPath;
                string strMemAviso = "Bloqueo automático: no se pudo escribir en disco; copia cifrada conservada en memoria"
                    + " mientras no cierre BRIVIMEX.";
                await LockVaultCore(strMemAviso);
                return;
            }

            // --- Cadena agotada: aviso crítico antes del bloqueo -
            string strCritical = "AVISO CRÍTICO (D10): bloqueo automático forzado sin poder guardar ni en disco ni en"
                + " memoria; los cambios sin guardar no se pudieron conservar.";
            // Kept in a field as well as shown in the lock notice.
            m_strCriticalWarning = strCritical;
            await LockVaultCore(strCritical);
        }
        finally
        {
            // Always cleared, including on early returns, so later idle ticks can start the
            // cascade again.
            m_bAutoLockRunning = false;
        }
    }

    /// <summary>
    /// Detecta borrador pendiente antes de cerrar/bloquear para que la aplicación NUNCA caiga de sorpresa
    /// ni pierda lo escrito: se ofrece confirmar primero.
    /// </summary>
    private bool HasPendingEditorInput()
    {
        // Read-only or closed vaults never count as having a draft.
        if (!m_session.IsOpen || !VaultView.IsVisible || m_session.IsReadOnly) return false;
        if (EntryEditView.IsVisible)
        {
            if (m_editingEntry == null)
            {
                // For a new entry, any non-empty field or rich field counts as a draft.
                return !EditPwBox.IsEmpty
                    || !String.IsNullOrEmpty(EditTitleBox.Text)
                    || !String.IsNullOrEmpty(EditUserBox.Text)
                    || !String.IsNullOrEmpty(EditUrlBox.Text)
                    || !String.IsNullOrEmpty(EditNotesBox.Text)
                    || HasPendingRichEditorInput();
            }
            // The password is judged by the dirty flag, so the secret never has to be read back
            // for comparison.
            if (m_bPwDirty) return true;
            string strT = EditTitleBox.Text ?? string.Empty;
            string strU = EditUserBox.Text ?? string.Empty;
            string strUrl = EditUrlBox.Text ?? string.Empty;
            string strN = EditNotesBox.Text ?? string.Empty;
            // For an existing entry, each text is compared ordinally with the stored value; empty
            // boxes are compared as "".
            return !String.Equals(strT, m_editingEntry.Title, StringComparison.Ordinal)
                || !String.Equals(strU, m_editingEntry.UserName, StringComparison.Ordinal)
                || !String.Equals(strUrl, m_editingEntry.Url, StringComparison.Ordinal)
                || !String.Equals(strN, m_editingEntry.Notes, StringComparison.Ordinal)
                || HasPendingRichEditorInput();
        }
        if (GroupEditPanel.IsVisible && m_groupPanelMode != GroupPanelMode.None)
        {
            string strG = (GroupNameBox.Text ?? string.Empty).Trim();
            if (m_groupPanelMode == GroupPanelMode.Create) return strG.Length > 0;
            // A rename is pending only if the trimmed name is non-empty and differs, so " Work "
            // on a group named "Work" is not pending.
            if (m_groupPanelMode == GroupPanelMode.Rename) return strG.Length > 0 && m_editingGroup != null && !String.Equals(strG, m_editingGroup.Name, StringComparison.Ordinal);
            // A move counts as pending whenever any parent choice is selected.
            if (m_groupPanelMode == GroupPanelMode.Move) return GroupParentCombo.SelectedItem is GroupChoice;
        }
        return false;
    }

    /// <summary>
    /// Confirma el borrador pendiente del editor de entradas o de grupos sin intervención del usuario.
    /// Devuelve true si el borrador se aplicó o no había nada pendiente;
    /// false si la confirmación falló (se conserva pendiente y se muestra el error).
    /// </summary>
    private bool TryCommitPendingDraftForLeave(bool autoLockDraft)
    {
        // Returns true when there is nothing to commit, so callers can go ahead.
        if (!HasPendingEditorInput()) return true;
        if (EntryEditView.IsVisible)
        {
            string strTitle = EditTitleBox.Text ?? string.Empty;
            // Autobloqueo: un borrador de entrada nueva SIN título se conserva igualmente con un título por defecto.
            if (autoLockDraft && m_editingEntry == null && String.IsNullOrWhiteSpace(strTitle))
                strTitle = "Borrador sin título";
            VaultEntryFields fields = new VaultEntryFields
            {
                Title = strTitle,
                UserName = EditUserBox.Text ?? string.Empty,
                Url = EditUrlBox.Text ?? string.Empty,
                Notes = EditNotesBox.Text ?? string.Empty
            };
            byte[] pw = null;
            IDictionary<string, byte[]> customBytes = null;
            // The password is read only for new entries or when it changed; otherwise null is
            // passed.
            if (m_editingEntry == null || m_bPwDirty)
                pw = EditPwBox.GetUtf8();
            try
            {
                // Collected inside the try so its byte buffers are zeroed in finally too.
                CollectRichEditFields(fields, out customBytes);
                VaultEntry e;
                if (m_editingEntry == null)
                {
                    // A new entry goes to the group selected in the list, or null when none is
                    // selected.
                    GroupRow gr = GroupList.SelectedItem as GroupRow;
                    e = m_session.CreateEntry(gr?.Group, fields, pw, customBytes);
                }
                else
                    e = m_session.EditEntry(m_editingEntry, fields, pw, customBytes);
                CloseEntryEditForm();
                // The refresh selects the committed entry by its Uuid.
                RefreshGroups(null, e?.Uuid);
                UpdateUiState();
                return true;
            }
            catch (Exception ex)
            {
                EntryFormErrorText.Text = ex.Message;
                EntryFormErrorText.IsVisible = true;
                return false;
            }
            finally
            {
                // Plaintext buffers are zeroed whether the commit succeeded or threw.
                if (pw != null) MemUtil.ZeroByteArray(pw);
                if (customBytes != null)
                {
                    foreach (byte[] cb in customBytes.Values)
                        if (cb != null) MemUtil.ZeroByteArray(cb);
                }
            }
        }
        if (GroupEditPanel.IsVisible && m_groupPanelMode != GroupPanelMode.None)
        {
            try
            {
                VaultGroup g = null;
                string strName = (GroupNameBox.Text ?? string.Empty).Trim();
                if (m_groupPanelMode == GroupPanelMode.Create)
                {
                    GroupChoice par = GroupParentCombo.SelectedItem as GroupChoice;
                    g = m_session.CreateGroup(par != null ? par.Group : null, strName);
                }
                else if (m_groupPanelMode == GroupPanelMode.Rename)
                    g = m_session.EditGroup(m_editingGroup, strName, null);
                else if (m_groupPanelMode == GroupPanelMode.Move)
                {
                    GroupChoice par = GroupParentCombo.SelectedItem as GroupChoice;
                    g = m_session.MoveGroup(m_editingGroup, par != null ? par.Group : null);
                }
                // The panel state is reset only on success; on failure it stays open with the
                // error shown.
                m_groupPanelMode = GroupPanelMode.None;
                m_editingGroup = null;
                GroupEditPanel.IsVisible = false;
                RefreshGroups(g?.Uuid, null);
                UpdateUiState();
                return true;
            }
            catch (Exception ex)
            {
                GroupErrorText.Text = ex.Message;
                GroupErrorText.IsVisible = true;
                return false;
            }
        }
        return true;
    }

    private void PromptManualLeave(PendingLeaveAction action)
    {
        // The chosen action is remembered for the panel's buttons; LockVaultCore resets it to
        // None.
        m_pendingLeave = action;
        UnsavedCloseText.Text = action == PendingLeaveAction.Close
            ? "Hay cambios sin guardar antes de cerrar BRIVIMEX. ¿Qué desea hacer?"
            : "Hay cambios sin guardar antes de bloquear la base. ¿Qué desea hacer?";
        UnsavedClosePanel.IsVisible = true;
        UpdateUiState();
    }

    /// <summary>
    /// async void because it is started from click and key handlers, which cannot await it.
    /// </summary>
    private async void RequestManualLeave(PendingLeaveAction action)
    {
        if (action == PendingLeaveAction.Lock)
        {
            // A lock during a save waits for it to end, so the check below sees what it left
            // unsaved.
            if (IsBusySaving)
            {
                try { await m_tSession; } catch (Exception) { }
                // The window may have closed or the session ended while the save finished.
                if (m_bClosed || !m_session.IsOpen) return;
            }
            // The prompt appears only when there are changes or a draft. Otherwise it locks
            // straight away.
            if (m_session.IsOpen && VaultView.IsVisible && (m_session.IsModified || HasPendingEditorInput()))
            {
                PromptManualLeave(PendingLeaveAction.Lock);
                return;
            }
            await LockVaultCore();
            return;
        }

        // Any action other than Lock locks at once without a prompt.
        await LockVaultCore();
    }

    private async void LockVault()
    {
        await LockVaultCore();
    }

    private async Task LockVaultCore(string strLockNotice = null)
    {
        // Lock steps: capture the path, wipe secrets, hide every panel, restore the unlock form,
        // then clear the clipboard and close the session last.
        m_nLockGen++;
        m_pendingLeave = PendingLeaveAction.None;
        // Captured before the session closes so the unlock form can be refilled with the same
        // path.
        string strPath = m_session.IsOpen ? m_session.FilePath : null;
        EditPwBox.Wipe();
        ClearDynamicEditControls();
        DisposeActiveTotpKey();
        DisposePreviewBitmap();
        ClearRichDetailVisuals();
        ClearChangeKeyBoxes();
        m_editingEntry = null;
        m_editingGroup = null;
        m_groupPanelMode = GroupPanelMode.None;
        GroupEditPanel.IsVisible = false;
        MoveEntryPanel.IsVisible = false;
        EntryEditView.IsVisible = false;
        RecycleBinPanel.IsVisible = false;
        ReadOnlyBanner.IsVisible = false;
        TakeControlConfirmPanel.IsVisible = false;
        ChangeKeyPanel.IsVisible = false;
        PurgeConfirmPanel.IsVisible = false;
        PurgeCandidatesList.Children.Clear();
        MemoryRecoveryBanner.IsVisible = false;
        UnsavedClosePanel.IsVisible = false;
        SaveBanner.IsVisible = false;
        HideExternalChangeBanner();
        AboutOverlay.IsVisible = false;
        UnsavedBadge.IsVisible = false;
        // The UI is reset only if something was open or shown, but the clipboard and session close
        // below always run.
        if (strPath != null || VaultView.IsVisible)
        {
            VaultView.IsVisible = false;
            GroupList.ItemsSource = null;
            EntryList.ItemsSource = null;
            SearchBox.Text = string.Empty;
            EntryList.ItemsSource = null;
            ShowEntry(null);
            if (strPath != null)
                PathBox.Text = strPath;
            PwBox.Clear();
            // A notice from the save cascade is shown as the unlock screen's message; otherwise
            // any old error is hidden.
            if (!String.IsNullOrEmpty(strLockNotice))
                ShowError(strLockNotice);
            else
                ErrorText.IsVisible = false;
            ShowCreateView(false);
            Title = "BRIVIMEX";
            PwBox.Focus();
        }
        await ClearClipboardAsync();
        await CloseSessionAsync();
    }

    private void Lock_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        RequestManualLeave(PendingLeaveAction.Lock);
    }

    private void OnAnyKey(object sender, KeyEventArgs e)
    {
        // Any key, even one not used below, resets the idle clock.
        m_dtLastInput = DateTime.UtcNow;
        // Escape closes the About overlay even when no session is open.
        if (e.Key == Key.Escape && AboutOverlay.IsVisible)
        {
            CloseAboutDialog();
            e.Handled = true;
            return;
        }
        // Shortcuts need an open session and exactly Control, so Ctrl+Shift+L does nothing.
        if (!m_session.IsOpen || e.KeyModifiers != KeyModifiers.Control)
            return;
        if (e.Key == Key.L)
        {
            RequestManualLeave(PendingLeaveAction.Lock);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.F)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
            return;
        }
        // Ctrl+S saves only while the vault view is visible; Ctrl+L and Ctrl+F work whenever a
        // session is open.
        if (e.Key == Key.S && VaultView.IsVisible)
        {
            SaveVault();
            e.Handled = true;
        }
    }

    private async Task<string> PickFileAsync(string strTitle, string strTypeName, string[] vPatterns)
    {
        // The test override replaces the native dialog completely.
        if (FileOpenPickerOverrideAsync != null)
            return await FileOpenPickerOverrideAsync(strTitle, strTypeName, vPatterns);
        TopLevel top = TopLevel.GetTopLevel(this) ?? this;
        IStorageProvider sp = top?.StorageProvider;
        // Returns null when there is no storage provider or it cannot open files.
        if (sp == null || !sp.CanOpen) return null;
        var opts = new FilePickerOpenOptions();
        opts.Title = strTitle;
        opts.AllowMultiple = false;
        var type = new FilePickerFileType(strTypeName) { Patterns = vPatterns };
        // The named filter is offered alongside "all files".
        opts.FileTypeFilter = new[] { type, FilePickerFileTypes.All };
        var picks = await sp.OpenFilePickerAsync(opts);
        if (picks == null || picks.Count == 0) return null;
        // TryGetLocalPath returns null for files that have no local path.
        return picks[0].TryGetLocalPath();
    }

    /// <summary>Selector de guardado de ficheros.</summary>
    private async Task<string> PickSaveFileAsync(string strTitle, string strSuggestedFileName,
        string strDefaultExtension, string strTypeName, string[] vPatterns, bool bShowOverwritePrompt = false)
    {
        if (FileSavePickerOverrideAsync != null)
            return await FileSavePickerOverrideAsync(strTitle, strSuggestedFileName, strDefaultExtension, vPatterns);
        TopLevel top = TopLevel.GetTopLevel(this) ?? this;
        IStorageProvider sp = top?.StorageProvider;
        if (sp == null || !sp.CanSave) return null;
        var opts = new FilePickerSaveOptions();
        opts.Title = strTitle;
        opts.SuggestedFileName = strSuggestedFileName;
        opts.DefaultExtension = strDefaultExtension;
        opts.ShowOverwritePrompt = bShowOverwritePrompt;
        // A type choice is set only when both a name and at least one pattern are given.
        if (!String.IsNullOrEmpty(strTypeName) && vPatterns != null && vPatterns.Length > 0)
            opts.FileTypeChoices = new[] { new FilePickerFileType(strTypeName) { Patterns = vPatterns } };
        IStorageFile file = await sp.SaveFilePickerAsync(opts);
        return file?.TryGetLocalPath();
    }

    private async void BrowseDb_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // After a file is chosen, focus moves to the password box.
        string strPath = await PickFileAsync("Base de datos", "Bases de datos KDBX", new[] { "*.kdbx" });
        if (strPath != null)
        {
            PathBox.Text = strPath;
            PwBox.Focus();
        }
    }

    private async void BrowseKey_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Accepts both key file extensions; cancelling leaves KeyBox unchanged.
        string strPath = await PickFileAsync("Fichero de clave", "Ficheros de clave", new[] { "*.keyx", "*.key" });
        if (strPath != null)
            KeyBox.Text = strPath;
    }
}
