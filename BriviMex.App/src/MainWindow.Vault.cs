/*
 * Drives the main window's unlock, create and vault screens. The unlock and create handlers check
 * the typed or picked paths, read passwords as UTF-8 bytes and wipe them, and run the session call
 * through RunSession; they then either show an error or switch to the vault view. ShowVault fills
 * that view through RefreshGroups, which rebuilds the group list and calls RefreshEntries;
 * RefreshEntries calls ShowEntry, which ends in UpdateUiState, where each control is enabled from
 * the session's open, read-only and saving state. The lock generation captured before each await,
 * and the m_bClosed, IsOpen and VaultView checks made after it, stop a finished background
 * operation from repainting a vault that was locked in the meantime. Saving reports its outcome in
 * the save banner and, on an external change, also in a separate panel that suggests a copy path.
 */
using System.IO;
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BriviMex.Shared;
using BriviMex.Shell;
using KeePassLib.Keys;

namespace BriviMex.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shows the message under the unlock form. It stays visible until Unlock_Click or
        /// ShowCreate_Click hides it.
        /// </summary>
        private void ShowError(string strText)
        {
            ErrorText.Text = strText;
            ErrorText.IsVisible = true;
        }

        /// <summary>
        /// Handles the unlock button. The inputs are checked synchronously, then TryOpen runs
        /// through RunSession while the button is disabled. An exception, a failed result or a lock
        /// during the await each end the attempt before the vault is shown.
        /// </summary>
        private async void Unlock_Click(object? sender, RoutedEventArgs e)
        {
            // Whitespace is trimmed first and then surrounding double quotes, so a pasted "dir\a
            // b.kdbx" with its quotes becomes dir\a b.kdbx; an empty key path means no key file.
            string strPath = (PathBox.Text ?? string.Empty).Trim().Trim('"');
            string strKey = (KeyBox.Text ?? string.Empty).Trim().Trim('"');

            if (strPath.Length == 0)
            {
                ShowError("Indique la base de datos.");
                return;
            }

            // The open goes ahead if the database or a sibling with .tmp or .bak appended exists.
            // For vault.kdbx the checks are vault.kdbx, vault.kdbx.tmp and vault.kdbx.bak, and the
            // open is refused here only when all three are missing.
            bool bPrimary = File.Exists(strPath);
            bool bTmp = File.Exists(strPath + ".tmp");
            bool bBak = File.Exists(strPath + ".bak");
            if (!bPrimary && !bTmp && !bBak)
            {
                ShowError("No existe ese fichero.");
                return;
            }
            // An empty key path skips this check entirely.
            if (strKey.Length != 0 && !File.Exists(strKey))
            {
                ShowError("No existe el fichero de clave.");
                return;
            }

            // The box is cleared as soon as its bytes are read, so it is empty whatever happens
            // next. The byte array itself is zeroed in the finally below, after TryOpen has used
            // it.
            byte[] pbPw = PwBox.GetUtf8();
            PwBox.Clear();
            ErrorText.IsVisible = false;
            UnlockBtn.IsEnabled = false;
            UnlockBtn.Content = "Abriendo…";

            // The lock generation is captured before the await. Comparing it afterwards shows
            // whether a lock happened while the file was being decrypted.
            int nGen = m_nLockGen;
            string? strError = null;
            VaultOpenResult? r = null;
            try
            {
                // The handler is async void, so an exception from TryOpen is turned into a message
                // here instead of escaping the handler.
                r = await RunSession(() => m_session.TryOpen(strPath, pbPw, strKey));
            }
            catch (System.Exception ex)
            {
                strError = "No se pudo abrir: " + ex.Message;
            }
            finally
            {
                // Runs whether TryOpen returned or threw: the password bytes are zeroed and the
                // button gets back its label and enabled state.
                System.Array.Clear(pbPw, 0, pbPw.Length);
                UnlockBtn.IsEnabled = true;
                UnlockBtn.Content = "Desbloquear";
            }

            // A failed open closes the session and builds its message from the result. This branch
            // is tested before the generation check, so a failure is still reported even if a lock
            // happened meanwhile.
            if (r != null && !r.Opened)
            {
                strError = OpenFailureText(r);
                await CloseSessionAsync();
            }
            else if (r != null && nGen != m_nLockGen)
            {
                // El usuario pidió bloquear mientras se descifraba: no mostrar la base.
                await CloseSessionAsync();
                return;
            }

            // strError is set here either by the exception or by the failed result. The vault is
            // not shown and focus goes back to the password box for another try.
            if (strError != null)
            {
                ShowError(strError);
                PwBox.Focus();
                return;
            }

            // ShowVault repeats its own checks (session open, no save running) and paints nothing
            // if they fail, so its return value is not needed here.
            ShowVault(r);
        }

        /// <summary>
        /// Builds one sentence chain: a reason chosen by the error's type, then one sentence per
        /// recovery offer, then every notice in order, then a closing sentence when any offer
        /// exists. A null Error with no known type gives the "?" message.
        /// </summary>
        private static string OpenFailureText(VaultOpenResult r)
        {
            string strMsg;
            if (r.Error is InvalidCompositeKeyException)
                strMsg = "Clave incorrecta.";
            else if (r.Error is FileNotFoundException)
                strMsg = "No existe ese fichero.";
            else
                strMsg = "No se pudo abrir: " + (r.Error != null ? r.Error.Message : "?");

            foreach (VaultRecoveryOffer offer in r.Offers)
            {
                // Only the recovery file's name is shown, not its folder, together with its time
                // formatted as day, month, year, hours and minutes.
                strMsg += " Recuperable: «" + Path.GetFileName(offer.RecoveryPath) +
                          "» (" + offer.RecoveryFileTime.ToString("dd/MM/yyyy HH:mm") +
                          ") abre con esta clave.";
            }
            foreach (string strNotice in r.Notices)
                strMsg += " " + strNotice;
            // Esta pantalla todavía no ofrece aplicar la recuperación: dejarlo dicho en vez de romper nada.
            if (r.Offers.Count != 0)
                strMsg += " Esta pantalla todavía no aplica recuperaciones: no se ha tocado nada.";
            return strMsg;
        }

        /// <summary>
        /// Swaps the unlock or create panel for the vault view and fills it from the session. When
        /// the session is closed or a save is running it returns false and changes nothing, which
        /// Create_Click uses to tell that the new vault could not be shown.
        /// </summary>
        private bool ShowVault(VaultOpenResult? rOpen = null)
        {
            // Si la sesión ya no está abierta o hay un guardado en curso, no mostrar la vista de la base.
            if (!m_session.IsOpen || IsBusySaving)
                return false;

            m_dtLastInput = System.DateTime.UtcNow;
            DbName.Text = m_session.Name;
            DbProtection.Text = m_session.Protection;
            Title = m_session.Name + " - BRIVIMEX";
            // ShowCreateView(false) clears the new-password boxes but also makes UnlockView
            // visible, so UnlockView must be hidden after it. Swapping these two lines would leave
            // the unlock panel showing over the vault.
            ShowCreateView(false);
            UnlockView.IsVisible = false;
            SaveBanner.IsVisible = false;
            UnsavedClosePanel.IsVisible = false;
            MemoryRecoveryBanner.IsVisible = false;
            // VaultView has to be visible before RefreshGroups, because RefreshGroups and
            // RefreshEntries return at once while it is hidden.
            VaultView.IsVisible = true;
            RefreshGroups();
            UpdateUiState();

            // Hay una copia cifrada en memoria pendiente para exactamente esta base: ofrecer
            // guardarla como copia independiente.
            if (m_pbMemoryEmergency != null && SameFullPath(m_strMemoryEmergencyDbPath, m_session.FilePath))
            {
                // The banner appears only when the buffered copy's database path matches the open
                // file according to SameFullPath. The proposed save path sits next to the database
                // under a timestamped name.
                MemoryRecoveryText.Text = "Hay una copia cifrada en memoria de un bloqueo automático anterior que no pudo escribir en disco. Puede guardarla ahora como copia independiente.";
                MemoryRecoverySaveBox.Text = SuggestMemoryRecoveryPath(m_session.FilePath);
                MemoryRecoveryErrorText.IsVisible = false;
                MemoryRecoveryBanner.IsVisible = true;
            }
            // The critical warning takes the banner instead of the opening notices and is shown
            // only once, since it is cleared right after.
            if (!string.IsNullOrEmpty(m_strCriticalWarning))
            {
                // error: true picks the Warn brush in ShowSaveBanner. Clearing the field right
                // after means the next ShowVault falls through to the opening notices.
                ShowSaveBanner(m_strCriticalWarning!, error: true);
                m_strCriticalWarning = null;
            }
            else if (rOpen is not null && rOpen.Notices.Count != 0)
            {
                // El aviso de solo lectura ya lo cubre el banner fijo; aquí solo se suman los demás
                // avisos de apertura, para no mostrar dos veces lo mismo.
                System.Collections.Generic.List<string> aExtra = new System.Collections.Generic.List<string>();
                // Null and empty notices are skipped, and so is one that is ordinally equal to
                // ReadOnlyReason. For example, notices "A", "" and the read-only reason leave only
                // "A" for the banner. If nothing is left, no banner is shown.
                for (int i = 0; i < rOpen.Notices.Count; i++)
                {
                    string strNotice = rOpen.Notices[i] ?? string.Empty;
                    if (string.IsNullOrEmpty(strNotice))
                        continue;
                    if (string.Equals(strNotice, m_session.ReadOnlyReason, System.StringComparison.Ordinal))
                        continue;
                    aExtra.Add(strNotice);
                }
                if (aExtra.Count != 0)
                    ShowSaveBanner(string.Join(" ", aExtra), error: false);
            }
            return true;
        }

        /// <summary>Sugerencia de nombre para la copia de recuperación de RAM: junto a la base original
        /// pero nunca encima de ella (el usuario la ve y puede cambiar la carpeta o el nombre). El nombre
        /// lleva la hora UTC, así que dos emergencias seguidas no comparten fichero...</summary>
        private static string SuggestMemoryRecoveryPath(string strDbPath)
        {
            // GetDirectoryName gives null for a root path. The empty directory used instead makes
            // Path.Combine return a bare file name.
            string? strDir = Path.GetDirectoryName(strDbPath);
            if (strDir is null) strDir = string.Empty;
            // For dir/vault.kdbx this yields dir/vault.recuperada-<UTC yyyyMMdd-HHmmss>.kdbx. The
            // original extension is dropped and .kdbx is always used.
            string strBase = Path.GetFileNameWithoutExtension(strDbPath);
            string strStamp = System.DateTime.UtcNow.ToString("yyyyMMdd-HHmmss",
                System.Globalization.CultureInfo.InvariantCulture);
            return Path.Combine(strDir, strBase + ".recuperada-" + strStamp + ".kdbx");
        }

        /// <summary>
        /// Switches between the create and unlock panels and moves the default button with them.
        /// Leaving create mode wipes both new-password boxes; entering it keeps whatever they hold.
        /// The create error is hidden either way.
        /// </summary>
        private void ShowCreateView(bool bCreate)
        {
            if (!bCreate)
            {
                NewPwBox.Clear();
                NewPwConfirmBox.Clear();
            }
            CreateErrorText.IsVisible = false;
            CreateView.IsVisible = bCreate;
            UnlockView.IsVisible = !bCreate;
            // El Enter lo resuelve el botón por defecto (IsDefault); el handler de Enter de la
            // ventana NO se usa, porque dispararía también con el panel oculto y la vista equivocada.
            CreateBtn.IsDefault = bCreate;
            UnlockBtn.IsDefault = !bCreate;
        }

        /// <summary>
        /// Does nothing while the vault view is shown. If a session task is still running, it is
        /// awaited with any exception swallowed, since only its completion matters here, and both
        /// the view and the session are checked again before switching.
        /// </summary>
        private async void ShowCreate_Click(object? sender, RoutedEventArgs e)
        {
            // Si hay una operación de sesión en curso, esperarla y volver a comprobar que la base
            // no se ha abierto mientras tanto.
            if (VaultView.IsVisible)
                return;
            if (!m_tSession.IsCompleted)
            {
                try { await m_tSession; }
                catch (System.Exception) { }
                if (VaultView.IsVisible)
                    return;
            }
            if (m_session.IsOpen)
                return;

            // The unlock password is cleared before switching, so text typed on the unlock screen
            // does not stay in a hidden box.
            PwBox.Clear();
            ErrorText.IsVisible = false;
            ShowCreateView(true);
            NewPathBox.Focus();
        }

        private void CancelCreate_Click(object? sender, RoutedEventArgs e)
        {
            // Going back to unlock wipes the new-password boxes through ShowCreateView.
            ShowCreateView(false);
            PwBox.Focus();
        }

        private async void BrowseNewDb_Click(object? sender, RoutedEventArgs e)
        {
            // Cancelling the picker leaves the typed path as it was. A picked file fills
            // NewPathBox and moves focus to the password.
            string? strFile = await PickSaveFileAsync("Crear base nueva",
                "Base de datos.kdbx", "kdbx", "Bases de datos KDBX",
                new string[] { "*.kdbx" }, false);
            if (strFile != null)
            {
                NewPathBox.Text = strFile;
                NewPwBox.Focus();
            }
        }

        private async void BrowseNewKey_Click(object? sender, RoutedEventArgs e)
        {
            // The picker offers only .keyx and .key files. Cancelling leaves NewKeyBox unchanged.
            string? strFile = await PickFileAsync("Fichero de clave",
                "Ficheros de clave", new string[] { "*.keyx", "*.key" });
            if (strFile != null)
                NewKeyBox.Text = strFile;
        }

        private void ShowCreateError(string strText)
        {
            CreateErrorText.Text = strText;
            CreateErrorText.IsVisible = true;
        }

        /// <summary>
        /// Handles the create button. The IsEnabled guard blocks a second create while one is
        /// running, because the button stays disabled from before RunSession until its finally.
        /// </summary>
        private async void Create_Click(object? sender, RoutedEventArgs e)
        {
            if (m_session.IsOpen || !CreateBtn.IsEnabled)
                return;

            // Mismo saneo que Desbloquear: rutas pegadas con comillas de Windows.
            string strPath = (NewPathBox.Text ?? string.Empty).Trim().Trim('"');
            string strKey = (NewKeyBox.Text ?? string.Empty).Trim().Trim('"');

            CreateErrorText.IsVisible = false;

            // Both passwords are read as bytes and compared with FixedTimeEquals, which gives
            // false for arrays of different length. The confirmation copy is zeroed even if the
            // comparison throws, while pbPw is kept until Create has run.
            byte[] pbPw = NewPwBox.GetUtf8();
            byte[] pbConfirm = NewPwConfirmBox.GetUtf8();
            bool bMatch;
            try
            {
                bMatch = CryptographicOperations.FixedTimeEquals(pbPw, pbConfirm);
            }
            finally
            {
                System.Array.Clear(pbConfirm, 0, pbConfirm.Length);
            }
            // Both boxes are cleared on every outcome, so any error below means retyping both
            // passwords.
            NewPwBox.Clear();
            NewPwConfirmBox.Clear();

            // The checks run in order and the first failure wins: mismatch, no password and no
            // key, empty path, existing file or folder, then missing key file. Two empty matching
            // passwords plus a key file pass the second check and fall through to the path checks.
            string? strError = null;
            if (!bMatch)
                strError = "Las contraseñas no coinciden; escríbalas de nuevo.";
            else if (pbPw.Length == 0 && strKey.Length == 0)
                strError = "Escriba una contraseña maestra o elija un fichero de clave.";
            else if (strPath.Length == 0)
                strError = "Indique dónde guardar la base nueva.";
            // No regrabar una base existente creando otra vacía encima.
            else if (File.Exists(strPath) || Directory.Exists(strPath))
                strError = "Ya existe un fichero con ese nombre y no se sobrescribe; elija otro nombre.";
            else if (strKey.Length != 0 && !File.Exists(strKey))
                strError = "No existe el fichero de clave.";

            if (strError != null)
            {
                // pbPw has to be zeroed here because this early return comes before the
                // try/finally that normally does it.
                System.Array.Clear(pbPw, 0, pbPw.Length);
                ShowCreateError(strError);
                NewPwBox.Focus();
                return;
            }

            CreateBtn.IsEnabled = false;
            CreateBtn.Content = "Creando…";

            // The same lock-generation capture as in Unlock_Click.
            int nGen = m_nLockGen;
            VaultSaveResult? r = null;
            try
            {
                r = await RunSession(() => m_session.Create(strPath, pbPw, strKey));
            }
            catch (System.Exception ex)
            {
                strError = "No se ha creado la base: " + ex.Message;
            }
            finally
            {
                System.Array.Clear(pbPw, 0, pbPw.Length);
                CreateBtn.IsEnabled = true;
                CreateBtn.Content = "Crear base";
            }

            // An exception wins over the result. Without one, any outcome other than Saved becomes
            // an error using the result's Message.
            if (strError == null && r!.Outcome != VaultSaveOutcome.Saved)
                strError = r.Message;
            if (strError != null)
            {
                ShowCreateError(strError);
                NewPwBox.Focus();
                return;
            }

            // Relative paths resolve against the process's current directory. The full path then
            // goes into the unlock form so that the same vault and key can be opened from there.
            string strCreated = Path.GetFullPath(strPath);
            // La nueva queda precargada para "Abrir" con el mismo fichero de clave.
            PathBox.Text = strCreated;
            KeyBox.Text = strKey;
            NewPathBox.Text = string.Empty;
            NewKeyBox.Text = string.Empty;

            // The created vault is left unshown if the generation changed, if the session closed,
            // or if ShowVault refuses. ShowVault is reached only when the first two checks pass,
            // and in the success case it is the call that switches to the vault view.
            if (nGen != m_nLockGen || !m_session.IsOpen || !ShowVault())
            {
                // The session is closed and the unlock panel restored, with PathBox and KeyBox
                // already prefilled so the user can unlock the new file straight away.
                await CloseSessionAsync();
                ShowCreateView(false);
                ShowError("Se ha creado la base «" + Path.GetFileName(strCreated) +
                          "», pero se ha bloqueado antes de mostrarla; desbloquéela para usarla.");
                PwBox.Focus();
                return;
            }

            // On success the create message goes to the status bar, not to the save banner.
            StatusText.Text = r!.Message;
        }

        /// <summary>
        /// Builds the group picker labels, indented by two spaces per depth level. A depth-0 group
        /// reads as "Raíz (name)", and a depth-2 group "Work" becomes four spaces followed by
        /// "Work". Groups with an empty Uuid are left out, and the list is empty while the session
        /// is closed or a save is running.
        /// </summary>
        private System.Collections.Generic.List<GroupChoice> BuildGroupChoices()
        {
            System.Collections.Generic.List<GroupChoice> aChoices = new System.Collections.Generic.List<GroupChoice>();
            if (!m_session.IsOpen || IsBusySaving)
                return aChoices;
            foreach (VaultGroup g in m_session.GetGroups())
            {
                if (string.IsNullOrEmpty(g.Uuid))
                    continue;
                string strIndent = new string(' ', g.Depth * 2);
                aChoices.Add(new GroupChoice
                {
                    Group = g,
                    Label = strIndent + (g.Depth == 0 ? "Raíz (" + g.Name + ")" : g.Name)
                });
            }
            return aChoices;
        }

        /// <summary>
        /// Selects the row whose group Uuid matches. It falls back to the first row when the Uuid
        /// is null, empty or not found, and does nothing when ItemsSource is not a non-empty
        /// List&lt;GroupRow&gt;.
        /// </summary>
        private void SelectGroupByUuid(string? strUuid)
        {
            System.Collections.Generic.List<GroupRow>? rows = GroupList.ItemsSource as System.Collections.Generic.List<GroupRow>;
            if (rows is null || rows.Count == 0)
                return;
            if (!string.IsNullOrEmpty(strUuid))
            {
                foreach (GroupRow row in rows)
                {
                    if (row.Group.Uuid == strUuid)
                    {
                        GroupList.SelectedItem = row;
                        return;
                    }
                }
            }
            GroupList.SelectedIndex = 0;
        }

        /// <summary>
        /// Rebuilds the group list, keeping the current group unless the caller names another.
        /// Unlike BuildGroupChoices, every group from GetGroups gets a row, including one with an
        /// empty Uuid.
        /// </summary>
        private void RefreshGroups(string? strSelectUuid = null, string? strSelectEntryUuid = null)
        {
            if (!m_session.IsOpen || !VaultView.IsVisible || IsBusySaving)
                return;
            if (strSelectUuid == null && GroupList.SelectedItem is GroupRow current)
                strSelectUuid = current.Group.Uuid;

            // m_bRefreshingUi is set while ItemsSource is replaced and the selection restored.
            // This makes Group_SelectionChanged return early instead of clearing m_entry in the
            // middle of the rebuild. It is reset in the finally, and entries are refreshed once
            // afterwards.
            m_bRefreshingUi = true;
            try
            {
                System.Collections.Generic.List<GroupRow> rows = new System.Collections.Generic.List<GroupRow>();
                foreach (VaultGroup g in m_session.GetGroups())
                    rows.Add(new GroupRow { Group = g });
                GroupList.ItemsSource = rows;
                SelectGroupByUuid(strSelectUuid);
            }
            finally
            {
                m_bRefreshingUi = false;
            }
            RefreshEntries(strSelectEntryUuid);
        }

        /// <summary>
        /// Reloads the entries for the selected group, the trimmed search text and the chosen sort.
        /// The shown entry stays selected if it is still in the new list; otherwise the selection
        /// and the detail pane are cleared. A null group is passed when no group row is selected.
        /// </summary>
        private void RefreshEntries(string? strSelectEntryUuid = null)
        {
            if (!m_session.IsOpen || !VaultView.IsVisible || IsBusySaving)
                return;
            if (strSelectEntryUuid == null && m_entry is not null)
                strSelectEntryUuid = m_entry.Uuid;

            GroupRow? gr = GroupList.SelectedItem as GroupRow;
            System.Collections.Generic.List<VaultEntry> aEntries = m_session.GetEntries(
                gr != null ? gr.Group : null, (SearchBox.Text ?? string.Empty).Trim(),
                GetSelectedSortMode());

            EntryList.ItemsSource = aEntries;
            // The empty-list text follows the filtered count, so a search with no matches also
            // shows it.
            EmptyText.IsVisible = aEntries.Count == 0;

            VaultEntry? veSelect = null;
            if (!string.IsNullOrEmpty(strSelectEntryUuid))
            {
                foreach (VaultEntry ve in aEntries)
                {
                    if (ve.Uuid == strSelectEntryUuid)
                    {
                        veSelect = ve;
                        break;
                    }
                }
            }
            if (veSelect is not null)
            {
                EntryList.SelectedItem = veSelect;
                ShowEntry(veSelect);
            }
            else
            {
                EntryList.SelectedItem = null;
                ShowEntry(null);
            }
        }

        /// <summary>
        /// Each call resets the reveal state to masked and closes the edit form and the move panel.
        /// Switching entries therefore never carries a revealed password or a half-finished edit
        /// over to the next entry.
        /// </summary>
        private void ShowEntry(VaultEntry? ve)
        {
            m_entry = ve;
            m_bRevealed = false;
            RevealBtn.Content = UiStrings.Get("detail.reveal", m_lang);
            CloseEntryEditForm();
            MoveEntryPanel.IsVisible = false;
            bool bHas = ve is not null;
            DetailView.IsVisible = bHas;
            NoEntryText.IsVisible = !bHas;
            DTitle.Text = bHas ? ve!.Title : string.Empty;
            DPath.Text = bHas ? ve!.GroupPath : string.Empty;
            DUser.Text = bHas ? ve!.UserName : string.Empty;
            // Only the mask is shown here. The real password is read from the entry only in
            // Reveal_Click.
            DPassword.Text = bHas ? Mask : string.Empty;
            DUrl.Text = bHas ? ve!.Url : string.Empty;
            DNotes.Text = bHas ? ve!.Notes : string.Empty;
            RenderRichDetail(ve);
            UpdateUiState();
        }

        /// <summary>
        /// Recomputes every control from three flags: open (session open and vault view visible),
        /// busy saving, and read-only. Editing controls need the vault open, writable and idle.
        /// Browsing, cancel and discard controls only need it open and idle.
        /// </summary>
        private void UpdateUiState()
        {
            bool bOpen = m_session.IsOpen && VaultView.IsVisible;
            bool bBusy = IsBusySaving;
            bool bReadOnly = m_session.IsReadOnly;
            bool bEditEnabled = bOpen && !bReadOnly && !bBusy;

            GroupRow? gr = GroupList.SelectedItem as GroupRow;
            // Only the depth-0 group is the root, which cannot be moved or deleted.
            bool bGroupSelected = gr != null && gr.Group != null && !string.IsNullOrEmpty(gr.Group.Uuid);
            // A depth-0 group with a non-empty Uuid counts as the root: it can still be edited,
            // but its move and delete buttons stay disabled.
            bool bRootSelected = gr != null && gr.Group != null && gr.Group.Depth == 0 && !string.IsNullOrEmpty(gr.Group.Uuid);

            UnsavedBadge.IsVisible = bOpen && m_session.IsModified;
            ReadOnlyBanner.IsVisible = bOpen && bReadOnly;
            ReadOnlyBannerText.Text = bReadOnly ? (m_session.ReadOnlyReason ?? string.Empty) : string.Empty;
            TakeControlBtn.IsVisible = bOpen && bReadOnly && m_session.CanTakeControl;
            // Take-control is enabled whenever the session allows it, but the button is only
            // visible while the vault is read-only.
            TakeControlBtn.IsEnabled = bOpen && !bBusy && m_session.CanTakeControl;
            TakeControlConfirmBtn.IsEnabled = bOpen && !bBusy && m_session.CanTakeControl;
            TakeControlCancelBtn.IsEnabled = bOpen && !bBusy;
            // The confirmation panel is hidden as soon as any of its conditions fails, so it does
            // not stay open once the vault is writable or closed.
            if (!bOpen || !bReadOnly || !m_session.CanTakeControl)
                TakeControlConfirmPanel.IsVisible = false;

            if (bBusy)
            {
                // While a save runs, the banner is forced to the saving text. Nothing here hides
                // it afterwards; SaveVaultAsync replaces the text with the result through
                // ShowSaveBanner.
                SaveBannerText.Text = "Guardando base de datos…";
                SaveBanner.IsVisible = true;
            }

            GroupList.IsEnabled = bOpen && !bBusy;
            EntryList.IsEnabled = bOpen && !bBusy;
            SearchBox.IsEnabled = bOpen && !bBusy;
            SortCombo.IsEnabled = bOpen && !bBusy;
            TrashBtn.IsEnabled = bOpen && !bBusy;
            SaveVaultBtn.IsEnabled = bEditEnabled;
            ChangeKeyBtn.IsEnabled = bEditEnabled;
            HygieneBtn.IsEnabled = bOpen && !bBusy;
            ImportFenmeLiaBundleBtn.IsEnabled = bEditEnabled;
            // The null check guards the hygiene panel. Hiding it when the vault closes keeps it
            // from staying on screen over the unlock view.
            if (!bOpen && HygienePanel != null)
                HygienePanel.IsVisible = false;   // base cerrada o bloqueada: no deja una ventana colgada
            AddAttachmentBtn.IsEnabled = bEditEnabled && m_entry != null;
            ConfirmChangeKeyBtn.IsEnabled = bEditEnabled;
            CancelChangeKeyBtn.IsEnabled = bOpen && !bBusy;
            PurgeConfirmBtn.IsEnabled = bEditEnabled;
            PurgeSkipBtn.IsEnabled = bOpen && !bBusy;
            NewGroupBtn.IsEnabled = bEditEnabled;
            EditGroupBtn.IsEnabled = bEditEnabled && bGroupSelected;
            MoveGroupBtn.IsEnabled = bEditEnabled && bGroupSelected && !bRootSelected;
            DeleteGroupBtn.IsEnabled = bEditEnabled && bGroupSelected && !bRootSelected;
            SaveGroupBtn.IsEnabled = bEditEnabled;
            NewEntryBtn.IsEnabled = bEditEnabled;
            EditEntryBtn.IsEnabled = bEditEnabled && m_entry is not null;
            EditEntryInlineBtn.IsEnabled = bEditEnabled && m_entry is not null;
            MoveEntryBtn.IsEnabled = bEditEnabled && m_entry is not null;
            DeleteEntryBtn.IsEnabled = bEditEnabled && m_entry is not null;
            ConfirmMoveEntryBtn.IsEnabled = bEditEnabled && m_entry is not null;
            SaveEntryFormBtn.IsEnabled = bEditEnabled;
            ExtCopyPathBox.IsEnabled = bEditEnabled;
            ExtCopyBrowseBtn.IsEnabled = bEditEnabled;
            ExtSaveCopyBtn.IsEnabled = bEditEnabled;
            ExtOverwritePromptBtn.IsEnabled = bEditEnabled;
            ExtOverwriteConfirmBtn.IsEnabled = bEditEnabled;
            ExtOverwriteAbortBtn.IsEnabled = bOpen && !bBusy;
            ExtCancelBtn.IsEnabled = bOpen && !bBusy;
            UnsavedSaveBtn.IsEnabled = bEditEnabled;
            UnsavedDiscardBtn.IsEnabled = bOpen && !bBusy;
            UnsavedCancelBtn.IsEnabled = bOpen && !bBusy;
            MemoryRecoverySaveBox.IsEnabled = bOpen && !bBusy;
            MemoryRecoveryBrowseBtn.IsEnabled = bOpen && !bBusy;
            MemoryRecoverySaveBtn.IsEnabled = bOpen && !bBusy;
            MemoryRecoveryDiscardBtn.IsEnabled = bOpen && !bBusy;
        }

        /// <summary>
        /// The text is always set. The colour changes only if the Warn or Muted resource exists and
        /// is a brush; otherwise the previous foreground is kept. An empty message hides the
        /// banner.
        /// </summary>
        private void ShowSaveBanner(string strMessage, bool error = false)
        {
            SaveBannerText.Text = strMessage ?? string.Empty;
            if (this.TryFindResource(error ? "Warn" : "Muted", out object? res) && res is Avalonia.Media.IBrush br)
                SaveBannerText.Foreground = br;
            SaveBanner.IsVisible = !string.IsNullOrEmpty(strMessage);
        }

        /// <summary>
        /// Ignored during a rebuild or a save. m_entry is cleared first so that RefreshEntries does
        /// not try to reselect an entry from the previous group.
        /// </summary>
        private void Group_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (m_bRefreshingUi || IsBusySaving)
                return;
            m_entry = null;
            RefreshEntries();
            UpdateUiState();
        }

        /// <summary>
        /// A new search likewise drops the current entry, so no entry is selected after the list is
        /// filtered again.
        /// </summary>
        private void Search_TextChanged(object? sender, TextChangedEventArgs e)
        {
            if (m_bRefreshingUi || IsBusySaving)
                return;
            m_entry = null;
            RefreshEntries();
        }

        /// <summary>
        /// Skipped while RefreshGroups is replacing lists or a save is running, so programmatic
        /// selection changes do not rebuild the detail pane.
        /// </summary>
        private void Entry_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (m_bRefreshingUi || IsBusySaving)
                return;
            ShowEntry(EntryList.SelectedItem as VaultEntry);
        }

        private void Reveal_Click(object? sender, RoutedEventArgs e)
        {
            if (m_entry is null)
                return;
            // Each click flips the state. The password is read from the entry only when it is
            // being revealed, and the mask comes back on the next click or on any ShowEntry.
            m_bRevealed = !m_bRevealed;
            DPassword.Text = m_bRevealed ? m_entry.ReadPassword() : Mask;
            RevealBtn.Content = UiStrings.Get(m_bRevealed ? "detail.hide" : "detail.reveal", m_lang);
        }

        private void SaveVault_Click(object? sender, RoutedEventArgs e)
        {
            SaveVault();
        }

        /// <summary>
        /// An async void wrapper so that the click handler can start a save without awaiting it.
        /// SaveVaultAsync returns a Task for callers that need to wait for the save to finish.
        /// </summary>
        private async void SaveVault()
        {
            await SaveVaultAsync();
        }

        // El guardado corre detrás del await: sin esto, cerrar la ventana o bloquear la base mientras
        // la escritura sigue a medias habría desechado el cambio que el propio guardado terminase
        // escribiendo (p. ej. Guardar y salir de repente descartando la entrada editada).
        private async System.Threading.Tasks.Task SaveVaultAsync()
        {
            // Nothing is saved when the window is closed, the session is closed or the vault view
            // is hidden. A read-only vault shows its reason, or ReadOnlyMessage() when there is
            // none, as an error banner instead.
            if (m_bClosed || !m_session.IsOpen || !VaultView.IsVisible)
                return;
            if (m_session.IsReadOnly)
            {
                ShowSaveBanner(m_session.ReadOnlyReason ?? ReadOnlyMessage(), error: true);
                return;
            }
            // The in-flight counter is raised before UpdateUiState so the controls are recomputed
            // with the save counted. It is lowered in the finally even if Save throws.
            m_nSavesInFlight++;
            UpdateUiState();
            VaultSaveResult? r = null;
            System.Exception? exErr = null;
            try
            {
                r = await RunSession(() => m_session.Save(null));
            }
            catch (System.Exception ex)
            {
                exErr = ex;
            }
            finally
            {
                m_nSavesInFlight--;
            }

            // Igual que en Desbloquear/Crear: mientras el guardado corría el usuario pudo
            // bloquear o cerrar la ventana; no volver a pintar esta vista sobre la base cerrada.
            if (m_bClosed || !m_session.IsOpen || !VaultView.IsVisible)
                return;

            // This runs after the counter drops, so the controls enabled again by the finished
            // save are recomputed before the result banner is shown.
            UpdateUiState();
            if (exErr != null)
            {
                ShowSaveBanner("No se pudo guardar: " + exErr.Message,
                    error: true);
            }
            else if (r != null)
            {
                // On an external change, the panel with its suggested copy path and the red save
                // banner both show the same message.
                if (r.Outcome == VaultSaveOutcome.ExternalChange)
                {
                    ShowExternalChangeBanner(r.Message);
                    ShowSaveBanner(r.Message, error: true);
                }
                else
                {
                    // Only Saved hides the external-change panel and, when the buffer's path
                    // matches, discards the in-memory recovery copy. Any other outcome's message
                    // is shown in the error colour.
                    if (r.Outcome == VaultSaveOutcome.Saved)
                    {
                        HideExternalChangeBanner();
                        // Guardó bien: lo que había en la copia de recuperación de RAM ya está en disco,
                        // así que se borra del todo (no hay nada que seguir ofreciendo restaurar).
                        if (SameFullPath(m_strMemoryEmergencyDbPath, m_session.FilePath))
                        {
                            ClearMemoryEmergencyBuffer();
                            MemoryRecoveryBanner.IsVisible = false;
                        }
                    }
                    ShowSaveBanner(r.Message, error: r.Outcome != VaultSaveOutcome.Saved);
                }
            }
        }

        /// <summary>Sugerencia de nombre para guardar una copia de la base principal: la misma ruta
        /// con «-copia-AAAAMMDD-HHMMSS» sin pisar nada (si ya existe ese nombre, añade un sufijo).</summary>
        private static string SuggestCopyPath(string strBasePath)
        {
            // An empty base path gives an empty suggestion, which leaves the copy path box blank.
            if (string.IsNullOrEmpty(strBasePath))
                return string.Empty;
            string? strDir = Path.GetDirectoryName(strBasePath);
            if (strDir is null) strDir = string.Empty;
            string strName = Path.GetFileNameWithoutExtension(strBasePath);
            string strExt = Path.GetExtension(strBasePath);
            // A file without an extension gets .kdbx. For dir/vault.kdbx the first candidate is
            // dir/vault-copia-<UTC stamp>.kdbx.
            if (string.IsNullOrEmpty(strExt))
                strExt = ".kdbx";
            string strStamp = System.DateTime.UtcNow.ToString("yyyyMMdd-HHmmss",
                System.Globalization.CultureInfo.InvariantCulture);
            string strBase = Path.Combine(strDir, strName + "-copia-" + strStamp);
            string strCandidate = strBase + strExt;
            // The counter starts at 2, so the first name taken is tried as is, then <stamp>-2,
            // <stamp>-3 and so on, until one is not an existing file.
            int i = 2;
            while (File.Exists(strCandidate))
            {
                strCandidate = strBase + "-" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + strExt;
                i++;
            }
            return strCandidate;
        }

        /// <summary>
        /// Each call replaces whatever path was typed before with a fresh suggestion, and hides the
        /// overwrite confirmation and any earlier error.
        /// </summary>
        private void ShowExternalChangeBanner(string strMessage)
        {
            ExternalChangeText.Text = strMessage ?? string.Empty;
            ExtCopyPathBox.Text = SuggestCopyPath(m_session.FilePath);
            ExtOverwriteConfirmPanel.IsVisible = false;
            ExtErrorText.IsVisible = false;
            ExternalChangeBanner.IsVisible = true;
        }

        /// <summary>
        /// Hides the overwrite confirmation and wipes the error text as well, so a later
        /// ShowExternalChangeBanner starts clean.
        /// </summary>
        private void HideExternalChangeBanner()
        {
            ExternalChangeBanner.IsVisible = false;
            ExtOverwriteConfirmPanel.IsVisible = false;
            ExtErrorText.IsVisible = false;
            ExtErrorText.Text = string.Empty;
        }

        private async void ExtCopyBrowse_Click(object? sender, RoutedEventArgs e)
        {
            // La sugerencia del panel puede traer ya la extensión; usarla de nombre por defecto.
            string strDefault = Path.GetFileName((ExtCopyPathBox.Text ?? string.Empty).Trim());
            if (string.IsNullOrEmpty(strDefault))
                strDefault = "copia.kdbx";

            string? strFile = await PickSaveFileAsync("Guardar copia de la base",
                strDefault, "kdbx", "Bases de datos KDBX", new string[] { "*.kdbx" }, true);
            if (strFile != null)
                ExtCopyPathBox.Text = strFile;
        }

        private async void MemoryRecoveryBrowse_Click(object? sender, RoutedEventArgs e)
        {
            // The same rule as ExtCopyBrowse_Click: the file name from the box is the default,
            // with recuperacion.kdbx as the fallback. Cancelling keeps the current text.
            string strDefault = Path.GetFileName((MemoryRecoverySaveBox.Text ?? string.Empty).Trim());
            if (string.IsNullOrEmpty(strDefault))
                strDefault = "recuperacion.kdbx";

            string? strFile = await PickSaveFileAsync("Guardar recuperación en disco",
                strDefault, "kdbx", "Bases de datos KDBX", new string[] { "*.kdbx" }, true);
            if (strFile != null)
                MemoryRecoverySaveBox.Text = strFile;
        }
    }
}
