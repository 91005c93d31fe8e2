/*
 * Shows the entry detail extras and the vault hygiene panel in the main window. A selected entry
 * has its first certificate-like attachment, or PEM text from a field or the notes, inspected and
 * summarised in the certificate panel. Its TOTP secret drives a live code on a timer, and its
 * custom fields become rows with reveal and copy buttons. The hygiene panel snapshots every
 * session entry with lazy secret readers and renders the analyzer's state and findings. A JSON
 * certificate bundle can also be imported, either into the selected certificate entry or as a new
 * entry, and the views are then refreshed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using BriviMex.Shared;
using BriviMex.Shell;
using KeePassLib.Collections;
using KeePassLib.Utility;
using Microsoft.Win32;

namespace BriviMex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Refresca el panel derecho inspector de certificado.
    /// Si la entrada no es `{certificate}`, deja el inspector oculto salvo que encuentre un
    /// `.pfx/.p12/.pem/.crt/.cer` o PEM en notas/campo `CertificateFile`.
    /// </summary>
    private void RenderDetailCertInspector(VaultEntry? ve)
    {
        // All three outputs are reset first, so a null entry or an early return never leaves the
        // previous entry's certificate details on screen.
        DCertInspectorPanel.IsVisible = false;
        DCertStatusText.Text = string.Empty;
        DCertSummaryText.Text = string.Empty;
        if (ve is null)
        {
            return;
        }

        // The type check only decides whether the panel is shown when no certificate data is
        // found; inspection itself runs for any entry type.
        bool bCertificateType = string.Equals(ve.TypeId, "certificate", StringComparison.OrdinalIgnoreCase);

        byte[]? abCandidate = null;
        string strCandidateName = string.Empty;

        // The first attachment that passes the name check and has non-empty bytes wins; an empty
        // attachment does not stop the search, and later matches are ignored.
        foreach (VaultAttachmentInfo attachment in ve.GetAttachments())
        {
            if (!CertificateInspector.LooksLikeCertificateFile(attachment.Name))
            {
                continue;
            }

            byte[]? ab = ve.ReadAttachmentBytes(attachment.Name);
            if (ab is { Length: > 0 })
            {
                abCandidate = ab;
                strCandidateName = attachment.Name;
                break;
            }
        }

        // The fallbacks are tried in order: the CertificateFile field first, then the notes, and
        // each needs the PEM marker text. For example, notes holding "-----BEGIN
        // CERTIFICATE-----…" are used only when no attachment matched and the field lacks the
        // marker.
        if (abCandidate is null)
        {
            string strOneLinerCert = ve.ReadCustomVisibleField("CertificateFile");
            if (!string.IsNullOrWhiteSpace(strOneLinerCert)
                && strOneLinerCert.Contains("CERTIFICATE-----", StringComparison.Ordinal))
            {
                abCandidate = Encoding.UTF8.GetBytes(strOneLinerCert);
                strCandidateName = "CertificateFile";
            }
            else if (!string.IsNullOrWhiteSpace(ve.Notes)
                && ve.Notes.Contains("CERTIFICATE-----", StringComparison.Ordinal))
            {
                abCandidate = Encoding.UTF8.GetBytes(ve.Notes);
                strCandidateName = "Notes";
            }
        }

        // With no candidate, a non-certificate entry keeps the panel hidden, while a certificate
        // entry shows a muted "no data" status.
        if (abCandidate is null)
        {
            if (!bCertificateType)
            {
                return;
            }

            DCertInspectorPanel.IsVisible = true;
            DCertStatusText.Text = "○ " + UiStrings.Get("cert.no_data", m_lang);
            DCertStatusText.Foreground = ResolveThemeBrush("Muted");
            DCertSummaryText.Text = string.Empty;
            return;
        }

        // The protected password is decoded to a char array so both buffers can be wiped in the
        // finally block, even if inspection throws.
        byte[]? abPass = ve.ReadCustomProtectedUtf8("CertificatePassword");
        char[]? chPass = null;
        CertInspectionResult detail;
        try
        {
            if (abPass is { Length: > 0 })
            {
                chPass = Encoding.UTF8.GetChars(abPass);
            }
            // When there is no password, chPass stays null and AsSpan yields an empty span, so
            // inspection is attempted without one.
            detail = CertificateInspector.InspectBytes(
                abCandidate,
                chPass.AsSpan(),
                null);
        }
        finally
        {
            if (abPass is { Length: > 0 })
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(abPass);
            }
            if (chPass is { Length: > 0 })
            {
                Array.Clear(chPass, 0, chPass.Length);
            }
        }

        DCertInspectorPanel.IsVisible = true;
        // A format error still shows which source was tried, using the candidate name as the
        // summary.
        if (!detail.ValidFormat)
        {
            DCertStatusText.Text = "✕ " + UiStrings.Format("hygiene.state.error", m_lang, detail.ErrorMessage);
            DCertStatusText.Foreground = ResolveThemeBrush("Warn");
            DCertSummaryText.Text = strCandidateName;
            return;
        }

        // Expired and expiring-soon both use the Warn brush and differ only in the glyph and
        // message; any other state counts as valid and uses Focus.
        if (detail.ExpiryState == CertExpiryState.Expired)
        {
            DCertStatusText.Text = "✕ " + UiStrings.Get("cert.state.expired", m_lang);
            DCertStatusText.Foreground = ResolveThemeBrush("Warn");
        }
        else if (detail.ExpiryState == CertExpiryState.ExpiringSoon)
        {
            DCertStatusText.Text = "▲ " + UiStrings.Format("cert.state.soon", m_lang, detail.DaysRemaining);
            DCertStatusText.Foreground = ResolveThemeBrush("Warn");
        }
        else
        {
            DCertStatusText.Text = "✓ " + UiStrings.Format("cert.state.valid", m_lang, detail.DaysRemaining);
            DCertStatusText.Foreground = ResolveThemeBrush("Focus");
        }

        // The summary is built as labelled lines; the key algorithm, thumbprint, EKU and SAN parts
        // are added only when the result has them, so a bare certificate gives three or four
        // lines.
        StringBuilder sb = new StringBuilder(512);
        sb.Append("Archivo: ").Append(strCandidateName);
        sb.Append(" · Formato: ").Append(detail.Format);
        if (detail.HasPrivateKey)
        {
            sb.Append(" · Con clave privada");
        }

        sb.Append('\n').Append("Sujeto: ").Append(detail.Subject);
        sb.Append('\n').Append("Emisor: ").Append(detail.Issuer);
        sb.Append('\n').Append("Serie: ").Append(detail.SerialHex)
          .Append(" · Vence UTC: ").Append(detail.NotAfterUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        if (!string.IsNullOrEmpty(detail.KeyAlgorithm))
        {
            sb.Append(" · ").Append(detail.KeyAlgorithm).Append(' ').Append(detail.KeySizeBits).Append(" bit");
        }
        if (!string.IsNullOrEmpty(detail.Sha256Thumbprint))
        {
            sb.Append('\n').Append("SHA-256: ").Append(detail.Sha256Thumbprint);
        }
        if (detail.ExtendedKeyUsages.Count > 0)
        {
            sb.Append('\n').Append("EKU: ").Append(string.Join(", ", detail.ExtendedKeyUsages));
        }
        if (detail.SubjectAlternativeNames.Count > 0)
        {
            sb.Append('\n').Append("SAN: ").Append(string.Join(", ", detail.SubjectAlternativeNames));
        }

        DCertSummaryText.Text = sb.ToString();
    }

    /// <summary>
    /// Acts as a toggle: a visible panel is hidden without a rescan, and opening it runs a full
    /// refresh. Nothing happens while the session is closed.
    /// </summary>
    private void Hygiene_Click(object? sender, RoutedEventArgs e)
    {
        if (!m_session.IsOpen)
        {
            return;
        }
        if (HygienePanel.IsVisible)
        {
            HygienePanel.IsVisible = false;
            return;
        }

        HygienePanel.IsVisible = true;
        RefreshHygienePanel(false);
    }

    private void HygieneClose_Click(object? sender, RoutedEventArgs e)
    {
        HygienePanel.IsVisible = false;
    }

    /// <summary>
    /// Returns the report it rendered. The preview flag and the simulated error produce the loading
    /// and error states without scanning, and the preview flag is checked first.
    /// </summary>
    public VaultHygieneReport RefreshHygienePanel(bool bPreviewLoadingOnly = false, Exception? simulatedError = null)
    {
        // Findings are cleared up front, so every path, including the preview and error ones,
        // starts with an empty list.
        HygieneFindingsList.Children.Clear();

        if (bPreviewLoadingOnly)
        {
            // Deterministic snapshot of the "analyzing…" state without running a real scan.
            HygieneStateText.Text = "◌ " + UiStrings.Get("hygiene.state.loading", m_lang);
            HygieneStateText.Foreground = ResolveThemeBrush("Focus");
            return new VaultHygieneReport { State = HygieneUiState.Loading };
        }

        if (simulatedError is not null)
        {
            HygieneStateText.Text = "✕ " + UiStrings.Format("hygiene.state.error", m_lang, simulatedError.Message);
            HygieneStateText.Foreground = ResolveThemeBrush("Warn");
            return new VaultHygieneReport { State = HygieneUiState.Error, ErrorMessage = simulatedError.Message };
        }

        // The loading text is set before the scan, but the scan runs on the calling thread and the
        // switch below overwrites it.
        HygieneStateText.Text = "◌ " + UiStrings.Get("hygiene.state.loading", m_lang);

        // Snapshots copy the plain metadata now, while passwords and certificate bytes are only
        // read when the analyzer calls the delegates.
        List<VaultEntry> lEntries = m_session.GetEntries(null, null);
        List<HygieneEntrySnapshot> lSnapshots = new List<HygieneEntrySnapshot>(lEntries.Count);
        for (int i = 0; i < lEntries.Count; i++)
        {
            // A new local is declared in each iteration so that each lambda captures its own
            // entry; capturing lEntries[i] through the shared i would read the wrong index later.
            VaultEntry veLambda = lEntries[i];
            lSnapshots.Add(new HygieneEntrySnapshot
            {
                Uuid = veLambda.Uuid,
                Title = veLambda.Title,
                TypeId = veLambda.TypeId,
                Expires = veLambda.Expires,
                ExpiryTimeUtc = veLambda.ExpiryTimeUtc,
                ReadPasswordUtf8 = () => veLambda.ReadPasswordUtf8(),
                ReadCertAttachments = () => EnumerateCertAttachments(veLambda),
            });
        }

        VaultHygieneReport rep = VaultHygieneAnalyzer.Analyze(lSnapshots);

        // The Loading state has no case here, so if the analyzer returned it, the loading text set
        // above would remain.
        switch (rep.State)
        {
            case HygieneUiState.Empty:
                HygieneStateText.Text = "○ " + UiStrings.Get("hygiene.state.empty", m_lang);
                HygieneStateText.Foreground = ResolveThemeBrush("Muted");
                break;
            case HygieneUiState.Ideal:
                HygieneStateText.Text = "✓ " + UiStrings.Format("hygiene.state.ideal", m_lang, rep.Score);
                HygieneStateText.Foreground = ResolveThemeBrush("Focus");
                break;
            case HygieneUiState.Edge:
                HygieneStateText.Text = "▲ " + UiStrings.Format("hygiene.state.edge", m_lang,
                    rep.WeakPasswordCount, rep.ReusedPasswordCount, rep.ExpiredEntryCount, rep.ExpiringCertificateCount);
                HygieneStateText.Foreground = ResolveThemeBrush("Warn");
                break;
            case HygieneUiState.Error:
                HygieneStateText.Text = "✕ " + UiStrings.Format("hygiene.state.error", m_lang, rep.ErrorMessage);
                HygieneStateText.Foreground = ResolveThemeBrush("Warn");
                break;
        }

        // At most 12 findings are listed, in the analyzer's order. For example, 15 findings give
        // 12 rows followed by a "+3" line.
        int cntFind = Math.Min(12, rep.Findings.Count);
        for (int i = 0; i < cntFind; i++)
        {
            VaultHygieneFinding hf = rep.Findings[i];
            HygieneFindingsList.Children.Add(new TextBlock
            {
                Text = "• " + hf.EntryTitle + " [" + hf.Kind + "]: " + hf.Detail,
                FontSize = 11.5,
                Foreground = ResolveThemeBrush("Muted"),
                TextWrapping = TextWrapping.Wrap,
            });
        }

        if (rep.Findings.Count > cntFind)
        {
            HygieneFindingsList.Children.Add(new TextBlock
            {
                Text = "+" + (rep.Findings.Count - cntFind).ToString(CultureInfo.InvariantCulture),
                FontSize = 11,
                Foreground = ResolveThemeBrush("Muted"),
            });
        }

        return rep;
    }

    /// <summary>
    /// The filter matches the one in the certificate inspector: a name check plus non-empty bytes.
    /// Being an iterator, it reads attachments only as the analyzer enumerates them.
    /// </summary>
    private static IEnumerable<(string fileName, byte[] der)> EnumerateCertAttachments(VaultEntry ve)
    {
        foreach (VaultAttachmentInfo attachment in ve.GetAttachments())
        {
            if (!CertificateInspector.LooksLikeCertificateFile(attachment.Name))
            {
                continue;
            }

            byte[]? ab = ve.ReadAttachmentBytes(attachment.Name);
            if (ab is { Length: > 0 })
            {
                yield return (attachment.Name, ab);
            }
        }
    }

    /// <summary>
    /// The import is skipped while a save is running or the vault is closed or read-only. Failures
    /// to read or import the file are shown in the error banner, not thrown, because this is an
    /// async void handler.
    /// </summary>
    private async void ImportFenmeLiaBundle_Click(object? sender, RoutedEventArgs e)
    {
        if (IsBusySaving || !m_session.IsOpen || m_session.IsReadOnly)
        {
            return;
        }

        string? path;

        // A non-null AinCertBundlePickerAsync replaces the file dialog. An empty or cancelled path
        // ends the import.
        if (AinCertBundlePickerAsync is not null)
        {
            path = await AinCertBundlePickerAsync();
        }
        else
        {
            path = await PickFileAsync(
                UiStrings.Get("cert.import_fenmelia", m_lang),
                "FENMELIA JSON",
                new[] { "*.json" });
        }

        // A cancelled dialog or picker yields null or empty, and the import ends silently.
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            string json = File.ReadAllText(path, Encoding.UTF8);
            ImportFenmeLiaBundleFromJson(json);
        }
        catch (Exception ex)
        {
            ShowSaveBanner(ex.Message, true);
        }
    }

    /// <summary>
    /// Unlike the click handler, this method throws when the vault is not writable, so callers that
    /// skip the handler still get the guard.
    /// </summary>
    public VaultEntry ImportFenmeLiaBundleFromJson(string json, string? password = null)
    {
        if (!m_session.IsOpen || m_session.IsReadOnly || IsBusySaving)
        {
            throw new InvalidOperationException("Vault is locked or read-only.");
        }

        // A null password becomes an empty span, so the bundle is parsed without a password.
        FenmeLiaBundleImport parsed = CertificateInspector.ParseFenmeLiaVaultBundle(json, password.AsSpan());

        VaultEntryFields fields = new VaultEntryFields { TypeId = "certificate" };
        // The subject is used as the title, with the suggested file name as the fallback when the
        // subject is blank.
        fields.Title = string.IsNullOrWhiteSpace(parsed.Subject) ? parsed.SuggestedFileName : parsed.Subject;
        // A default NotAfterUtc means no expiry, so Expires is false, ExpiryTimeUtc is null and
        // CertExpiry is an empty string.
        fields.Expires = parsed.NotAfterUtc != default;
        fields.ExpiryTimeUtc = parsed.NotAfterUtc == default
            ? (DateTime?)null
            : parsed.NotAfterUtc.UtcDateTime;
        fields.CustomFields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Issuer"] = parsed.Issuer,
            ["Subject"] = parsed.Subject,
            ["CertificateFile"] = parsed.SuggestedFileName,
            ["CertExpiry"] = parsed.NotAfterUtc == default
                ? string.Empty
                : parsed.NotAfterUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        };

        VaultEntry result;
        // When the selected entry is already a certificate, it is updated in place and keeps its
        // own title; otherwise a new entry is created in the selected group, or with a null group
        // when none is selected.
        if (m_entry is not null && string.Equals(m_entry.TypeId, "certificate", StringComparison.OrdinalIgnoreCase))
        {
            fields.Title = m_entry.Title;
            result = m_session.EditEntry(m_entry, fields, null);
        }
        else
        {
            GroupRow? gr = GroupList.SelectedItem as GroupRow;
            result = m_session.CreateEntry(gr?.Group, fields, Array.Empty<byte>());
        }

        // The attachment is stored after the entry exists, under the suggested file name, which is
        // also recorded in the CertificateFile field.
        m_session.SetEntryAttachment(result, parsed.SuggestedFileName, parsed.AttachmentBytes);
        // The group list is rebuilt with the imported entry's uuid, and the hygiene panel is
        // rescanned only if it is open, so its counts include the new certificate.
        RefreshGroups(null, result.Uuid);
        UpdateUiState();
        if (HygienePanel.IsVisible)
        {
            RefreshHygienePanel(false);
        }

        // Only the language code "en" gives the English message; every other language gets the
        // Spanish text.
        string strMsg = m_lang == "en"
            ? "Imported FENMELIA certificate: " + parsed.Subject
            : "Certificado FENMELIA importado: " + parsed.Subject;
        ShowSaveBanner(strMsg, false);
        return result;
    }

    private void LoadAndStartTotp(VaultEntry ve)
    {
        // A missing or empty secret leaves the TOTP panel and timer untouched.
        byte[]? abTotp = ve.ReadCustomProtectedUtf8("TotpSecret");
        if (abTotp is null || abTotp.Length == 0)
        {
            return;
        }

        // The secret is decoded into a char array sized by GetCharCount, so the trimmed span never
        // becomes a string and the buffer can be cleared afterwards.
        char[] chSecret = new char[Encoding.UTF8.GetCharCount(abTotp)];
        try
        {
            int n = Encoding.UTF8.GetChars(abTotp, 0, abTotp.Length, chSecret, 0);
            ReadOnlySpan<char> span = chSecret.AsSpan(0, n).Trim();
            if (span.IsEmpty)
            {
                return;
            }

            if (span.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase))
            {
                m_activeTotpKey = OtpAuthUri.Parse(span);
            }
            else
            {
                byte[] secret = Base32.Decode(span);
                m_activeTotpKey = new TotpKey(secret, new TotpSettings());
            }

            DTotpPanel.IsVisible = true;
            UpdateTotpDisplay();
            // The display is updated once before the timer starts, so the code appears at once and
            // not after the first tick.
            m_tmTotp.Start();
        }
        catch (OtpFormatException)
        {
            DTotpCodeText.Text = "TOTP inválido";
            DTotpCountdownText.Text = string.Empty;
            DTotpPanel.IsVisible = true;
        }
        finally
        {
            MemUtil.ZeroByteArray(abTotp);
            Array.Clear(chSecret, 0, chSecret.Length);
        }
    }

    private void UpdateTotpDisplay()
    {
        // The timer stops itself once the key is gone or disposed, or the TOTP panel or the vault
        // view is hidden, so ticks do no work while the code cannot be seen.
        if (m_activeTotpKey is null || m_activeTotpKey.IsDisposed || !DTotpPanel.IsVisible || !VaultView.IsVisible)
        {
            m_tmTotp.Stop();
            return;
        }

        try
        {
            string code = m_activeTotpKey.GetCode(SystemOtpClock.Instance);
            int remaining = m_activeTotpKey.SecondsRemaining(SystemOtpClock.Instance);
            DTotpCodeText.Text = code;
            DTotpCountdownText.Text = UiStrings.Format("detail.totp_remaining", m_lang, remaining);
        }
        catch (Exception)
        {
            m_tmTotp.Stop();
        }
    }

    private async void CopyTotp_Click(object? sender, RoutedEventArgs e)
    {
        if (m_activeTotpKey is null || m_activeTotpKey.IsDisposed)
        {
            return;
        }

        // The code is computed again at click time, so the copy matches the current step even if
        // the display lags by a tick.
        string code = m_activeTotpKey.GetCode(SystemOtpClock.Instance);
        await CopyCharsAsync(code.ToCharArray(), "TOTP");
    }

    private void RenderDetailCustomFields(VaultEntry ve, EntryTypeDefinition def)
    {
        // Schema keys are collected so the second pass shows only extra fields the type definition
        // does not describe.
        HashSet<string> schemaKeys = new HashSet<string>(StringComparer.Ordinal);

        foreach (EntryFieldTemplate f in def.Fields)
        {
            if (f.IsStandardKdbx || f.Kind == EntryFieldKind.Label)
            {
                continue;
            }

            schemaKeys.Add(f.Key);
            // A field is treated as protected if either the template marks it or the entry stores
            // it protected.
            AddDetailFieldRow(ve, f.Key, f.GetLabel(m_lang), f.IsProtected || ve.IsCustomFieldProtected(f.Key), f.IsMaskedDisplay);
        }

        foreach (string ck in ve.GetCustomFieldKeys())
        {
            if (schemaKeys.Contains(ck))
            {
                continue;
            }

            // These two internal keys are never shown as fields.
            if (string.Equals(ck, "_brivimex_type", StringComparison.Ordinal)
                || string.Equals(ck, "_brivimex_custom_schema", StringComparison.Ordinal))
            {
                continue;
            }

            AddDetailFieldRow(ve, ck, ck, ve.IsCustomFieldProtected(ck), false);
        }
    }

    private void AddDetailFieldRow(VaultEntry ve, string strKey, string strLabel, bool bProtected, bool bMaskedDisplay)
    {
        // Rows with an empty value are skipped (no label, no reveal/copy buttons).
        // Protected/masked fields render with the bullet mask when non-empty.
        bool bHasValue = false;
        // Protected values are read only to test for emptiness, then wiped at once.
        if (bProtected)
        {
            byte[]? abProbe = ve.ReadCustomProtectedUtf8(strKey);
            bHasValue = abProbe is not null && abProbe.Length > 0;
            if (abProbe is not null)
            {
                MemUtil.ZeroByteArray(abProbe);
            }
        }
        else
        {
            bHasValue = !string.IsNullOrEmpty(ve.ReadCustomVisibleField(strKey));
        }

        if (!bHasValue)
        {
            return;
        }

        // Protected fields that are not masked show the plain mask string. Masked ones show a
        // partial mask built from the real value, and visible fields show their text or a partial
        // mask.
        string strDefaultDisplay = Mask;
        if (!bProtected)
        {
            string strRaw = ve.ReadCustomVisibleField(strKey);
            strDefaultDisplay = FormatMaskedOrPlain(strKey, strRaw, bMaskedDisplay);
        }
        else if (bMaskedDisplay)
        {
            byte[] ab = ve.ReadCustomProtectedUtf8(strKey);
            try
            {
                string s = Encoding.UTF8.GetString(ab);
                strDefaultDisplay = FormatMaskedOrPlain(strKey, s, true);
            }
            finally
            {
                MemUtil.ZeroByteArray(ab);
            }
        }

        TextBlock lbl = new TextBlock { Text = strLabel };
        lbl.Classes.Add("label");
        DCustomFieldsList.Children.Add(lbl);

        Grid gr = new Grid();
        // Columns: the value fills the star column, an optional reveal button sits in the middle,
        // and copy comes last. For example, a protected field gets columns 0, 1 and 2 with copy at
        // 2, and a plain field gets 0 and 1 with copy at 1.
        gr.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        if (bProtected || bMaskedDisplay)
        {
            gr.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        }
        gr.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        TextBlock valTb = new TextBlock
        {
            Text = strDefaultDisplay,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        gr.Children.Add(valTb);

        int col = 1;
        if (bProtected || bMaskedDisplay)
        {
            // Each row has its own reveal flag captured by the closure. Every reveal reads the
            // value again, and hiding restores the default display computed when the row was
            // built.
            bool bFieldRevealed = false;
            Button btnRev = new Button { Content = UiStrings.Get("detail.reveal", m_lang), Margin = new Thickness(6, 0, 6, 0) };
            btnRev.Click += (_, __) =>
            {
                bFieldRevealed = !bFieldRevealed;
                if (bFieldRevealed)
                {
                    if (bProtected)
                    {
                        byte[] abV = ve.ReadCustomProtectedUtf8(strKey);
                        try
                        {
                            valTb.Text = Encoding.UTF8.GetString(abV);
                        }
                        finally
                        {
                            MemUtil.ZeroByteArray(abV);
                        }
                    }
                    else
                    {
                        valTb.Text = ve.ReadCustomVisibleField(strKey);
                    }

                    btnRev.Content = UiStrings.Get("detail.hide", m_lang);
                }
                else
                {
                    valTb.Text = strDefaultDisplay;
                    btnRev.Content = UiStrings.Get("detail.reveal", m_lang);
                }
            };
            Grid.SetColumn(btnRev, col++);
            gr.Children.Add(btnRev);
        }

        Button btnCp = new Button { Content = UiStrings.Get("detail.copy", m_lang) };
        // Protected values are copied through a char buffer that is wiped afterwards, even if the
        // copy throws; an empty value copies nothing. Visible values go through CopySecret as a
        // string.
        btnCp.Click += async (_, __) =>
        {
            if (bProtected)
            {
                byte[] pb = ve.ReadCustomProtectedUtf8(strKey);
                char[]? chArr = null;
                try
                {
                    if (pb.Length == 0)
                    {
                        return;
                    }

                    chArr = new char[Encoding.UTF8.GetCharCount(pb)];
                    Encoding.UTF8.GetChars(pb, 0, pb.Length, chArr, 0);
                    await CopyCharsAsync(chArr, strLabel);
                }
                finally
                {
                    MemUtil.ZeroByteArray(pb);
                    if (chArr is not null)
                    {
                        Array.Clear(chArr, 0, chArr.Length);
                    }
                }
            }
            else
            {
                CopySecret(ve.ReadCustomVisibleField(strKey), strLabel);
            }
        };
        Grid.SetColumn(btnCp, col);
        gr.Children.Add(btnCp);

        DCustomFieldsList.Children.Add(gr);
    }

    private static string FormatMaskedOrPlain(string strKey, string strRaw, bool bMasked)
    {
        // Masking applies only when requested and the value is non-empty; otherwise the raw text,
        // including an empty string, is returned unchanged.
        bool bMaskNow = bMasked && !string.IsNullOrEmpty(strRaw);
        if (!bMaskNow)
        {
            return strRaw;
        }

        // A key containing "IBAN" in any case, such as "PaymentIban", gets IBAN masking; every
        // other masked key is treated as a card number.
        if (strKey.IndexOf("IBAN", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return EntryTypeCatalog.MaskIban(strRaw);
        }

        return EntryTypeCatalog.MaskCardNumber(strRaw);
    }

    private void RenderDetailMeta(VaultEntry ve)
    {
        bool bAnyTags = ve.Tags is { Count: > 0 };
        bool bHasExp = ve.Expires;
        DTagsText.IsVisible = bAnyTags;
        if (bAnyTags)
        {
            DTagsText.Text = UiStrings.Get("detail.tags", m_lang) + ": " + string.Join(", ", ve.Tags!);
        }
        DExpiryText.IsVisible = bHasExp;
        if (bHasExp)
        {
            // The stored UTC date is shown as the editor writes and reads it, so no time zone shifts it a day.
            DExpiryText.Text = UiStrings.Get("detail.expiry", m_lang)
                + ": " + ve.ExpiryTimeUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        // The meta panel is shown when the entry has tags or an expiry, and hidden when it has
        // neither.
        DMetaPanel.IsVisible = bAnyTags || bHasExp;
    }
}
