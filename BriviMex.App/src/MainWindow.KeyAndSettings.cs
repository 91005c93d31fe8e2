/*
 * Handles changing the vault's master key, the follow-up purge of copies that still use the old
 * key, and the window's language, theme, template and entry-detail setup. ConfirmChangeKey_Click
 * checks the three password boxes and runs the key change through RunSession while counting a save
 * in flight. It then either shows a checklist built by ShowPurgeConfirmation, which
 * PurgeConfirm_Click or PurgeSkip_Click closes, or runs an empty purge at once. Language and theme
 * are held in m_lang and m_theme, loaded from the settings file, and written back together with
 * the session's attachment limits. RenderRichDetail clears and then rebuilds the entry detail
 * pane.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using KeePassLib;
using KeePassLib.Utility;
using BriviMex.Shared;
using BriviMex.Shell;

namespace BriviMex.App
{
    public partial class MainWindow : Window
    {
        // --- Change master key and purge with checklist ---
        private async void ConfirmChangeKey_Click(object sender, RoutedEventArgs e)
        {
            // Ignore the click while a save is running, after the window has closed, or when no
            // vault is open, so a key change does not start on top of another save.
            if (IsBusySaving || m_bClosed || !m_session.IsOpen) return;
            ChangeKeyErrorText.IsVisible = false;
            // Each box yields its own UTF-8 array. The outer finally zeroes each one unless
            // ownership has already moved to a local that an inner finally zeroes.
            byte[] pbCurrent = CurrentMasterPwBox.GetUtf8();
            byte[] pbNew = NewMasterPwBox.GetUtf8();
            byte[] pbConfirm = ConfirmMasterPwBox.GetUtf8();
            try
            {
                // The comparison takes fixed time. On a mismatch nothing reaches the session, and
                // the outer finally still wipes all three buffers and clears the boxes.
                if (!VaultSession.FixedTimeEquals(pbNew, pbConfirm))
                {
                    ChangeKeyErrorText.Text = "La contraseña nueva y su confirmación no coinciden.";
                    ChangeKeyErrorText.IsVisible = true;
                    return;
                }
                // An empty new password is rejected unless the session reports a key file.
                if (pbNew.Length == 0 && !m_session.HasKeyFile)
                {
                    ChangeKeyErrorText.Text = "Escriba una contraseña maestra nueva.";
                    ChangeKeyErrorText.IsVisible = true;
                    return;
                }
                // Zero the confirmation buffer ASAP; the “new” copy is still needed for the key change.
                MemUtil.ZeroByteArray(pbConfirm);
                // Nulling the reference after zeroing keeps the outer finally from zeroing it a
                // second time.
                pbConfirm = null;

                // The in-flight count is raised before UpdateUiState so the busy state is shown
                // while the change runs.
                m_nSavesInFlight++;
                UpdateUiState();

                // Ownership of both buffers moves to the locals captured by the lambda. Nulling
                // the originals leaves the inner finally as the one place they are wiped, right
                // after ChangeMasterKey returns or throws.
                byte[] pbCurArg = pbCurrent; pbCurrent = null;
                byte[] pbNewArg = pbNew; pbNew = null;
                // The result and any exception are captured rather than thrown, so the UI work
                // below runs after the buffers are wiped and the count is lowered.
                VaultChangeKeyResult r = null;
                Exception exErr = null;
                try
                {
                    r = await RunSession(() => m_session.ChangeMasterKey(pbCurArg, pbNewArg, null));
                }
                catch (Exception ex) { exErr = ex; }
                finally
                {
                    if (pbCurArg != null) MemUtil.ZeroByteArray(pbCurArg);
                    if (pbNewArg != null) MemUtil.ZeroByteArray(pbNewArg);
                    // The count is lowered in finally so a thrown change does not leave the window
                    // marked busy.
                    m_nSavesInFlight--;
                }

                // After the await the window may have closed, the vault may have locked, or the
                // view may have changed. No UI is touched then, but the outer finally still clears
                // the boxes.
                if (m_bClosed || !m_session.IsOpen || !VaultView.IsVisible) return;
                // The protection label is refreshed from the session because it is read again
                // after the change.
                DbProtection.Text = m_session.Protection;
                UpdateUiState();
                ShowSaveBanner(null);
                if (exErr != null)
                {
                    ChangeKeyErrorText.Text = "No se pudo cambiar la clave: " + exErr.Message;
                    ChangeKeyErrorText.IsVisible = true;
                    return;
                }
                // A null result with no exception shows no message and leaves the change panel
                // open.
                if (r == null) return;
                // Any status other than Changed shows the message carried by the result and keeps
                // the panel open so the user can retry.
                if (r.Status != VaultChangeKeyStatus.Changed)
                {
                    ChangeKeyErrorText.Text = r.Message;
                    ChangeKeyErrorText.IsVisible = true;
                    return;
                }
                ChangeKeyPanel.IsVisible = false;

                // The in-memory emergency copy is discarded, along with its banner, only when it
                // belongs to this same vault file.
                if (SameFullPath(m_strMemoryEmergencyDbPath, m_session.FilePath))
                {
                    ClearMemoryEmergencyBuffer();
                    MemoryRecoveryBanner.IsVisible = false;
                }

                // When candidates exist, the purge waits for the checklist, and the user finishes
                // it with Confirm or Skip.
                if (r.PurgeCandidates != null && r.PurgeCandidates.Count > 0)
                {
                    ShowPurgeConfirmation(r.PurgeCandidates);
                    ShowSaveBanner("Clave maestra cambiada. Confirme la purga de las copias con la clave anterior.", false);
                }
                else
                {
                    // With no candidates the purge still runs with an empty selection and a .bak
                    // refresh, so the recovery copy is rewritten under the new key. It counts as a
                    // save in flight, as in PurgeConfirm_Click.
                    VaultPurgeResult pr = null;
                    m_nSavesInFlight++;
                    UpdateUiState();
                    try
                    {
                        // An empty selection with the refresh flag set deletes nothing chosen by
                        // the user but still asks for the recovery copy to be refreshed.
                        pr = await RunSession(
                            () => m_session.ExecuteConfirmedPurge(Array.Empty<string>(), true));
                    }
                    catch (Exception ex) { exErr = ex; }
                    finally { m_nSavesInFlight--; }
                    UpdateUiState();
                    // The banner is flagged as an error when the purge threw or some path failed; a
                    // null result leaves just the success text.
                    ShowSaveBanner("Clave maestra cambiada. " +
                        (exErr != null ? "No se pudo completar la purga: " + exErr.Message : pr != null ? pr.RemanenceNotice : string.Empty),
                        exErr != null || (pr != null && pr.FailedPaths.Count > 0));
                }
            }
            finally
            {
                // This finally covers every return path, validation failures included. Any buffer
                // still owned here is zeroed, and all three boxes are cleared, so every attempt
                // needs the passwords typed again.
                if (pbCurrent != null) MemUtil.ZeroByteArray(pbCurrent);
                if (pbNew != null) MemUtil.ZeroByteArray(pbNew);
                if (pbConfirm != null) MemUtil.ZeroByteArray(pbConfirm);
                ClearChangeKeyBoxes();
            }
        }

        /// <summary>
        /// Builds the purge checklist with one StackPanel row per candidate. Each row holds a
        /// CheckBox whose Tag is the file path, which PurgeConfirm_Click reads back, and an
        /// indented warning line when the candidate has one.
        /// </summary>
        private void ShowPurgeConfirmation(IList<VaultPurgeCandidate> lCandidates)
        {
            // Old rows are removed first so a second key change does not append to the previous
            // list.
            PurgeCandidatesList.Children.Clear();
            foreach (VaultPurgeCandidate c in lCandidates)
            {
                StackPanel row = new StackPanel { Spacing = 2 };
                CheckBox cb = new CheckBox
                {
                    Content = c.DisplayName + " — " + c.FilePath,
                    Tag = c.FilePath,
                    IsChecked = c.SelectedByDefault
                };
                row.Children.Add(cb);
                if (!string.IsNullOrEmpty(c.Warning))
                {
                    TextBlock warn = new TextBlock
                    {
                        Text = c.Warning,
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(24, 0, 0, 0)
                    };
                    object wBrush;
                    // The warning uses the "Warn" resource brush. If that resource is missing or
                    // is not a brush, the default foreground stays.
                    if (this.TryFindResource("Warn", out wBrush))
                    {
                        IBrush b = wBrush as IBrush;
                        if (b != null) warn.Foreground = b;
                    }
                    row.Children.Add(warn);
                }
                PurgeCandidatesList.Children.Add(row);
            }
            // This notice text is fixed Spanish and does not pass through UiStrings.
            PurgeNoticeText.Text =
                "Aviso (R10): los soportes SSD (TRIM) o copias del sistema pueden conservar sectores " +
                "previos fuera de BRIVIMEX.";
            // The panel is shown before UpdateUiState so the control states reflect the open
            // checklist.
            PurgeConfirmPanel.IsVisible = true;
            UpdateUiState();
        }

        private async void PurgeConfirm_Click(object sender, RoutedEventArgs e)
        {
            if (IsBusySaving || m_bClosed || !m_session.IsOpen) return;
            // The selection is collected by walking the rows. Children that are not StackPanels
            // are skipped, and only checked boxes with a string Tag count. Paths keep display
            // order, and duplicates are not removed.
            List<string> lSelected = new List<string>();
            foreach (Control ctl in PurgeCandidatesList.Children)
            {
                StackPanel row = ctl as StackPanel;
                if (row == null) continue;
                foreach (Control c in row.Children)
                {
                    CheckBox cb = c as CheckBox;
                    if (cb == null || cb.IsChecked != true) continue;
                    string fp = cb.Tag as string;
                    if (fp != null) lSelected.Add(fp);
                }
            }
            m_nSavesInFlight++;
            UpdateUiState();
            VaultPurgeResult res = null;
            Exception exErr = null;
            try
            {
                // Refresh the recovery .bak only when it was selected for purge or does not exist,
                // so an unselected existing copy is preserved.
                string strBak = Path.GetFullPath(m_session.FilePath + ".bak");
                // Case is ignored only where the directory separator is a backslash; elsewhere the
                // match is exact.
                StringComparer pathCmp = Path.DirectorySeparatorChar == '\\'
                    ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
                bool bBakSelected = false;
                foreach (string path in lSelected)
                {
                    // Each selected path is made absolute before comparing, so a relative or
                    // differently written form of the .bak path still matches.
                    if (pathCmp.Equals(Path.GetFullPath(path), strBak)) { bBakSelected = true; break; }
                }
                // Example: if the .bak exists and is unchecked, this is false and the file is
                // kept. If it is checked, this is true. If it is absent, this is true, so it gets
                // written.
                bool bRefreshBak = bBakSelected || !File.Exists(strBak);
                res = await RunSession(() => m_session.ExecuteConfirmedPurge(lSelected, bRefreshBak));
            }
            catch (Exception ex) { exErr = ex; }
            finally { m_nSavesInFlight--; }
            // The same post-await check as the key change. If the window closed or the view
            // changed, the checklist is left as it is.
            if (m_bClosed || !m_session.IsOpen || !VaultView.IsVisible) return;
            // The checklist closes after success and after failure alike, so a failed purge is not
            // offered again here.
            PurgeConfirmPanel.IsVisible = false;
            PurgeCandidatesList.Children.Clear();
            UpdateUiState();
            // An exception, or a result listing failed paths, marks the banner as an error.
            if (exErr != null) ShowSaveBanner("No se pudo completar la purga: " + exErr.Message, true);
            else if (res != null) ShowSaveBanner(res.Message, res.FailedPaths.Count > 0);
        }

        /// <summary>
        /// Skipping makes no session call. Every candidate file stays on disk, and the banner says
        /// so.
        /// </summary>
        private void PurgeSkip_Click(object sender, RoutedEventArgs e)
        {
            PurgeConfirmPanel.IsVisible = false;
            PurgeCandidatesList.Children.Clear();
            ShowSaveBanner("Purga omitida por el usuario: las copias anteriores permanecen en disco.", false);
            UpdateUiState();
        }

        // --- Language (ES/EN) and theme ---
        /// <summary>Settings file path; when null the default path is used.</summary>
        public string SettingsFilePath { get; set; }

        /// <summary>Optional path to the custom entry templates file.</summary>
        public string CustomTemplatesFilePath { get; set; }

        /// <summary>Picker for the file to add as an attachment.</summary>
        public Func<Task<string>> AttachmentOpenPickerAsync { get; set; }

        /// <summary>Picker for attachment export destination.</summary>
        public Func<string, Task<string>> AttachmentSavePickerAsync { get; set; }

        /// <summary>Picker for a certificate bundle to import.</summary>
        public Func<Task<string>> AinCertBundlePickerAsync { get; set; }

        public string CurrentLanguage { get { return m_lang; } }

        public string CurrentTheme { get { return m_theme; } }

        /// <summary>
        /// The TOTP timer is set to tick every second and refresh the code display. Item templates
        /// are set for both lists. Settings load before templates, and the final ApplyLanguage runs
        /// after both have loaded, in addition to the one inside ReloadUiSettings.
        /// </summary>
        private void InitRichUi()
        {
            m_tmTotp.Interval = TimeSpan.FromSeconds(1);
            m_tmTotp.Tick += (a, b) => UpdateTotpDisplay();
            GroupList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<object>((o, ns) => BuildGroupRowTemplate());
            EntryList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<object>((o, ns) => BuildTitleRowTemplate());
            PopulateCustomKindCombo();
            PopulateSortCombo();
            ReloadUiSettings();
            ReloadCustomTemplates();
            ApplyLanguage();
        }

        /// <summary>Load language/theme from <see cref="SettingsFilePath"/> and apply.</summary>
        public void ReloadUiSettings()
        {
            // A null SettingsFilePath falls back to the default path. If the file is missing,
            // m_lang, m_theme and the session limits keep their current values, but theme and
            // language are still applied.
            string strPath = SettingsFilePath ?? UiSettingsStore.DefaultFilePath();
            if (!string.IsNullOrEmpty(strPath) && File.Exists(strPath))
            {
                var settings = UiSettingsStore.Load(strPath);
                m_lang = UiStrings.NormalizeLang(settings.Language);
                m_theme = UiStrings.NormalizeTheme(settings.Theme);
                // The attachment warning and maximum sizes go into the session. SetLanguage and
                // SetTheme later save them back unchanged.
                m_session.WarnAttachmentBytes = settings.WarnAttachmentBytes;
                m_session.MaxAttachmentBytes = settings.MaxAttachmentBytes;
            }
            ApplyTheme();
            ApplyLanguage();
        }

        /// <summary>Reload custom entry templates from disk.</summary>
        public void ReloadCustomTemplates()
        {
            string strPath = CustomTemplatesFilePath ?? CustomEntryTemplateStore.DefaultFilePath();
            // The path is recorded so EnsureCustomTemplatesLoaded can tell when the configured
            // path has changed.
            m_strLoadedCustomTemplatesPath = strPath;
            m_customTemplates = CustomEntryTemplateStore.Load(strPath);
        }

        private void EnsureCustomTemplatesLoaded()
        {
            string strPath = CustomTemplatesFilePath ?? CustomEntryTemplateStore.DefaultFilePath();
            // Reload happens only when the resolved path differs by ordinal comparison. For the
            // same path no disk read happens, so edits to that file appear only after an explicit
            // ReloadCustomTemplates.
            if (!string.Equals(strPath, m_strLoadedCustomTemplatesPath, StringComparison.Ordinal))
                ReloadCustomTemplates();
        }

        /// <summary>
        /// Stores the normalized language and re-applies all labels. When bPersist is true it
        /// writes a full UiSettings that also carries the theme and the session's attachment
        /// limits, so saving one setting keeps the others.
        /// </summary>
        public void SetLanguage(string strLang, bool bPersist = true)
        {
            m_lang = UiStrings.NormalizeLang(strLang);
            if (bPersist)
            {
                string strPath = SettingsFilePath ?? UiSettingsStore.DefaultFilePath();
                UiSettingsStore.Save(new UiSettings { Language = m_lang, Theme = m_theme,
                    WarnAttachmentBytes = m_session.WarnAttachmentBytes,
                    MaxAttachmentBytes = m_session.MaxAttachmentBytes }, strPath);
            }
            ApplyLanguage();
        }

        /// <summary>
        /// Mirrors SetLanguage: it normalizes, optionally saves every setting, then applies the
        /// theme palette.
        /// </summary>
        public void SetTheme(string strTheme, bool bPersist = true)
        {
            m_theme = UiStrings.NormalizeTheme(strTheme);
            if (bPersist)
            {
                string strPath = SettingsFilePath ?? UiSettingsStore.DefaultFilePath();
                UiSettingsStore.Save(new UiSettings { Language = m_lang, Theme = m_theme,
                    WarnAttachmentBytes = m_session.WarnAttachmentBytes,
                    MaxAttachmentBytes = m_session.MaxAttachmentBytes }, strPath);
            }
            ApplyTheme();
        }

        private void ApplyTheme()
        {
            // After the palette is applied, the labels are refreshed because the theme button
            // shows the localized theme name.
            ThemePalette.Apply(Application.Current, this, m_theme);
            RefreshToolbarV2Labels();
        }

        private void ThemeToggle_Click(object sender, RoutedEventArgs e)
        {
            // Moves to the next theme id and always saves it.
            SetTheme(ThemePalette.NextThemeId(m_theme));
        }

        /// <summary>
        /// Relabels the toolbar and hygiene controls for the current language and theme. It then
        /// redraws language-dependent panels: hygiene when visible, the certificate inspector for
        /// the selected entry, and the groups and recycle bin only while the vault view is shown
        /// and no save is running. The selected entry's Uuid is kept.
        /// </summary>
        private void RefreshToolbarV2Labels()
        {
            string strThemeName = UiStrings.Get("theme." + m_theme, m_lang);
            ThemeToggleBtn.Content = UiStrings.Format("toolbar.theme", m_lang, strThemeName);
            HygieneBtn.Content = UiStrings.Get("toolbar.hygiene", m_lang);
            ImportFenmeLiaBundleBtn.Content = UiStrings.Get("cert.import_aincert", m_lang);
            HygieneTitleText.Text = UiStrings.Get("hygiene.title", m_lang);
            // The close button text is chosen from two literals instead of UiStrings.
            HygieneCloseBtn.Content = m_lang == "en" ? "Close" : "Cerrar";
            DCertInspectorHeader.Text = UiStrings.Get("cert.inspector_title", m_lang);
            if (HygienePanel.IsVisible && m_session.IsOpen)
                RefreshHygienePanel(false, null);
            if (m_entry != null)
                RenderDetailCertInspector(m_entry);
            if (m_session.IsOpen && VaultView.IsVisible && !IsBusySaving)
            {
                RefreshGroups(null, m_entry != null ? m_entry.Uuid : null);
                if (RecycleBinPanel.IsVisible)
                    RefreshRecycleBinPanel();
            }
        }

        private void LangToggle_Click(object sender, RoutedEventArgs e)
        {
            // Any language other than "es" switches to Spanish. For example, "es" becomes "en" and
            // "en" becomes "es", and the choice is saved.
            SetLanguage(m_lang == "es" ? "en" : "es", true);
        }

        private void ApplyLanguage()
        {
            // Many Spanish labels are literals while their English text comes from UiStrings.
            // Controls that pass m_lang directly take both languages from UiStrings.
            bool en = m_lang == "en";

            // Toolbar
            SaveVaultBtn.Content = en ? UiStrings.Get("toolbar.save", "en") : "Guardar";
            ChangeKeyBtn.Content = en ? UiStrings.Get("toolbar.change_key", "en") : "Clave maestra";
            TrashBtn.Content = en ? UiStrings.Get("toolbar.recycle_bin", "en") : "Papelera";
            LockBtn.Content = en ? UiStrings.Get("toolbar.lock", "en") : "Bloquear";
            UnsavedBadgeText.Text = en ? UiStrings.Get("toolbar.save_pending", "en") : "Cambios sin guardar";
            SearchBox.Watermark = en ? UiStrings.Get("search.placeholder", "en") : "Buscar (Ctrl+F)";

            // Detail field chrome
            DUserLabel.Text = en ? "Username" : "Usuario";
            DPasswordLabel.Text = en ? "Password" : "Contraseña";
            DUrlLabel.Text = en ? "Address / URL" : "Dirección";
            DNotesLabel.Text = en ? "Notes" : "Notas";
            DTotpLabelText.Text = UiStrings.Get("detail.totp_code", m_lang);
            CopyUserBtn.Content = UiStrings.Get("detail.copy", m_lang);
            CopyPwBtn.Content = UiStrings.Get("detail.copy", m_lang);
            CopyUrlBtn.Content = UiStrings.Get("detail.copy", m_lang);
            DTotpCopyBtn.Content = UiStrings.Get("detail.copy", m_lang);
            RevealBtn.Content = UiStrings.Get(m_bRevealed ? "detail.hide" : "detail.reveal", m_lang);
            EditEntryInlineBtn.Content = UiStrings.Get("detail.edit", m_lang);
            AddAttachmentBtn.Content = UiStrings.Get("attach.add", m_lang);

            // Recycle bin
            RecycleBinTitleText.Text = UiStrings.Get("trash.title", m_lang);
            EmptyTrashBtn.Content = UiStrings.Get("trash.empty", m_lang);

            // Edit panel
            EditTypeLabel.Text = UiStrings.Get("edit.type_label", m_lang);
            EditTitleLabel.Text = UiStrings.Get("edit.title_label", m_lang);
            EditUserLabel.Text = en ? "Username" : "Usuario";
            EditPasswordLabel.Text = en ? "Password" : "Contraseña";
            EditUrlLabel.Text = en ? "Address / URL" : "Dirección";
            EditNotesLabel.Text = UiStrings.Get("edit.notes_label", m_lang);
            EditTagsLabel.Text = UiStrings.Get("edit.tags_label", m_lang);
            EditExpiresCheck.Content = UiStrings.Get("edit.expires_check", m_lang);
            SaveEntryFormBtn.Content = UiStrings.Get("edit.save", m_lang);
            CancelEntryFormBtn.Content = UiStrings.Get("edit.cancel", m_lang);
            EditPwRevealBtn.Content = UiStrings.Get(
                EditPwBox.Revealed ? "detail.hide" : "detail.reveal", m_lang);

            // New entry/group
            NewEntryBtn.Content = UiStrings.Get("toolbar.new_entry", m_lang);
            NewGroupBtn.Content = UiStrings.Get("toolbar.new_group", m_lang);
            AboutBtn.Content = UiStrings.Get("toolbar.about", m_lang);
            UnlockAboutBtn.Content = UiStrings.Get("about.title", m_lang);
            BrowseDbBtn.Content = UiStrings.Get("unlock.browse", m_lang);
            BrowseKeyBtn.Content = UiStrings.Get("unlock.browse", m_lang);
            BrowseNewKeyBtn.Content = UiStrings.Get("unlock.browse", m_lang);
            BrowseNewDbBtn.Content = en ? "Choose…" : "Elegir…";
            ExtCopyBrowseBtn.Content = en ? "Choose…" : "Elegir…";
            MemoryRecoveryBrowseBtn.Content = en ? "Choose…" : "Elegir…";

            EmptyText.Text = en ? "No entries" : "Sin entradas";
            NoEntryText.Text = en ? "Select an entry" : "Seleccione una entrada";
            // About notices are rebuilt only while the About overlay is open, and they keep the
            // section currently shown.
            PopulateAboutLabels();
            if (AboutOverlay.IsVisible)
                PopulateAboutNotices(m_bAboutShowingThirdParty);
            // The sort combo is rebuilt so its labels change language while its selection is kept.
            PopulateSortCombo();
            RefreshToolbarV2Labels();
        }

        private void PopulateCustomKindCombo()
        {
            // These kind labels are fixed Spanish and are not relabeled when the language changes.
            NewCustomKindCombo.ItemsSource = new KindChoice[]
            {
                new KindChoice { Kind = EntryFieldKind.Text, Label = "Texto" },
                new KindChoice { Kind = EntryFieldKind.Protected, Label = "Secreto protegido" },
                new KindChoice { Kind = EntryFieldKind.Date, Label = "Fecha" },
                new KindChoice { Kind = EntryFieldKind.Number, Label = "Número" },
                new KindChoice { Kind = EntryFieldKind.Url, Label = "URL" },
                new KindChoice { Kind = EntryFieldKind.MultilineProtected, Label = "Multilínea" }
            };
            NewCustomKindCombo.SelectedIndex = 0;
        }

        private void PopulateSortCombo()
        {
            // The selection is saved and Sort_SelectionChanged is suppressed through
            // m_bRefreshingUi. In finally the previous flag value is restored, not false, so an
            // enclosing refresh stays suppressed.
            int nSel = SortCombo.SelectedIndex;
            bool bWasRefreshing = m_bRefreshingUi;
            m_bRefreshingUi = true;
            try
            {
                SortCombo.ItemsSource = new SortChoice[]
                {
                    new SortChoice { Mode = VaultSortMode.TitleAsc, Label = UiStrings.Get("sort.title_asc", m_lang) },
                    new SortChoice { Mode = VaultSortMode.ModifiedDesc, Label = UiStrings.Get("sort.modified_desc", m_lang) },
                    new SortChoice { Mode = VaultSortMode.Type, Label = UiStrings.Get("sort.type", m_lang) }
                };
                // The old index is kept when it is in 0..2; otherwise it falls back to 0. For
                // example, -1 on the first call becomes 0.
                SortCombo.SelectedIndex = nSel >= 0 && nSel < 3 ? nSel : 0;
            }
            finally
            {
                m_bRefreshingUi = bWasRefreshing;
            }
        }

        private VaultSortMode GetSelectedSortMode()
        {
            SortChoice ch = SortCombo.SelectedItem as SortChoice;
            // With nothing selected, sorting falls back to title ascending.
            return ch != null ? ch.Mode : VaultSortMode.TitleAsc;
        }

        private void Sort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes are ignored during a combo rebuild, during a save, or when no vault is open.
            // The entry list is reloaded while keeping the selected entry.
            if (m_bRefreshingUi || IsBusySaving || !m_session.IsOpen) return;
            RefreshEntries(m_entry != null ? m_entry.Uuid : null);
        }

        private void DisposeActiveTotpKey()
        {
            // The timer stops before the key is disposed, so no later tick uses a disposed key.
            m_tmTotp.Stop();
            if (m_activeTotpKey != null)
            {
                m_activeTotpKey.Dispose();
                m_activeTotpKey = null;
            }
        }

        private void DisposePreviewBitmap()
        {
            if (m_previewBitmap != null)
            {
                // The image source is detached before disposal so the control no longer references
                // the bitmap being disposed.
                DPreviewImage.Source = null;
                m_previewBitmap.Dispose();
                m_previewBitmap = null;
            }
        }

        private void ClosePreview_Click(object sender, RoutedEventArgs e)
        {
            DisposePreviewBitmap();
            DPreviewImage.IsVisible = false;
            DPreviewText.IsVisible = false;
            DPreviewText.Text = string.Empty;
            DPreviewPanel.IsVisible = false;
        }

        private void ClearRichDetailVisuals()
        {
            DisposeActiveTotpKey();
            // The close handler is reused with null arguments. It does not read them, and it also
            // hides and clears the preview.
            ClosePreview_Click(null, null);
            DTotpPanel.IsVisible = false;
            DTotpCodeText.Text = string.Empty;
            DTotpCountdownText.Text = string.Empty;
            DTypeBadge.IsVisible = false;
            DTypeText.Text = string.Empty;
            DCustomFieldsList.Children.Clear();
            DTagsText.IsVisible = false;
            DExpiryText.IsVisible = false;
            DMetaPanel.IsVisible = false;
            DAttachmentsList.Children.Clear();
            // The attachments header is reset to show a count of zero.
            DAttachmentsLabel.Text = UiStrings.Format("detail.attachments", m_lang, 0);
            DHistoryList.Children.Clear();
            DHistorySection.IsVisible = false;
            DCertInspectorPanel.IsVisible = false;
            DCertStatusText.Text = string.Empty;
            DCertSummaryText.Text = string.Empty;
        }

        private void RenderRichDetail(VaultEntry ve)
        {
            // Clearing first means a null entry leaves an empty detail pane, with the TOTP key and
            // preview bitmap already released.
            ClearRichDetailVisuals();
            if (ve == null) return;
            // Templates are checked before the type lookup because GetById receives the custom
            // templates and may resolve the type from them.
            EnsureCustomTemplatesLoaded();

            EntryTypeDefinition type = EntryTypeCatalog.GetById(ve.TypeId, m_customTemplates);
            DTypeText.Text = type.GetName(m_lang);
            DTypeBadge.IsVisible = true;

            LoadAndStartTotp(ve);
            RenderDetailCustomFields(ve, type);
            RenderDetailCertInspector(ve);
            RenderDetailMeta(ve);
            RenderDetailAttachments(ve);
            RenderDetailHistory(ve);
        }

        private IBrush ResolveThemeBrush(string key)
        {
            object v;
            // Returns the resource only when it exists and is a brush; otherwise the result is
            // null.
            if (this.TryFindResource(key, out v) && v is IBrush b) return b;
            return null;
        }
    }
}
