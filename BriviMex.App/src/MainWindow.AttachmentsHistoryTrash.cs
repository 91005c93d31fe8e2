/*
 * Builds the entry detail pane's attachment and history lists, the recycle-bin panel and parts of
 * the entry edit form in the main window. Attachment rows offer an in-memory preview, export to a
 * chosen path and removal through m_session; adding goes through a file picker and then
 * AttachFileFromPath. Each mutating handler checks m_entry, read-only mode and IsBusySaving before
 * calling the session, then calls RefreshGroups with the affected entry's Uuid and UpdateUiState.
 * The preview picks what to show by sniffing the bytes: a raster image, a PDF header summary, text
 * of up to 4096 bytes, or else a hex dump of the first 32 bytes. The type combo and the dynamic
 * edit fields are rebuilt together, and m_bRefreshingUi keeps the selection handler quiet while
 * the combo is filled in code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using BriviMex.Shared;
using BriviMex.Shell;
namespace BriviMex.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// Rebuilds the whole list on every call, one row per attachment: a four-column grid with a
        /// star-sized label followed by three auto-sized buttons for preview, export and remove.
        /// Each button's handler acts on the attachment name of its own row.
        /// </summary>
        private void RenderDetailAttachments(VaultEntry ve)
        {
            IList<VaultAttachmentInfo> pList = ve.GetAttachments();
            DAttachmentsLabel.Text = UiStrings.Format("detail.attachments", m_lang, pList.Count);
            DAttachmentsList.Children.Clear();
            foreach (VaultAttachmentInfo it in pList)
            {
                string strName = it.Name;
                // The background comes from the "Panel" resource when it can be found; otherwise
                // it is null and the row has no background.
                Border row = new Border
                {
                    Background = this.TryFindResource("Panel", out object res) ? res as IBrush : null,
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(8, 5)
                };

                Grid g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

                TextBlock lbl = new TextBlock
                {
                    Text = strName + " (" + FormatByteSize(it.ByteLength) + ")",
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                g.Children.Add(lbl);

                Button btnPrev = new Button
                {
                    Content = UiStrings.Get("attach.preview", m_lang),
                    FontSize = 11,
                    Padding = new Thickness(7, 3),
                    Margin = new Thickness(4, 0, 0, 0)
                };
                btnPrev.Click += (_, _) => PreviewAttachmentInMemory(strName);
                Grid.SetColumn(btnPrev, 1);
                g.Children.Add(btnPrev);

                Button btnExport = new Button
                {
                    Content = UiStrings.Get("attach.export", m_lang),
                    FontSize = 11,
                    Padding = new Thickness(7, 3),
                    Margin = new Thickness(4, 0, 0, 0)
                };
                btnExport.Click += async (_, _) => await ExportAttachmentAsync(strName);
                Grid.SetColumn(btnExport, 2);
                g.Children.Add(btnExport);

                // IsEnabled reflects the state at render time only, so the click handler checks
                // read-only and busy again before removing.
                Button btnDel = new Button
                {
                    Content = UiStrings.Get("attach.remove", m_lang),
                    FontSize = 11,
                    Padding = new Thickness(7, 3),
                    Margin = new Thickness(4, 0, 0, 0),
                    IsEnabled = !m_session.IsReadOnly && !IsBusySaving
                };
                // Removal acts on m_entry rather than on the ve argument. The tree is refreshed
                // and the entry reselected only when the session reports that something was
                // removed.
                btnDel.Click += (_, _) =>
                {
                    if (m_entry == null || IsBusySaving || m_session.IsReadOnly)
                        return;
                    if (m_session.RemoveEntryAttachment(m_entry, strName))
                    {
                        RefreshGroups(null, m_entry.Uuid);
                        UpdateUiState();
                    }
                };
                Grid.SetColumn(btnDel, 3);
                g.Children.Add(btnDel);

                row.Child = g;
                DAttachmentsList.Children.Add(row);
            }
        }

        /// <summary>
        /// Binary units with one decimal and an invariant dot. For example, 1536 gives "1.5 KB", 5
        /// gives "5 B", and 1048575 is just below the MB threshold, so 1023.999 rounds to "1024.0
        /// KB".
        /// </summary>
        private static string FormatByteSize(long cb)
        {
            if (cb >= 1024 * 1024)
                return ((double)cb / (1024 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            if (cb >= 1024)
                return ((double)cb / 1024).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
            return cb.ToString(CultureInfo.InvariantCulture) + " B";
        }

        /// <summary>Previsualización solo en memoria (imagen / texto); nunca escribe temporales.</summary>
        public void PreviewAttachmentInMemory(string strName)
        {
            if (m_entry == null || string.IsNullOrEmpty(strName))
                return;
            // When the session returns null, the method returns before touching the preview panel,
            // so any earlier preview stays on screen.
            byte[] pData = m_session.ReadEntryAttachment(m_entry, strName);
            if (pData == null)
                return;
            // The previous bitmap is released before a new one can replace it, and both views are
            // hidden so that only the branch chosen below becomes visible.
            DisposePreviewBitmap();
            DPreviewImage.IsVisible = false;
            DPreviewText.IsVisible = false;
            DPreviewTitle.Text = strName + " (" + FormatByteSize(pData.Length) + ")";
            try
            {
                // Order matters: image signatures are tested first, then the PDF header. The PDF
                // test comes before the text heuristic because a PDF with no NUL byte in its first
                // 4096 bytes would otherwise be shown as text.
                if (LooksLikeRasterImage(pData))
                {
                    // The MemoryStream is opened over the array as non-writable, and the stream is
                    // disposed once the Bitmap constructor returns.
                    using (MemoryStream ms = new MemoryStream(pData, false))
                        m_previewBitmap = new Bitmap(ms);
                    DPreviewImage.Source = m_previewBitmap;
                    DPreviewImage.IsVisible = true;
                }
                else if (StartsWithAscii(pData, "%PDF-"))
                {
                    // Avalonia/.NET nativo no incluye decodificador de PDF. Mostramos
                    // un resumen del documento cargado en memoria (cabecera + tamaño)
                    // en lugar de intentar renderizarlo como imagen.
                    int nHead = Math.Min(16, pData.Length);
                    // At most 16 header bytes are shown. CR and LF become spaces so the header
                    // stays on one line.
                    string strHead = Encoding.ASCII.GetString(pData, 0, nHead).Replace('\r', ' ').Replace('\n', ' ').Trim();
                    DPreviewText.Text = "Documento PDF en memoria · Cabecera: " + strHead
                                         + "\nTamaño: " + FormatByteSize(pData.Length)
                                         + " (" + pData.Length.ToString(CultureInfo.InvariantCulture) + " bytes)";
                    DPreviewText.IsVisible = true;
                }
                else if (LooksLikeUtf8Text(pData))
                {
                    // The text preview is capped at 4096 bytes, the same window LooksLikeUtf8Text
                    // inspects. A UTF-8 character split at that boundary decodes to a replacement
                    // character, because invalid bytes do not throw.
                    int nPrev = Math.Min(4096, pData.Length);
                    string strTxt = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: false)
                        .GetString(pData, 0, nPrev);
                    // The ellipsis line marks a truncated preview. For a 10000-byte file, 4096
                    // bytes are shown followed by "…".
                    if (pData.Length > nPrev)
                        strTxt += "\n…";
                    DPreviewText.Text = strTxt;
                    DPreviewText.IsVisible = true;
                }
                else
                {
                    // Up to 32 bytes are shown as two-digit uppercase hex separated by spaces. For
                    // example, bytes 01 AB 00 give "01 AB 00" once TrimEnd removes the trailing
                    // space.
                    int nHex = Math.Min(32, pData.Length);
                    StringBuilder sb = new StringBuilder("Binario (");
                    sb.Append(FormatByteSize(pData.Length)).Append(") · Cabecera hex: ");
                    for (int i = 0; i < nHex; i++)
                        sb.Append(pData[i].ToString("X2", CultureInfo.InvariantCulture)).Append(' ');
                    DPreviewText.Text = sb.ToString().TrimEnd();
                    DPreviewText.IsVisible = true;
                }
                DPreviewPanel.IsVisible = true;
            }
            catch (Exception ex)
            {
                // A decode failure or any other exception is shown as text in the preview panel,
                // which is still made visible so the message is seen.
                DPreviewText.Text = "No se pudo previsualizar en memoria: " + ex.Message;
                DPreviewText.IsVisible = true;
                DPreviewPanel.IsVisible = true;
            }
        }

        /// <summary>
        /// This only sniffs leading signature bytes, so a file may pass here and still fail to
        /// decode; that failure lands in the preview catch block. The BMP check also needs the
        /// header's reserved bytes to be zero, so text that starts with "BM" is not taken for one.
        /// </summary>
        private static bool LooksLikeRasterImage(byte[] pb)
        {
            // Every signature needs at least 4 bytes, so a 3-byte array is rejected even though
            // the JPEG test reads only three bytes.
            if (pb == null || pb.Length < 4)
                return false;
            if (pb[0] == 0x89 && pb[1] == 0x50 && pb[2] == 0x4E && pb[3] == 0x47) // PNG
                return true;
            if (pb[0] == 0xFF && pb[1] == 0xD8 && pb[2] == 0xFF) // JPEG
                return true;
            if (pb[0] == 0x47 && pb[1] == 0x49 && pb[2] == 0x46 && pb[3] == 0x38) // GIF
                return true;
            if (pb.Length >= 10 && pb[0] == 0x42 && pb[1] == 0x4D && pb[6] == 0 && pb[7] == 0 && pb[8] == 0 && pb[9] == 0) // BMP
                return true;
            if (pb.Length >= 12 && pb[0] == 0x52 && pb[1] == 0x49 && pb[2] == 0x46 && pb[3] == 0x46
                && pb[8] == 0x57 && pb[9] == 0x45 && pb[10] == 0x42 && pb[11] == 0x50)
                return true; // WEBP RIFF
            return false;
        }

        /// <summary>
        /// Casts each prefix char to a byte and compares it with the leading bytes in order.
        /// Returns false when the array is shorter than the prefix.
        /// </summary>
        private static bool StartsWithAscii(byte[] pb, string strPrefix)
        {
            if (pb == null || pb.Length < strPrefix.Length)
                return false;
            for (int i = 0; i < strPrefix.Length; i++)
            {
                if (pb[i] != (byte)strPrefix[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Only a NUL byte within the first 4096 bytes rejects the data. Null or empty input counts
        /// as text, so an empty attachment reaches the text branch and previews as an empty string.
        /// </summary>
        private static bool LooksLikeUtf8Text(byte[] pb)
        {
            if (pb == null || pb.Length == 0)
                return true;
            int n = Math.Min(4096, pb.Length);
            for (int i = 0; i < n; i++)
            {
                if (pb[i] == 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// This is an async void event handler. ConfigureAwait(true) resumes on the UI thread so
        /// AttachFileFromPath can update controls. An injected AttachmentOpenPickerAsync takes
        /// precedence over the built-in picker. A null or empty path, as returned on cancel, does
        /// nothing.
        /// </summary>
        private async void AddAttachment_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // These checks run only before the picker opens; AttachFileFromPath checks the same
            // conditions again once a path has been chosen.
            if (IsBusySaving || m_entry == null || m_session.IsReadOnly)
                return;
            string strPath;
            if (AttachmentOpenPickerAsync != null)
            {
                strPath = await AttachmentOpenPickerAsync().ConfigureAwait(true);
            }
            else
            {
                strPath = await PickFileAsync("Adjuntar fichero", "Todos los ficheros", new[] { "*.*" }).ConfigureAwait(true);
            }
            if (!string.IsNullOrEmpty(strPath))
                AttachFileFromPath(strPath);
        }

        /// <summary>
        /// Adjunta un fichero que origina en disco (lo que sí tiene sentido: el fichero ya
        /// existe como archivo en disco fuera de la vault). La extracción inversa (adjunto →
        /// disco) sigue siendo explícita mediante «Exportar…» y nunca ocurre automáticamente.
        /// </summary>
        public VaultAttachmentResult AttachFileFromPath(string strFilePath)
        {
            // Returns null when there is no entry, the vault is read-only or a save is in
            // progress, and also when the session throws. Otherwise it returns the session's
            // result.
            if (m_entry == null || m_session.IsReadOnly || IsBusySaving)
                return null;
            try
            {
                VaultAttachmentResult r = m_session.SetEntryAttachmentFromFile(m_entry, strFilePath);
                // ExceedsLimit shows the message as an error and ExceedsWarningThreshold shows it
                // as a plain notice. With neither flag set, passing null clears any earlier
                // banner.
                if (r.ExceedsLimit)
                    ShowSaveBanner(r.Message, true);
                else if (r.ExceedsWarningThreshold)
                    ShowSaveBanner(r.Message, false);
                else
                    ShowSaveBanner(null, false);
                // The tree is refreshed only when the attachment was actually added; a result over
                // the limit leaves the list as it was.
                if (r.Added)
                {
                    RefreshGroups(null, m_entry.Uuid);
                    UpdateUiState();
                }
                return r;
            }
            catch (Exception ex)
            {
                ShowSaveBanner(ex.Message, true);
                return null;
            }
        }

        /// <summary>
        /// The name is passed to the picker as the suggested file name. An injected
        /// AttachmentSavePickerAsync takes precedence over the built-in save dialog.
        /// </summary>
        private async Task ExportAttachmentAsync(string strName)
        {
            if (m_entry == null)
                return;
            string strPath;
            if (AttachmentSavePickerAsync != null)
            {
                strPath = await AttachmentSavePickerAsync(strName).ConfigureAwait(true);
            }
            else
            {
                strPath = await PickSaveFileAsync(UiStrings.Get("attach.export", m_lang),
                    strName, null, null, null, true).ConfigureAwait(true);
            }
            if (string.IsNullOrEmpty(strPath))
                return;
            // The attachment is read only after a path has been chosen. A null result ends the
            // export silently, without a banner.
            byte[] pData = m_session.ReadEntryAttachment(m_entry, strName);
            if (pData == null)
                return;
            try
            {
                // File.WriteAllBytes creates or overwrites the target file. A write error appears
                // as an error banner instead of propagating.
                File.WriteAllBytes(strPath, pData);
                ShowSaveBanner("Exportado «" + Path.GetFileName(strPath) + "».", false);
            }
            catch (Exception ex)
            {
                ShowSaveBanner(ex.Message, true);
            }
        }

        private void RenderDetailHistory(VaultEntry ve)
        {
            List<VaultHistorySnapshot> pHist = m_session.GetEntryHistory(ve);
            DHistoryList.Children.Clear();
            // The section is hidden when there are no snapshots, but the label count is still
            // updated first.
            DHistorySection.IsVisible = pHist.Count > 0;
            DHistoryLabel.Text = UiStrings.Format("detail.history", m_lang, pHist.Count);
            if (pHist.Count == 0)
                return;
            foreach (VaultHistorySnapshot hs in pHist)
            {
                // Restore uses the snapshot's own Index, not the row's position in the loop, and
                // that index is what RestoreEntryHistory receives.
                int idx = hs.Index;
                Grid row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                TextBlock tb = new TextBlock
                {
                    Text = hs.LastModificationUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                        + " · " + hs.Title + " (" + hs.AttachmentCount + " adj.)",
                    FontSize = 12,
                    Foreground = this.TryFindResource("Muted", out object m) ? m as IBrush : null,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                row.Children.Add(tb);
                Button btn = new Button
                {
                    Content = UiStrings.Get("history.restore", m_lang),
                    FontSize = 11,
                    Padding = new Thickness(7, 3),
                    Margin = new Thickness(6, 0, 0, 0),
                    IsEnabled = !m_session.IsReadOnly && !IsBusySaving
                };
                btn.Click += (_, _) =>
                {
                    if (m_entry == null || m_session.IsReadOnly || IsBusySaving)
                        return;
                    // The tree is refreshed with the Uuid of the entry returned by the restore, so
                    // the restored version becomes the selected entry.
                    VaultEntry restored = m_session.RestoreEntryHistory(m_entry, idx);
                    RefreshGroups(null, restored.Uuid);
                    ShowSaveBanner("Versión restaurada del historial.", false);
                    UpdateUiState();
                };
                Grid.SetColumn(btn, 1);
                row.Children.Add(btn);
                DHistoryList.Children.Add(row);
            }
        }

        private void Trash_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (IsBusySaving || !m_session.IsOpen)
                return;
            // Toggles the panel. Its rows are rebuilt only when it becomes visible, so each
            // opening reflects the current recycle bin.
            RecycleBinPanel.IsVisible = !RecycleBinPanel.IsVisible;
            if (RecycleBinPanel.IsVisible)
                RefreshRecycleBinPanel();
        }

        private void CloseTrash_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            RecycleBinPanel.IsVisible = false;
        }

        private void RefreshRecycleBinPanel()
        {
            RecycleBinRows.Children.Clear();
            List<VaultEntry> pEntries = m_session.GetRecycleBinEntries();
            RecycleBinEmptyText.IsVisible = pEntries.Count == 0;
            // Emptying is enabled only when the vault is writable, no save is running and the bin
            // holds at least one entry.
            EmptyTrashBtn.IsEnabled = !m_session.IsReadOnly && !IsBusySaving && pEntries.Count > 0;
            foreach (VaultEntry ve in pEntries)
            {
                // Each row's restore handler is tied to its own entry through this local.
                VaultEntry veCapture = ve;
                Grid row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                TextBlock tb = new TextBlock { Text = veCapture.Title + " · " + veCapture.UserName, FontSize = 13 };
                tb.VerticalAlignment = VerticalAlignment.Center;
                tb.TextTrimming = TextTrimming.CharacterEllipsis;
                row.Children.Add(tb);
                Button btn = new Button
                {
                    Content = UiStrings.Get("trash.restore", m_lang),
                    FontSize = 11,
                    Padding = new Thickness(8, 4),
                    IsEnabled = !m_session.IsReadOnly && !IsBusySaving
                };
                btn.Click += (_, _) =>
                {
                    if (IsBusySaving || m_session.IsReadOnly)
                        return;
                    // The panel is rebuilt after a restore because the entry has left the bin.
                    // When the restore returns null, the tree refreshes with no entry to select.
                    VaultEntry restored = m_session.RestoreFromRecycleBin(veCapture, null);
                    RefreshRecycleBinPanel();
                    RefreshGroups(null, restored != null ? restored.Uuid : null);
                    UpdateUiState();
                };
                Grid.SetColumn(btn, 1);
                row.Children.Add(btn);
                RecycleBinRows.Children.Add(row);
            }
        }

        private void EmptyTrash_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (IsBusySaving || !m_session.IsOpen || m_session.IsReadOnly)
                return;
            // The number returned by the session is the count shown in the banner. The panel and
            // the tree are both rebuilt because the removed entries disappear from each.
            int n = m_session.EmptyRecycleBin();
            RefreshRecycleBinPanel();
            RefreshGroups(null, null);
            ShowSaveBanner("Papelera vaciada (" + n.ToString(CultureInfo.InvariantCulture) + " elementos eliminados definitivamente).", false);
            UpdateUiState();
        }

        private void EditGenToggle_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            EditGenPopover.IsVisible = !EditGenPopover.IsVisible;
        }

        private void GenApplyPw_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                int nLen = 20;
                // int.TryParse sets nLen to 0 when parsing fails, so the default of 20 is assigned
                // again. A null Text box is treated as "20".
                if (!int.TryParse((GenLengthBox.Text ?? "20").Trim(), out nLen))
                    nLen = 20;
                PasswordCharSets cs = PasswordCharSets.None;
                // IsChecked is a nullable bool, and comparing it with true treats an indeterminate
                // checkbox as unchecked.
                if (GenLowerCheck.IsChecked == true)
                    cs |= PasswordCharSets.Lower;
                if (GenUpperCheck.IsChecked == true)
                    cs |= PasswordCharSets.Upper;
                if (GenDigitsCheck.IsChecked == true)
                    cs |= PasswordCharSets.Digits;
                if (GenSymbolsCheck.IsChecked == true)
                    cs |= PasswordCharSets.Symbols;
                PasswordGenOptions opts = new PasswordGenOptions
                {
                    Length = nLen,
                    Sets = cs,
                    AvoidAmbiguous = GenNoAmbigCheck.IsChecked == true,
                    MinPerSet = 1
                };
                // The generated password goes straight into the edit box, and m_bPwDirty marks the
                // password as changed. Any exception from generation is shown in the form's error
                // text instead of propagating.
                EditPwBox.Generate(opts);
                m_bPwDirty = true;
                EntryFormErrorText.IsVisible = false;
            }
            catch (Exception ex)
            {
                EntryFormErrorText.Text = ex.Message;
                EntryFormErrorText.IsVisible = true;
            }
        }

        private void GenApplyPhrase_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                int nWords = 5;
                // As with length, a failed parse leaves 0, so the count is reset to 5. Words are
                // joined with "-".
                if (!int.TryParse((GenWordsBox.Text ?? "5").Trim(), out nWords))
                    nWords = 5;
                PassphraseGenOptions ph = new PassphraseGenOptions { WordCount = nWords, Separator = "-" };
                EditPwBox.GeneratePassphrase(ph);
                m_bPwDirty = true;
                EntryFormErrorText.IsVisible = false;
            }
            catch (Exception ex)
            {
                EntryFormErrorText.Text = ex.Message;
                EntryFormErrorText.IsVisible = true;
            }
        }

        private void ClearDynamicEditControls()
        {
            // Each protected box is wiped before its reference is dropped. Then the tracking list
            // and the panel's children are cleared together so they stay in step.
            foreach (DynamicEditField df in m_dynamicEditFields)
            {
                if (df.ProtectedBox != null)
                    df.ProtectedBox.Wipe();
            }
            m_dynamicEditFields.Clear();
            EditDynamicFieldsPanel.Children.Clear();
        }

        private void PrepareRichEditForm(VaultEntry veEdit)
        {
            // Custom templates are loaded first because PopulateTypeCombo and
            // EntryTypeCatalog.GetById both read m_customTemplates. Old dynamic controls are
            // cleared before new ones are built.
            EnsureCustomTemplatesLoaded();
            ClearDynamicEditControls();
            m_extraCustomTemplates.Clear();
            m_removedCustomKeys.Clear();
            EditGenPopover.IsVisible = false;
            // A new entry (null veEdit) defaults to the "login" type with empty tags and no
            // expiry.
            string strTypeId = veEdit != null ? veEdit.TypeId : "login";
            PopulateTypeCombo(strTypeId);
            if (veEdit == null)
            {
                EditTagsBox.Text = string.Empty;
                EditExpiresCheck.IsChecked = false;
                EditExpiryBox.Text = string.Empty;
            }
            else
            {
                EditTagsBox.Text = veEdit.Tags != null && veEdit.Tags.Count > 0
                    ? string.Join(", ", veEdit.Tags)
                    : string.Empty;
                EditExpiresCheck.IsChecked = veEdit.Expires;
                // The expiry is shown as its UTC date in yyyy-MM-dd form, with no conversion to
                // local time.
                EditExpiryBox.Text = veEdit.Expires
                    ? veEdit.ExpiryTimeUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : string.Empty;
            }
            EntryTypeDefinition def = EntryTypeCatalog.GetById(strTypeId, m_customTemplates);
            RebuildDynamicFieldsForType(def, veEdit);
        }

        private void PopulateTypeCombo(string strSelectTypeId)
        {
            // Built-in types come first, followed by custom templates, so a custom template whose
            // Id matches a built-in one is never selected by the case-insensitive search below.
            List<TypeChoice> pList = new List<TypeChoice>();
            foreach (EntryTypeDefinition d in EntryTypeCatalog.All)
                pList.Add(new TypeChoice { Definition = d, Lang = m_lang });
            foreach (CustomEntryTemplate ct in m_customTemplates)
                pList.Add(new TypeChoice { Definition = ct.ToDefinition(), Lang = m_lang });
            bool bWasRefreshingUi = m_bRefreshingUi;
            // Setting the flag makes EditType_SelectionChanged ignore the ItemsSource and
            // SelectedIndex changes made here. Restoring the saved value in finally keeps an outer
            // caller's flag intact, even if an exception occurs.
            m_bRefreshingUi = true;
            try
            {
                EditTypeCombo.ItemsSource = pList;
                int nSel = 0;
                for (int i = 0; i < pList.Count; i++)
                {
                    if (string.Equals(pList[i].Definition.Id, strSelectTypeId, StringComparison.OrdinalIgnoreCase))
                    {
                        nSel = i;
                        break;
                    }
                }
                // An Id that matches no item falls back to index 0.
                EditTypeCombo.SelectedIndex = nSel;
            }
            finally
            {
                m_bRefreshingUi = bWasRefreshingUi;
            }
        }

        private string GetSelectedEditTypeId()
        {
            if (EditTypeCombo.SelectedItem is TypeChoice ch)
                return ch.Definition.Id;
            // When nothing is selected or the selection is not a TypeChoice, "login" is returned,
            // matching the default for new entries.
            return "login";
        }

        private void EditType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes made in code, or made while the edit view is hidden, do not
            // rebuild the fields. User changes rebuild them for m_editingEntry.
            if (m_bRefreshingUi || !EntryEditView.IsVisible)
                return;
            if (!(EditTypeCombo.SelectedItem is TypeChoice ch))
                return;
            RebuildDynamicFieldsForType(ch.Definition, m_editingEntry);
        }
    }
}
