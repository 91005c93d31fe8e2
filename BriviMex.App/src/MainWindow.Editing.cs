/*
 * Handles the editing and saving actions of the main vault window: saving a copy or overwriting
 * when the file changed on disk, taking control of the vault, the unsaved-changes prompt before
 * closing or locking, recovery of the memory emergency buffer, group and entry create, rename,
 * move and delete, clipboard copying with timed clearing, and the master-key change panel. The
 * async save-style handlers share one pattern. Each returns while IsBusySaving is true, raises
 * m_nSavesInFlight, runs the session call through RunSession, lowers the counter in finally, and
 * re-checks the window, session and view before touching the UI. Synchronous edits call m_session
 * directly and show any exception text in the matching panel. Password, rich-field and
 * clipboard-hash buffers are zeroed after use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

using KeePassLib.Utility;

using BriviMex.Shared;
using BriviMex.Shell;

namespace BriviMex.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Writes the open vault to a separate path typed by the user, keeping the original file
        /// untouched. The success banner says the original still has unsaved changes.
        /// </summary>
        private async void ExtSaveCopy_Click(object sender, RoutedEventArgs e)
        {
            if (IsBusySaving || m_bClosed || !m_session.IsOpen)
                return;

            // Trims whitespace first and then surrounding double quotes, so a pasted `
            // "D:\copia.kdbx" ` becomes D:\copia.kdbx. A quote followed by inner spaces would
            // survive the first trim and then stop the second.
            string strPath = (ExtCopyPathBox.Text ?? string.Empty).Trim().Trim('"');
            if (strPath.Length == 0)
            {
                ExtErrorText.Text = "Indique una ruta para guardar la copia.";
                ExtErrorText.IsVisible = true;
                return;
            }

            ExtErrorText.IsVisible = false;
            // The counter is raised before UpdateUiState so the UI shows the busy state during the
            // await. It is lowered in finally, so a throwing save cannot leave it stuck.
            m_nSavesInFlight++;
            UpdateUiState();

            VaultSaveResult res = null;
            Exception ex = null;
            try
            {
                // Any exception from the awaited session call is stored in ex instead of
                // propagating. This lets the finally block restore the counter before the outcome
                // is reported.
                res = await RunSession(delegate
                {
                    return m_session.SaveCopy(strPath);
                });
            }
            catch (Exception e2)
            {
                ex = e2;
            }
            finally
            {
                m_nSavesInFlight--;
            }

            // While the save was awaited, the window may have closed, the session may have been
            // closed, or the vault view may have been hidden. In any of those cases the handler
            // stops without touching the panel.
            if (m_bClosed || !m_session.IsOpen || !VaultView.IsVisible)
                return;

            UpdateUiState();

            if (ex != null)
            {
                ExtErrorText.Text = "No se pudo guardar la copia: " + ex.Message;
                ExtErrorText.IsVisible = true;
            }
            else if (res != null)
            {
                // Only a Saved outcome clears the external-change banner. Every other outcome puts
                // the session's message into the panel's error text. If both res and ex are null,
                // nothing is shown.
                if (res.Outcome == VaultSaveOutcome.Saved)
                {
                    HideExternalChangeBanner();
                    ShowSaveBanner("Copia guardada en «" + Path.GetFileName(strPath) + "»; la base original sigue con cambios sin guardar.", false);
                }
                else
                {
                    ExtErrorText.Text = res.Message;
                    ExtErrorText.IsVisible = true;
                }
            }
        }

        /// <summary>
        /// Each click flips the overwrite confirmation panel, so a second click hides it again. Any
        /// earlier error text is hidden first.
        /// </summary>
        private void ExtOverwritePrompt_Click(object sender, RoutedEventArgs e)
        {
            if (IsBusySaving)
                return;
            ExtErrorText.IsVisible = false;
            ExtOverwriteConfirmPanel.IsVisible = !ExtOverwriteConfirmPanel.IsVisible;
        }

        private void ExtOverwriteAbort_Click(object sender, RoutedEventArgs e)
        {
            ExtOverwriteConfirmPanel.IsVisible = false;
            ExtErrorText.IsVisible = false;
        }

        /// <summary>
        /// Overwrites the vault's own file after confirmation and uses the same in-flight counter
        /// pattern as the copy save. The outcome has three branches: Saved, with an optional note
        /// about a set-aside external file; ExternalChanged, which raises both the external-change
        /// banner and an error save banner; and any other outcome, which goes to the panel's error
        /// text.
        /// </summary>
        private async void ExtOverwriteConfirm_Click(object sender, RoutedEventArgs e)
        {
            if (IsBusySaving || m_bClosed || !m_session.IsOpen)
                return;

            ExtErrorText.IsVisible = false;
            m_nSavesInFlight++;
            UpdateUiState();
            VaultSaveResult res = null;
            Exception ex = null;
            try
            {
                res = await RunSession(delegate
                {
                    return m_session.SaveOverwrite(null);
                });
            }
            catch (Exception e2)
            {
                ex = e2;
            }
            finally
            {
                m_nSavesInFlight--;
            }

            if (m_bClosed || !m_session.IsOpen || !VaultView.IsVisible)
                return;

            UpdateUiState();
            if (ex != null)
            {
                ExtErrorText.Text = "No se pudo sobrescribir la base: " + ex.Message;
                ExtErrorText.IsVisible = true;
            }
            else if (res != null)
            {
                if (res.Outcome == VaultSaveOutcome.Saved)
                {
                    HideExternalChangeBanner();
                    string strMsg = "Base sobrescrita y guardada.";
                    // Only the file name of AsidePath is shown in the banner, not the full
                    // directory path. An empty or null AsidePath keeps the short message.
                    if (!string.IsNullOrEmpty(res.AsidePath))
                        strMsg = "Base sobrescrita y guardada (fichero externo apartado como «" + Path.GetFileName(res.AsidePath) + "»).";
                    ShowSaveBanner(strMsg, false);
                }
                else if (res.Outcome == VaultSaveOutcome.ExternalChanged)
                {
                    ShowExternalChangeBanner(res.Message);
                    ShowSaveBanner(res.Message, true);
                }
                else
                {
                    ExtErrorText.Text = res.Message;
                    ExtErrorText.IsVisible = true;
                }
            }
        }

        /// <summary>
        /// Hides the external-change banner without saving. The banner says the changes remain in
        /// memory, so the session's modified state is left as it is.
        /// </summary>
        private void ExtCancel_Click(object sender, RoutedEventArgs e)
        {
            HideExternalChangeBanner();
            ShowSaveBanner("Guardado cancelado; los cambios siguen en memoria sin guardar.", false);
        }

        /// <summary>
        /// Fallback text, used when the session reports read-only but gives a null ReadOnlyReason.
        /// </summary>
        private string ReadOnlyMessage()
        {
            return "La base está abierta en solo lectura; no se puede guardar.";
        }

        /// <summary>
        /// The confirmation panel toggles only when the session says control can be taken and no
        /// save is running; otherwise the click does nothing.
        /// </summary>
        private void TakeControl_Click(object sender, RoutedEventArgs e)
        {
            if (IsBusySaving || !m_session.CanTakeControl)
                return;
            TakeControlConfirmPanel.IsVisible = !TakeControlConfirmPanel.IsVisible;
        }

        private void TakeControlCancel_Click(object sender, RoutedEventArgs e)
        {
            TakeControlConfirmPanel.IsVisible = false;
        }

        /// <summary>
        /// The session's CanTakeControl is checked again here, because it can change between
        /// opening the confirmation panel and confirming it.
        /// </summary>
        private async void TakeControlConfirm_Click(object sender, RoutedEventArgs e)
        {
            if (IsBusySaving || m_bClosed || !m_session.IsOpen || !m_session.CanTakeControl)
                return;

            TakeControlConfirmPanel.IsVisible = false;
            // Counts as a save in flight so other saves and edits wait for the take-over.
            m_nSavesInFlight++;
            UpdateUiState();
            VaultTakeControlResult res = null;
            Exception ex = null;
            try
            {
                res = await RunSession(delegate
                {
                    return m_session.TakeControl();
                });
            }
            catch (Exception e2)
            {
                ex = e2;
            }
            finally
            {
                m_nSavesInFlight--;
            }

            if (m_bClosed || !m_session.IsOpen || !VaultView.IsVisible)
                return;

            UpdateUiState();
            // An exception or a result with Succeeded false is shown as an error banner. A
            // successful take-over shows the session's own message as a normal banner.
            if (ex != null)
                ShowSaveBanner("No se pudo tomar el control: " + ex.Message, true);
            else if (res != null)
                ShowSaveBanner(res.Message, !res.Succeeded);
        }

        /// <summary>
        /// Resetting the pending action means a later discard or save cannot replay a close or lock
        /// that the user cancelled.
        /// </summary>
        private void UnsavedCancel_Click(object sender, RoutedEventArgs e)
        {
            m_pendingLeave = PendingLeaveAction.None;
            UnsavedClosePanel.IsVisible = false;
        }

        /// <summary>
        /// The pending action is read and cleared before acting, so a repeated click cannot repeat
        /// it. Close calls ForceClose. Any other value, including None, goes to
        /// LockVaultCore(null).
        /// </summary>
        private async void UnsavedDiscard_Click(object sender, RoutedEventArgs e)
        {
            if (IsBusySaving)
                return;
            PendingLeaveAction act = m_pendingLeave;
            m_pendingLeave = PendingLeaveAction.None;
            UnsavedClosePanel.IsVisible = false;

            if (act == PendingLeaveAction.Close)
                ForceClose();
            else
                await LockVaultCore(null);
        }

        /// <summary>
        /// Commits any pending entry draft, saves, and then performs the close or lock that
        /// triggered the prompt. The pending action is cleared up front. If the draft commit fails,
        /// the user has to start leaving again. With None, the handler only saves.
        /// </summary>
        private async void UnsavedSave_Click(object sender, RoutedEventArgs e)
        {
            if (IsBusySaving || m_bClosed || !m_session.IsOpen)
                return;

            PendingLeaveAction act = m_pendingLeave;
            m_pendingLeave = PendingLeaveAction.None;
            UnsavedClosePanel.IsVisible = false;

            if (!TryCommitPendingDraftForLeave(false))
                return;

            await SaveVaultAsync();

            // The leave action runs only if the session is still open and no longer modified. A
            // failed or rejected save therefore keeps the window open with its changes.
            if (m_bClosed || !m_session.IsOpen || m_session.IsModified)
                return;

            if (act == PendingLeaveAction.Close)
                ForceClose();
            else if (act == PendingLeaveAction.Lock)
                await LockVaultCore(null);
        }

        /// <summary>
        /// Drops the emergency buffer and hides the recovery banner and its error, without writing
        /// anything.
        /// </summary>
        private void MemoryRecoveryDiscard_Click(object sender, RoutedEventArgs e)
        {
            ClearMemoryEmergencyBuffer();
            MemoryRecoveryErrorText.IsVisible = false;
            MemoryRecoveryBanner.IsVisible = false;
        }

        /// <summary>
        /// Saves the bytes held in m_pbMemoryEmergency to a user-chosen file. The target is only
        /// whitespace-trimmed, unlike the copy path, which also strips quotes. On a Saved outcome
        /// the buffer is cleared and the banner hidden. Any other result keeps both, so the user
        /// can retry with another path.
        /// </summary>
        private async void MemoryRecoverySave_Click(object sender, RoutedEventArgs e)
        {
            if (IsBusySaving || m_bClosed || !m_session.IsOpen || m_pbMemoryEmergency == null)
                return;

            string strTarget = (MemoryRecoverySaveBox.Text ?? string.Empty).Trim();
            MemoryRecoveryErrorText.IsVisible = false;
            if (strTarget.Length == 0)
            {
                MemoryRecoveryErrorText.Text = "Indique dónde guardar la copia recuperada.";
                MemoryRecoveryErrorText.IsVisible = true;
                return;
            }

            // The buffer reference is captured before the await so the save still has it if the
            // field is set to null meanwhile.
            byte[] pbCopy = m_pbMemoryEmergency;
            // Uses the same in-flight counter as the other saves, so edits and other saves are
            // refused while the recovery copy is written.
            m_nSavesInFlight++;
            UpdateUiState();
            VaultSaveResult res = null;
            Exception ex = null;
            try
            {
                res = await RunSession(delegate
                {
                    return m_session.SaveMemoryEmergencyCopy(pbCopy, strTarget);
                });
            }
            catch (Exception e2)
            {
                ex = e2;
            }
            finally
            {
                m_nSavesInFlight--;
            }

            if (m_bClosed || !m_session.IsOpen || !VaultView.IsVisible)
                return;

            UpdateUiState();
            if (ex != null)
            {
                MemoryRecoveryErrorText.Text = "No se pudo guardar la copia: " + ex.Message;
                MemoryRecoveryErrorText.IsVisible = true;
            }
            else if (res != null && res.Outcome == VaultSaveOutcome.Saved)
            {
                // The buffer is cleared only after a confirmed Saved outcome, so a failed write
                // still leaves the data available for another attempt.
                ClearMemoryEmergencyBuffer();
                MemoryRecoveryBanner.IsVisible = false;
                ShowSaveBanner(res.Message, false);
            }
            else if (res != null)
            {
                MemoryRecoveryErrorText.Text = res.Message;
                MemoryRecoveryErrorText.IsVisible = true;
            }
        }

        /// <summary>
        /// Configures the shared group panel for one of three modes and refuses while saving or
        /// when the session is read-only. Create shows the name box and the parent list. Rename
        /// shows only the name, prefilled from the target. Move shows only the destination list.
        /// m_groupPanelMode and m_editingGroup remember the mode and target until SaveGroup_Click
        /// or CancelGroup_Click resets them.
        /// </summary>
        private void OpenGroupPanel(GroupPanelMode mode, VaultGroup vgTarget)
        {
            if (IsBusySaving)
            {
                ShowSaveBanner("Hay un guardado en curso; espere a que termine para editar.", true);
                return;
            }
            if (m_session.IsReadOnly)
            {
                ShowSaveBanner(m_session.ReadOnlyReason ?? ReadOnlyMessage(), true);
                return;
            }

            m_groupPanelMode = mode;
            m_editingGroup = vgTarget;
            GroupErrorText.IsVisible = false;
            // Mode to field mapping: Create needs name and parent, Rename needs only the name, and
            // Move needs only the parent.
            bool needName = mode == GroupPanelMode.Create || mode == GroupPanelMode.Rename;
            bool needParent = mode == GroupPanelMode.Create || mode == GroupPanelMode.Move;
            GroupNameBox.IsVisible = needName;
            GroupParentCombo.IsVisible = needParent;
            GroupEditTitle.Text = mode == GroupPanelMode.Rename ? "Renombrar grupo"
                : (mode == GroupPanelMode.Create ? "Grupo nuevo" : "Mover grupo a:");
            GroupNameBox.Text = mode == GroupPanelMode.Rename && vgTarget != null ? vgTarget.Name : string.Empty;

            if (needParent)
            {
                List<GroupChoice> lstDest = BuildGroupChoices();
                GroupParentCombo.ItemsSource = lstDest;
                // The first choice is the default selection; an empty list leaves the combo with
                // no selection.
                GroupChoice gcStart = lstDest.Count > 0 ? lstDest[0] : null;
                // For Create with a selected group, that group is preselected as the parent. For
                // example, creating while "Correo" is selected proposes a child of "Correo". Move
                // always starts on the first choice.
                if (mode == GroupPanelMode.Create && vgTarget != null && !string.IsNullOrEmpty(vgTarget.Uuid))
                {
                    foreach (GroupChoice gc in lstDest)
                    {
                        if (gc.Group.Uuid == vgTarget.Uuid)
                        {
                            gcStart = gc;
                            break;
                        }
                    }
                }
                GroupParentCombo.SelectedItem = gcStart;
            }

            GroupEditPanel.IsVisible = true;
            if (needName)
                GroupNameBox.Focus();
        }

        /// <summary>
        /// The selected group, if any, becomes the proposed parent. With no selection, null is
        /// passed and the parent list keeps its first choice.
        /// </summary>
        private void NewGroup_Click(object sender, RoutedEventArgs e)
        {
            GroupRow gr = GroupList.SelectedItem as GroupRow;
            OpenGroupPanel(GroupPanelMode.Create, gr != null ? gr.Group : null);
        }

        private void EditGroup_Click(object sender, RoutedEventArgs e)
        {
            GroupRow gr = GroupList.SelectedItem as GroupRow;
            if (gr == null || gr.Group == null || string.IsNullOrEmpty(gr.Group.Uuid))
                return;
            OpenGroupPanel(GroupPanelMode.Rename, gr.Group);
        }

        /// <summary>
        /// Groups with Depth 0 are ignored here and in DeleteGroup_Click, so they can be neither
        /// moved nor deleted from this window.
        /// </summary>
        private void MoveGroup_Click(object sender, RoutedEventArgs e)
        {
            GroupRow gr = GroupList.SelectedItem as GroupRow;
            if (gr == null || gr.Group == null || string.IsNullOrEmpty(gr.Group.Uuid) || gr.Group.Depth == 0)
                return;
            OpenGroupPanel(GroupPanelMode.Move, gr.Group);
        }

        private void CancelGroup_Click(object sender, RoutedEventArgs e)
        {
            m_groupPanelMode = GroupPanelMode.None;
            m_editingGroup = null;
            GroupEditPanel.IsVisible = false;
            GroupErrorText.IsVisible = false;
        }

        /// <summary>
        /// Dispatches the panel's action to the session according to m_groupPanelMode and focuses
        /// the resulting group in the refreshed list. Names are trimmed; any further validation
        /// happens in the session. The panel state is reset only after the session call returns. A
        /// thrown exception leaves the panel open with its message so the user can correct the
        /// input. With mode None, the panel just closes.
        /// </summary>
        private void SaveGroup_Click(object sender, RoutedEventArgs e)
        {
            if (IsBusySaving)
            {
                ShowSaveBanner("Hay un guardado en curso; espere a que termine para editar.", true);
                return;
            }
            GroupErrorText.IsVisible = false;

            try
            {
                VaultGroup gFocus = null;
                if (m_groupPanelMode == GroupPanelMode.Create)
                {
                    GroupChoice gcParent = GroupParentCombo.SelectedItem as GroupChoice;
                    string strName = (GroupNameBox.Text ?? string.Empty).Trim();
                    gFocus = m_session.CreateGroup(gcParent != null ? gcParent.Group : null, strName);
                }
                else if (m_groupPanelMode == GroupPanelMode.Rename)
                {
                    string strName = (GroupNameBox.Text ?? string.Empty).Trim();
                    gFocus = m_session.EditGroup(m_editingGroup, strName, null);
                }
                else if (m_groupPanelMode == GroupPanelMode.Move)
                {
                    GroupChoice gcDest = GroupParentCombo.SelectedItem as GroupChoice;
                    gFocus = m_session.MoveGroup(m_editingGroup, gcDest != null ? gcDest.Group : null);
                }

                m_groupPanelMode = GroupPanelMode.None;
                m_editingGroup = null;
                GroupEditPanel.IsVisible = false;
                RefreshGroups(gFocus != null ? gFocus.Uuid : null, null);
                UpdateUiState();
            }
            catch (Exception ex)
            {
                GroupErrorText.Text = ex.Message;
                GroupErrorText.IsVisible = true;
            }
        }

        /// <summary>
        /// Deletes the selected group immediately, with no confirmation step. The banner tells
        /// whether the session moved the group to the recycle bin or removed it for good.
        /// </summary>
        private void DeleteGroup_Click(object sender, RoutedEventArgs e)
        {
            if (IsBusySaving)
            {
                ShowSaveBanner("Hay un guardado en curso; espere a que termine para editar.", true);
                return;
            }
            GroupRow gr = GroupList.SelectedItem as GroupRow;
            if (gr == null || gr.Group == null || string.IsNullOrEmpty(gr.Group.Uuid) || gr.Group.Depth == 0)
                return;
            try
            {
                VaultDeleteOutcome outcome = m_session.DeleteGroup(gr.Group);
                m_groupPanelMode = GroupPanelMode.None;
                GroupEditPanel.IsVisible = false;
                RefreshGroups(string.Empty, null);
                ShowSaveBanner(outcome == VaultDeleteOutcome.MovedToRecycleBin ? "Grupo enviado a la Papelera." : "Grupo eliminado definitivamente.", false);
                UpdateUiState();
            }
            catch (Exception ex)
            {
                ShowSaveBanner(ex.Message, true);
            }
        }

        /// <summary>
        /// Any change in the edit password box marks it dirty, so SaveEntryForm_Click reads and
        /// sends the password.
        /// </summary>
        private void OnEditPwChanged(object sender, EventArgs e)
        {
            m_bPwDirty = true;
        }

        /// <summary>
        /// Resets the entry form completely: wipes the password box, removes the dynamic rich-field
        /// controls, and clears the editing entry and the password flags. It runs before opening a
        /// form as well as after saving or cancelling, so no state from an earlier form carries
        /// over.
        /// </summary>
        private void CloseEntryEditForm()
        {
            EditPwBox.Wipe();
            ClearDynamicEditControls();
            m_editingEntry = null;
            m_bPwLoadedOk = false;
            m_bPwDirty = false;
            EditPwRevealBtn.Content = UiStrings.Get("detail.reveal", m_lang);
            EditGenPopover.IsVisible = false;
            EntryFormErrorText.IsVisible = false;
            EntryEditView.IsVisible = false;
        }

        /// <summary>
        /// Opens the entry form for a new entry (null) or an existing one, after the same busy and
        /// read-only checks as the group panel. A new entry starts with both password flags true,
        /// so saving always reads the box, even when empty. An existing entry loads its password
        /// and starts not dirty, so an untouched password is not sent back.
        /// </summary>
        private void OpenEntryEditForm(VaultEntry veEdit)
        {
            if (IsBusySaving)
            {
                ShowSaveBanner("Hay un guardado en curso; espere a que termine para editar.", true);
                return;
            }
            if (m_session.IsReadOnly)
            {
                ShowSaveBanner(m_session.ReadOnlyReason ?? ReadOnlyMessage(), true);
                return;
            }

            CloseEntryEditForm();
            MoveEntryPanel.IsVisible = false;
            m_editingEntry = veEdit;
            DetailView.IsVisible = false;
            NoEntryText.IsVisible = false;

            if (veEdit == null)
            {
                EntryFormTitle.Text = m_lang == "en" ? "New entry" : "Nueva entrada";
                EditTitleBox.Text = string.Empty;
                EditUserBox.Text = string.Empty;
                EditUrlBox.Text = string.Empty;
                EditNotesBox.Text = string.Empty;
                m_bPwLoadedOk = true;
                m_bPwDirty = true;
            }
            else
            {
                EntryFormTitle.Text = m_lang == "en" ? "Edit entry" : "Editar entrada";
                EditTitleBox.Text = veEdit.Title;
                EditUserBox.Text = veEdit.UserName;
                EditUrlBox.Text = veEdit.Url;
                EditNotesBox.Text = veEdit.Notes;
                // The UTF-8 password bytes are zeroed in finally, even if LoadUtf8 throws, so the
                // plain copy does not outlive the load.
                byte[] pbCur = veEdit.ReadPasswordUtf8();
                try
                {
                    m_bPwLoadedOk = EditPwBox.LoadUtf8(pbCur);
                }
                finally
                {
                    MemUtil.ZeroByteArray(pbCur);
                }
                m_bPwDirty = false;
                // When the box cannot hold the stored password, it stays empty and a warning
                // explains that the password is kept unless a new one is typed.
                if (!m_bPwLoadedOk)
                {
                    EntryFormErrorText.Text = "La contraseña actual es demasiado larga o no es UTF-8 válido; no se modificará si no escribe otra nueva.";
                    EntryFormErrorText.IsVisible = true;
                }
            }

            // Rich fields are prepared after the basic fields are filled. For a new entry,
            // PrepareRichEditForm receives null.
            PrepareRichEditForm(veEdit);
            EntryEditView.IsVisible = true;
            UpdateUiState();
            EditTitleBox.Focus();
        }

        private void NewEntry_Click(object sender, RoutedEventArgs e)
        {
            OpenEntryEditForm(null);
        }

        private void EditEntry_Click(object sender, RoutedEventArgs e)
        {
            if (m_entry == null)
                return;
            OpenEntryEditForm(m_entry);
        }

        /// <summary>
        /// Toggles masking and switches the button label between the "detail.hide" and
        /// "detail.reveal" strings in the current language.
        /// </summary>
        private void EditPwReveal_Click(object sender, RoutedEventArgs e)
        {
            EditPwBox.Revealed = !EditPwBox.Revealed;
            EditPwRevealBtn.Content = UiStrings.Get(EditPwBox.Revealed ? "detail.hide" : "detail.reveal", m_lang);
        }

        /// <summary>
        /// The dirty flag is set only after generation succeeds. A failed generation shows its
        /// message and leaves the earlier password state.
        /// </summary>
        private void EditPwGen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EditPwBox.Generate(new PasswordGenOptions());
                m_bPwDirty = true;
            }
            catch (Exception ex)
            {
                EntryFormErrorText.Text = ex.Message;
                EntryFormErrorText.IsVisible = true;
            }
        }

        private void EditPwPhrase_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EditPwBox.GeneratePassphrase(new PassphraseGenOptions());
                m_bPwDirty = true;
            }
            catch (Exception ex)
            {
                EntryFormErrorText.Text = ex.Message;
                EntryFormErrorText.IsVisible = true;
            }
        }

        /// <summary>
        /// CloseEntryEditForm clears m_editingEntry but not m_entry. The selected entry therefore
        /// decides whether the detail view or the no-entry text comes back.
        /// </summary>
        private void CancelEntryForm_Click(object sender, RoutedEventArgs e)
        {
            VaultEntry veKeep = m_entry;
            CloseEntryEditForm();
            DetailView.IsVisible = veKeep != null;
            NoEntryText.IsVisible = veKeep == null;
            UpdateUiState();
        }

        /// <summary>
        /// Builds the entry fields from the form and creates or edits the entry through the
        /// session. Password bytes are read only for a new entry or after a change; otherwise
        /// pwdUtf8 stays null. The finally block zeroes the password and every rich-field buffer,
        /// whether the session call succeeded or threw.
        /// </summary>
        private void SaveEntryForm_Click(object sender, RoutedEventArgs e)
        {
            if (IsBusySaving)
            {
                ShowSaveBanner("Hay un guardado en curso; espere a que termine para editar.", true);
                return;
            }

            EntryFormErrorText.IsVisible = false;
            VaultEntryFields f = new VaultEntryFields
            {
                Title = EditTitleBox.Text ?? string.Empty,
                UserName = EditUserBox.Text ?? string.Empty,
                Url = EditUrlBox.Text ?? string.Empty,
                Notes = EditNotesBox.Text ?? string.Empty
            };

            byte[] pwdUtf8 = null;
            IDictionary<string, byte[]> rich = null;
            if (m_editingEntry == null || m_bPwDirty)
                pwdUtf8 = EditPwBox.GetUtf8();
            try
            {
                CollectRichEditFields(f, out rich);

                VaultEntry veResult;
                if (m_editingEntry == null)
                {
                    // A new entry goes into the selected group; with no group selected, null is
                    // passed to CreateEntry.
                    GroupRow grSel = GroupList.SelectedItem as GroupRow;
                    veResult = m_session.CreateEntry(grSel != null ? grSel.Group : null, f, pwdUtf8, rich);
                }
                else
                {
                    veResult = m_session.EditEntry(m_editingEntry, f, pwdUtf8, rich);
                }

                CloseEntryEditForm();
                // The form is closed before refreshing, and the list is refreshed with focus on
                // the saved entry's Uuid.
                RefreshGroups(null, veResult != null ? veResult.Uuid : null);
                UpdateUiState();
            }
            catch (Exception ex)
            {
                EntryFormErrorText.Text = ex.Message;
                EntryFormErrorText.IsVisible = true;
            }
            finally
            {
                if (pwdUtf8 != null)
                    MemUtil.ZeroByteArray(pwdUtf8);
                if (rich != null)
                {
                    foreach (byte[] rb in rich.Values)
                    {
                        if (rb != null)
                            MemUtil.ZeroByteArray(rb);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the move panel with fresh group choices, preselecting the first one, or none when
        /// the list is empty.
        /// </summary>
        private void MoveEntry_Click(object sender, RoutedEventArgs e)
        {
            if (IsBusySaving)
            {
                ShowSaveBanner("Hay un guardado en curso; espere a que termine para editar.", true);
                return;
            }
            if (m_entry == null)
                return;

            List<GroupChoice> lstMove = BuildGroupChoices();
            MoveEntryTargetCombo.ItemsSource = lstMove;
            MoveEntryTargetCombo.SelectedIndex = lstMove.Count > 0 ? 0 : -1;
            MoveEntryErrorText.IsVisible = false;
            MoveEntryPanel.IsVisible = true;
            UpdateUiState();
        }

        private void CancelMoveEntry_Click(object sender, RoutedEventArgs e)
        {
            MoveEntryPanel.IsVisible = false;
            MoveEntryErrorText.IsVisible = false;
        }

        /// <summary>
        /// Moves the selected entry to the chosen group. It then refreshes with focus on both the
        /// destination group and the moved entry, so the entry stays selected in its new place.
        /// Errors stay in the move panel.
        /// </summary>
        private void ConfirmMoveEntry_Click(object sender, RoutedEventArgs e)
        {
            if (IsBusySaving)
            {
                ShowSaveBanner("Hay un guardado en curso; espere a que termine para editar.", true);
                return;
            }
            if (m_entry == null)
                return;

            GroupChoice gcMoveTo = MoveEntryTargetCombo.SelectedItem as GroupChoice;
            if (gcMoveTo == null)
                return;

            try
            {
                VaultEntry veAfter = m_session.MoveEntry(m_entry, gcMoveTo.Group);
                MoveEntryPanel.IsVisible = false;
                RefreshGroups(gcMoveTo.Group.Uuid, veAfter.Uuid);
                UpdateUiState();
            }
            catch (Exception ex)
            {
                MoveEntryErrorText.Text = ex.Message;
                MoveEntryErrorText.IsVisible = true;
            }
        }

        /// <summary>
        /// Deletes the selected entry immediately, with no confirmation. m_entry is cleared before
        /// refreshing, so the detail actions see no selection afterwards.
        /// </summary>
        private void DeleteEntry_Click(object sender, RoutedEventArgs e)
        {
            if (IsBusySaving)
            {
                ShowSaveBanner("Hay un guardado en curso; espere a que termine para editar.", true);
                return;
            }
            if (m_entry == null)
                return;

            try
            {
                VaultDeleteOutcome outcome = m_session.DeleteEntry(m_entry);
                m_entry = null;
                RefreshGroups(null, null);
                ShowSaveBanner(outcome == VaultDeleteOutcome.MovedToRecycleBin ? "Entrada enviada a la Papelera." : "Entrada eliminada definitivamente.", false);
                UpdateUiState();
            }
            catch (Exception ex)
            {
                ShowSaveBanner(ex.Message, true);
            }
        }

        /// <summary>
        /// Copies a string field through a char array and clears the array once the copy finishes
        /// or fails. Null or empty values are skipped.
        /// </summary>
        private async void CopySecret(string str, string strWhat)
        {
            if (string.IsNullOrEmpty(str))
                return;
            char[] cs = str.ToCharArray();
            try
            {
                await CopyCharsAsync(cs, strWhat);
            }
            finally
            {
                Array.Clear(cs, 0, cs.Length);
            }
        }

        /// <summary>
        /// Puts the characters on the secret clipboard and arms the clear timer. A failed set only
        /// shows a status message and leaves any earlier hash and timer as they were. On success,
        /// the old hash is zeroed and replaced by the hash of these characters. The timer is
        /// restarted, so the countdown runs from the latest copy.
        /// </summary>
        private async Task CopyCharsAsync(char[] cs, string strWhat)
        {
            ISecretClipboard cb = SecretClipboard;
            if (cs == null || cs.Length == 0 || cb == null)
                return;
            try
            {
                await cb.SetAsync(cs);
            }
            catch (Exception)
            {
                StatusText.Text = "No se pudo copiar: el portapapeles está ocupado.";
                return;
            }
            ZeroClipHash();
            m_pbClipHash = SecretHash.Of(cs);
            m_tmClip.Stop();
            m_tmClip.Start();
            // The interval is rounded with Math.Round's default to-even rule: 12.4 s shows 12,
            // 12.5 s shows 12, and 13.5 s shows 14.
            StatusText.Text = strWhat + " en el portapapeles; se borra en "
                              + ((int)Math.Round(m_tmClip.Interval.TotalSeconds)).ToString() + " segundos.";
        }

        /// <summary>
        /// Zeroes the stored clipboard hash before dropping the reference, so the array does not
        /// keep the hash after it is released.
        /// </summary>
        private void ZeroClipHash()
        {
            if (m_pbClipHash != null)
                Array.Clear(m_pbClipHash, 0, m_pbClipHash.Length);
            m_pbClipHash = null;
        }

        /// <summary>
        /// Clears the clipboard only if it still holds what this window copied. The hash is taken
        /// and the field nulled first, so a repeated call finds nothing to clear. The clipboard's
        /// current hash is compared with the stored one, so text copied later by the user is not
        /// erased. Clipboard errors are ignored. If no hash was stored, the method returns without
        /// resetting the status text.
        /// </summary>
        private async Task ClearClipboardAsync()
        {
            m_tmClip.Stop();
            byte[] pbMine = m_pbClipHash;
            m_pbClipHash = null;
            ISecretClipboard cb = SecretClipboard;
            if (pbMine == null || cb == null)
                return;
            try
            {
                if (SecretHash.Equal(await cb.GetHashAsync(), pbMine))
                    await cb.ClearAsync();
            }
            catch (Exception)
            {
            }
            finally
            {
                Array.Clear(pbMine, 0, pbMine.Length);
            }
            StatusText.Text = StatusIdle;
        }

        private void CopyUser_Click(object sender, RoutedEventArgs e)
        {
            if (m_entry != null)
                CopySecret(m_entry.UserName, "Usuario");
        }

        /// <summary>
        /// Decodes the stored UTF-8 password into a char array sized exactly with GetCharCount. For
        /// example, "año1" is 5 bytes but 4 chars. The byte and char buffers are zeroed in finally,
        /// including on the early return for an empty password.
        /// </summary>
        private async void CopyPassword_Click(object sender, RoutedEventArgs e)
        {
            if (m_entry == null)
                return;
            byte[] pb = m_entry.ReadPasswordUtf8();
            char[] cs = null;
            try
            {
                if (pb.Length == 0)
                    return;
                cs = new char[StrUtil.Utf8.GetCharCount(pb, 0, pb.Length)];
                StrUtil.Utf8.GetChars(pb, 0, pb.Length, cs, 0);
                await CopyCharsAsync(cs, "Contraseña");
            }
            finally
            {
                MemUtil.ZeroByteArray(pb);
                if (cs != null)
                    Array.Clear(cs, 0, cs.Length);
            }
        }

        private void CopyUrl_Click(object sender, RoutedEventArgs e)
        {
            if (m_entry != null)
                CopySecret(m_entry.Url, "Dirección");
        }

        /// <summary>
        /// Empties all three master-password boxes, both when the panel opens and when it is
        /// cancelled.
        /// </summary>
        private void ClearChangeKeyBoxes()
        {
            CurrentMasterPwBox.Clear();
            NewMasterPwBox.Clear();
            ConfirmMasterPwBox.Clear();
        }

        /// <summary>
        /// Toggles the change-key panel, which is refused while saving, closed or read-only. The
        /// boxes are cleared on every toggle, the note depends on whether the vault uses a key
        /// file, and the purge confirmation is hidden. When the panel opens, focus goes to the
        /// current-password box.
        /// </summary>
        private void ChangeKey_Click(object sender, RoutedEventArgs e)
        {
            if (IsBusySaving || !m_session.IsOpen || m_session.IsReadOnly)
                return;

            ClearChangeKeyBoxes();
            ChangeKeyErrorText.IsVisible = false;
            ChangeKeyNoteText.Text = m_session.HasKeyFile
                ? "El fichero de clave actual se conservará junto con la nueva contraseña."
                : "Use tres entradas limpias; los búferes se ponen a cero al terminar.";
            PurgeConfirmPanel.IsVisible = false;
            ChangeKeyPanel.IsVisible = !ChangeKeyPanel.IsVisible;
            if (ChangeKeyPanel.IsVisible)
                CurrentMasterPwBox.Focus();
        }

        /// <summary>
        /// Closes the panel after emptying the password boxes, so typed passwords do not stay in
        /// hidden controls.
        /// </summary>
        private void CancelChangeKey_Click(object sender, RoutedEventArgs e)
        {
            ClearChangeKeyBoxes();
            ChangeKeyErrorText.IsVisible = false;
            ChangeKeyPanel.IsVisible = false;
        }
    }
}
