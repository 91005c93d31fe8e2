/*
 * Builds, reads and checks the entry editor's type-driven field rows, and runs the About overlay.
 * RebuildDynamicFieldsForType saves the current edits and clears the rows. It then recreates them
 * through AddDynamicFieldRow from three sources: the type's template fields, the edited entry's
 * own custom keys, and the extra templates the user added. m_dynamicEditFields,
 * m_removedCustomKeys and m_extraCustomTemplates carry this state between rebuilds, clicks and
 * saves. CollectRichEditFields turns the rows, tags and expiry into a VaultEntryFields, and
 * HasPendingRichEditorInput reports unsaved input. The About code loads notice text from disk,
 * then from an embedded resource, then from built-in text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BriviMex.Shared;
using BriviMex.Shell;
using KeePassLib.Utility;

namespace BriviMex.App;

public partial class MainWindow : Window
{
	/// <summary>
	/// Sources are read in a fixed order: template fields, then stored custom keys, then extra
	/// templates. The added set gives each key one row, so an earlier source wins a key it shares
	/// with a later one.
	/// </summary>
	private void RebuildDynamicFieldsForType(EntryTypeDefinition def, VaultEntry? veSource)
	{
		// These maps carry typed values across the rebuild, so changing the type or removing
		// another field keeps the user's edits.
		var dVisiblePreserve = new Dictionary<string, string>(StringComparer.Ordinal);
		var dProtectedPreserve = new Dictionary<string, byte[]>(StringComparer.Ordinal);
		try
		{
			foreach (var df in m_dynamicEditFields)
			{
				// A secret is carried over only when Dirty. An untouched one is reloaded from the
				// entry instead.
				if (df.IsProtected && df.ProtectedBox != null && df.Dirty)
				{
					dProtectedPreserve[df.Template.Key] = df.ProtectedBox.GetUtf8();
				}
				else if (!df.IsProtected && df.VisibleBox != null)
				{
					dVisiblePreserve[df.Template.Key] = df.VisibleBox.Text ?? string.Empty;
				}
			}

			// Runs after the capture loop, because clearing removes the boxes that loop reads.
			ClearDynamicEditControls();

			var added = new HashSet<string>(StringComparer.Ordinal);

			foreach (var ft in def.Fields)
			{
				// Standard KDBX fields and read-only metadata get no dynamic row here.
				if (ft.IsStandardKdbx || ft.Kind == EntryFieldKind.ReadOnlyMeta)
					continue;
				// A removed key stays hidden until AddCustomField_Click takes it out of the set
				// again.
				if (m_removedCustomKeys.Contains(ft.Key))
					continue;
				added.Add(ft.Key);
				AddDynamicFieldRow(ft, veSource, dVisiblePreserve, dProtectedPreserve, bAddedCustom: false);
			}

			if (veSource != null)
			{
				foreach (var key in veSource.GetCustomFieldKeys())
				{
					if (added.Contains(key) || m_removedCustomKeys.Contains(key))
						continue;
					// These two keys are internal and never shown as editable rows.
					if (string.Equals(key, "_brivimex_type", StringComparison.Ordinal) ||
						string.Equals(key, "_brivimex_custom_schema", StringComparison.Ordinal))
						continue;

					added.Add(key);
					var prot = veSource.IsCustomFieldProtected(key);
					// Stored keys with no template get one on the fly, with the key as id and
					// label. The stored protection flag picks Secret or SingleLine.
					var adhoc = new EntryFieldTemplate(
						key,
						key,
						labelEn: key,
						prot ? EntryFieldKind.Secret : EntryFieldKind.SingleLine,
						isProtected: prot,
						isStandardKdbx: false,
						isRequired: false);
					AddDynamicFieldRow(adhoc, veSource, dVisiblePreserve, dProtectedPreserve, bAddedCustom: true);
				}
			}

			foreach (var ft in m_extraCustomTemplates)
			{
				if (added.Contains(ft.Key) || m_removedCustomKeys.Contains(ft.Key))
					continue;
				added.Add(ft.Key);
				AddDynamicFieldRow(ft, veSource, dVisiblePreserve, dProtectedPreserve, bAddedCustom: true);
			}

			// The custom-field builder shows for the "custom" type, for user templates, or once
			// any extra field exists.
			EditCustomBuilderPanel.IsVisible = def.Id == "custom" || def.IsUserCustom || m_extraCustomTemplates.Count > 0;
		}
		finally
		{
			// The secret copies taken above are wiped after the rebuild, even when it throws.
			foreach (var pbValue in dProtectedPreserve.Values)
			{
				if (pbValue != null)
					MemUtil.ZeroByteArray(pbValue);
			}
		}
	}

	/// <summary>
	/// Builds one row: a label, then either a secret box with reveal and generate buttons or a text
	/// box. Added custom fields also get a remove button. The row goes into m_dynamicEditFields and
	/// the panel.
	/// </summary>
	private void AddDynamicFieldRow(
		EntryFieldTemplate ft,
		VaultEntry? veSource,
		Dictionary<string, string> dPreservedVisible,
		Dictionary<string, byte[]> dPreservedProtected,
		bool bAddedCustom)
	{
		var wrapper = new StackPanel { Spacing = 4, Margin = new Avalonia.Thickness(0, 6, 0, 0) };
		var labelText = new TextBlock { Text = ft.GetLabel(m_lang) };
		labelText.Classes.Add("label");
		labelText.Margin = new Avalonia.Thickness(0, 4, 0, 2);
		wrapper.Children.Add(labelText);

		var df = new DynamicEditField
		{
			Template = ft,
			IsProtected = ft.IsProtected || (veSource != null && veSource.IsCustomFieldProtected(ft.Key)),
			IsAddedCustom = bAddedCustom,
			Container = wrapper,
		};

		if (df.IsProtected)
		{
			var protGrid = new Grid();
			// Column 0 stretches for the secret box, and auto columns 1 and 2 hold the two
			// buttons.
			protGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
			protGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
			protGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

			var seb = new SecretEditBox();
			// A carried-over secret wins over the stored one and keeps the row Dirty, so it is
			// still saved.
			if (dPreservedProtected.TryGetValue(ft.Key, out var pv))
			{
				seb.LoadUtf8(pv);
				df.Dirty = true;
			}
			else if (veSource != null)
			{
				// The stored secret is read only when nothing was carried over. The buffer is
				// zeroed even when it is empty.
				var pb = veSource.ReadCustomProtectedUtf8(ft.Key);
				try
				{
					if (pb.Length > 0)
						seb.LoadUtf8(pb);
				}
				finally
				{
					MemUtil.ZeroByteArray(pb);
				}
			}
			// Any change marks the row Dirty. For an existing entry, CollectRichEditFields writes
			// only Dirty secrets.
			seb.Changed += (_, _) => { df.Dirty = true; };
			protGrid.Children.Add(seb);

			var btnRev = new Button { Content = UiStrings.Get("detail.reveal", m_lang), Margin = new Avalonia.Thickness(6, 0, 0, 0) };
			btnRev.Click += (_, _) =>
			{
				seb.Revealed = !seb.Revealed;
				btnRev.Content = UiStrings.Get(seb.Revealed ? "detail.hide" : "detail.reveal", m_lang);
			};
			Grid.SetColumn(btnRev, 1);
			protGrid.Children.Add(btnRev);

			var btnGen = new Button { Content = "🎲", Margin = new Avalonia.Thickness(6, 0, 0, 0) };
			btnGen.Click += (_, _) =>
			{
				seb.Generate(new PasswordGenOptions());
				df.Dirty = true;
			};
			Grid.SetColumn(btnGen, 2);
			protGrid.Children.Add(btnGen);

			df.ProtectedBox = seb;
			df.RevealButton = btnRev;
			wrapper.Children.Add(protGrid);
		}
		else
		{
			var tb = new TextBox
			{
				AcceptsReturn = ft.Kind == EntryFieldKind.MultiLine,
				TextWrapping = ft.Kind == EntryFieldKind.MultiLine ? Avalonia.Media.TextWrapping.Wrap : Avalonia.Media.TextWrapping.NoWrap,
				MinHeight = ft.Kind == EntryFieldKind.MultiLine ? 64 : 32,
			};
			// The stored value is the baseline for Dirty. For a new entry it is empty, so any
			// typed text makes the row Dirty.
			var strStored = veSource != null ? veSource.ReadCustomVisibleField(ft.Key) : string.Empty;
			if (dPreservedVisible.TryGetValue(ft.Key, out var seedVis))
				tb.Text = seedVis;
			else if (veSource != null)
				tb.Text = strStored;

			// Dirty means the text differs from the stored value. TextChanged arrives through the
			// dispatcher, so it follows the text set above too: a carried-over edit stays Dirty and
			// an untouched field does not become Dirty.
			tb.TextChanged += (_, _) => { df.Dirty = !string.Equals(tb.Text ?? string.Empty, strStored, StringComparison.Ordinal); };
			df.VisibleBox = tb;
			wrapper.Children.Add(tb);
		}

		if (bAddedCustom)
		{
			var btnRemove = new Button { Content = UiStrings.Get("attach.remove", m_lang), Margin = new Avalonia.Thickness(0, 4, 0, 0) };
			// Removal records the key and rebuilds. The rebuild's capture step keeps the other
			// rows' edits.
			btnRemove.Click += (_, _) =>
			{
				m_removedCustomKeys.Add(ft.Key);
				RebuildDynamicFieldsForSelectedType();
			};
			wrapper.Children.Add(btnRemove);
		}

		m_dynamicEditFields.Add(df);
		EditDynamicFieldsPanel.Children.Add(wrapper);
	}

	private void AddCustomField_Click(object? sender, RoutedEventArgs e)
	{
		var key = (NewCustomKeyBox.Text ?? string.Empty).Trim();
		// A blank name shows an error and adds nothing.
		if (key.Length == 0)
		{
			EntryFormErrorText.Text = "Indique un nombre para el campo propio.";
			EntryFormErrorText.IsVisible = true;
			return;
		}

		var kindChoice = NewCustomKindCombo.SelectedItem as KindChoice;
		// With nothing chosen the kind is SingleLine, and only Secret makes the field protected.
		var kind = kindChoice?.Kind ?? EntryFieldKind.SingleLine;
		var prot = kind == EntryFieldKind.Secret;

		var ft = new EntryFieldTemplate(key, key, labelEn: key, kind, isProtected: prot, isStandardKdbx: false, isRequired: false);
		m_extraCustomTemplates.Add(ft);
		// Un-removing lets a key the user removed earlier appear again.
		m_removedCustomKeys.Remove(key);

		NewCustomKeyBox.Text = string.Empty;
		EntryFormErrorText.IsVisible = false;
		RebuildDynamicFieldsForSelectedType();
	}

	private void RebuildDynamicFieldsForSelectedType()
	{
		var ct = EditTypeCombo.SelectedItem as TypeChoice;
		// With no type selected, the "custom" definition is used.
		var def = ct?.Definition ?? EntryTypeCatalog.GetById("custom", m_customTemplates);
		RebuildDynamicFieldsForType(def, m_editingEntry);
	}

	private void SaveCustomTemplate_Click(object? sender, RoutedEventArgs e)
	{
		var nm = (CustomTemplateNameBox.Text ?? string.Empty).Trim();
		if (nm.Length == 0)
		{
			EntryFormErrorText.Text = "Indique un nombre para guardar la plantilla.";
			EntryFormErrorText.IsVisible = true;
			return;
		}

		// The id comes from the name, and any saved template with the same id, ignoring case, is
		// replaced. So "Mi Wifi" and "mi-wifi" overwrite each other.
		var id = SlugifyTemplateId(nm);
		var ct = new CustomEntryTemplate { Id = id, Name = nm };
		// Only the field templates of the current rows are stored, ad-hoc ones included, with no
		// values.
		foreach (var df in m_dynamicEditFields)
			ct.Fields.Add(df.Template);

		EnsureCustomTemplatesLoaded();
		m_customTemplates.RemoveAll(t => string.Equals(t.Id, ct.Id, StringComparison.OrdinalIgnoreCase));
		m_customTemplates.Add(ct);

		var path = CustomTemplatesFilePath ?? CustomEntryTemplateStore.DefaultFilePath();
		CustomEntryTemplateStore.Save(m_customTemplates, path);

		CustomTemplateNameBox.Text = string.Empty;
		EntryFormErrorText.IsVisible = false;

		// Reselects the new template by its "custom:" id.
		PopulateTypeCombo("custom:" + ct.Id);
		ShowSaveBanner($"Plantilla guardada: «{ct.Name}».", false);
	}

	/// <summary>
	/// Lowercases the name, keeps ASCII letters and digits, turns each run of other characters into
	/// one hyphen, and trims hyphens. For example, "  Cuenta Ñ 2!" gives "cuenta-2-", which becomes
	/// "cuenta-2". An empty result falls back to "custom".
	/// </summary>
	private static string SlugifyTemplateId(string name)
	{
		var sb = new StringBuilder();
		foreach (var ch in name.ToLowerInvariant())
		{
			if (ch >= 'a' && ch <= 'z' || ch >= '0' && ch <= '9')
				sb.Append(ch);
			else if (sb.Length > 0 && sb[^1] != '-')
				sb.Append('-');
		}
		var slug = sb.ToString().Trim('-');
		return slug.Length > 0 ? slug : "custom";
	}

	/// <summary>
	/// Fills f from the editor. dProtCustom returns the secret buffers separately from the visible
	/// fields.
	/// </summary>
	private void CollectRichEditFields(VaultEntryFields f, out IDictionary<string, byte[]> dProtCustom)
	{
		dProtCustom = new Dictionary<string, byte[]>(StringComparer.Ordinal);

		f.TypeId = GetSelectedEditTypeId();
		if (f.CustomFields == null)
			f.CustomFields = new Dictionary<string, string>(StringComparer.Ordinal);
		if (f.RemoveCustomFields == null)
			f.RemoveCustomFields = new List<string>();

		var lTags = new List<string>();
		// Tags are split on commas and trimmed, and blanks and exact duplicates are dropped: "a,
		// b,,a" gives [a, b].
		foreach (var part in (EditTagsBox.Text ?? string.Empty).Split(','))
		{
			var trimmed = part.Trim();
			if (trimmed.Length > 0 && !lTags.Contains(trimmed))
				lTags.Add(trimmed);
		}
		f.Tags = lTags;

		var bExpires = EditExpiresCheck.IsChecked == true;
		f.Expires = bExpires;
		if (bExpires)
		{
			// A blank date leaves ExpiryTimeUtc unset. A malformed one throws ArgumentException to
			// the caller, as midnight UTC is read for valid input.
			var exp = (EditExpiryBox.Text ?? string.Empty).Trim();
			if (exp.Length > 0)
			{
				if (!DateTime.TryParseExact(exp, "yyyy-MM-dd", CultureInfo.InvariantCulture,
					DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
					throw new ArgumentException("Fecha de caducidad inválida; use AAAA-MM-DD.");
				f.ExpiryTimeUtc = dt;
			}
		}

		foreach (var df in m_dynamicEditFields)
		{
			if (df.IsProtected)
			{
				// For a new entry, every secret is written. For an existing one, only edited
				// secrets are written, so untouched ones keep their stored value. Visible fields
				// are always written.
				if (m_editingEntry == null || df.Dirty)
					dProtCustom[df.Template.Key] = df.ProtectedBox!.GetUtf8();
			}
			else
			{
				f.CustomFields[df.Template.Key] = df.VisibleBox!.Text ?? string.Empty;
			}
		}

		// Removed keys are passed on so the caller can delete them from the entry.
		foreach (var k in m_removedCustomKeys)
			f.RemoveCustomFields.Add(k);
	}

	private bool HasPendingRichEditorInput()
	{
		// For a new entry, any tag text, a checked expiry or any non-empty field counts as input.
		if (m_editingEntry == null)
		{
			if (!string.IsNullOrWhiteSpace(EditTagsBox.Text) || EditExpiresCheck.IsChecked == true)
				return true;
			foreach (var df in m_dynamicEditFields)
			{
				if (df.IsProtected && df.ProtectedBox != null && !df.ProtectedBox.IsEmpty)
					return true;
				if (!df.IsProtected && df.VisibleBox != null && !string.IsNullOrEmpty(df.VisibleBox.Text))
					return true;
			}
			return false;
		}

		// For an existing entry, a change counts if the type id differs (ignoring case), the
		// expiry flag flipped, the tags text differs or any row is Dirty.
		if (!string.Equals(GetSelectedEditTypeId(), m_editingEntry.TypeId, StringComparison.OrdinalIgnoreCase))
			return true;

		var expCheck = EditExpiresCheck.IsChecked == true;
		if (expCheck != m_editingEntry.Expires)
			return true;
		// Tags are compared as text against the stored list joined with ", ". So "a,b" against
		// stored [a, b] counts as changed.
		var tags = m_editingEntry.Tags != null ? string.Join(", ", m_editingEntry.Tags) : string.Empty;
		var tagsNow = (EditTagsBox.Text ?? string.Empty).Trim();
		if (!string.Equals(tagsNow, tags, StringComparison.Ordinal))
			return true;

		foreach (var df in m_dynamicEditFields)
		{
			if (df.Dirty)
				return true;
		}
		return false;
	}
	private void About_Click(object? sender, RoutedEventArgs e)
	{
		OpenAboutDialog();
	}

	private void CloseAbout_Click(object? sender, RoutedEventArgs e)
	{
		CloseAboutDialog();
	}

	private void AboutLoadThirdParty_Click(object? sender, RoutedEventArgs e)
	{
		// Toggles between NOTICE.txt and the third-party notices. The labels are refreshed so the
		// button names the other document.
		m_bAboutShowingThirdParty = !m_bAboutShowingThirdParty;
		PopulateAboutLabels();
		PopulateAboutNotices(m_bAboutShowingThirdParty);
	}

	/// <summary>Abre el modal Acerca de.</summary>
	public void OpenAboutDialog()
	{
		// Opening always starts on NOTICE.txt.
		m_bAboutShowingThirdParty = false;
		PopulateAboutLabels();
		PopulateAboutNotices(bThirdParty: false);
		AboutOverlay.IsVisible = true;
	}

	public void CloseAboutDialog()
	{
		AboutOverlay.IsVisible = false;
	}

	private void PopulateAboutLabels()
	{
		// Only "en" gives English text. Every other language gets Spanish.
		var bEn = m_lang == "en";
		AboutTitleText.Text = UiStrings.Get("about.title", m_lang);
		AboutVersionText.Text = "BRIVIMEX (SYVANIX Vault) · v2.0.0 · SkiaSharp 4.156.1 · branding-v2.20261103.1";
		AboutSummaryText.Text = bEn
			? "GPL-2.0-or-later fork of KeePass Password Safe 2.62 (Copyright © 2003-2026 Alex Sample) with cross-platform Avalonia UI over KeePassLib. BRIVIMEX-Next deliverables are licensed under GPL-3.0-or-later (licenses/GPL-3.0.txt) with native SkiaSharp 4.156.1 free of Adobe DNG SDK and piex. Canon SHA-256: 54c489c7659f79e4205ee7f7fbc965e39d525e7d0ed4d827985c5e0e8956664a."
			: "Obra derivada GPL-2.0-or-later de KeePass Password Safe 2.62 (Copyright © 2003-2026 Alex Sample) con interfaz multiplataforma Avalonia sobre KeePassLib. Los entregables BRIVIMEX-Next se distribuyen bajo GPL-3.0-or-later (licenses/GPL-3.0.txt) con SkiaSharp 4.156.1 sin Adobe DNG SDK ni piex. Canon SHA-256: 54c489c7659f79e4205ee7f7fbc965e39d525e7d0ed4d827985c5e0e8956664a.";
		AboutLoadThirdPartyBtn.Content = m_bAboutShowingThirdParty
			? (bEn ? "View NOTICE.txt" : "Ver NOTICE.txt")
			: (bEn ? "View full third-party notices" : "Ver avisos de terceros");
		CloseAboutBtn.Content = bEn ? "Close" : "Cerrar";
	}

	private void PopulateAboutNotices(bool bThirdParty)
	{
		// Lookup order is a file on disk, then an embedded resource, then built-in text.
		var strPath = bThirdParty ? "THIRD-PARTY-NOTICES.md" : "NOTICE.txt";
		var strFull = FindAppDocFile(strPath);
		if (!string.IsNullOrEmpty(strFull))
		{
			try
			{
				AboutNoticesBox.Text = File.ReadAllText(strFull, Encoding.UTF8);
				return;
			}
			catch
			{
				// sigue el fallback
			}
		}

		try
		{
			// The resource name is the namespace prefix plus the file name as given, so both files
			// must be embedded under BriviMex.App.Docs.
			using var s = typeof(MainWindow).Assembly.GetManifestResourceStream("BriviMex.App.Docs." + strPath);
			if (s != null)
			{
				using var sr = new StreamReader(s, Encoding.UTF8);
				AboutNoticesBox.Text = sr.ReadToEnd();
				return;
			}
		}
		catch
		{
			// mantén texto por defecto
		}

		// The last resort is the localized body plus the names of the license files.
		AboutNoticesBox.Text = UiStrings.Get("about.body", m_lang)
			+ Environment.NewLine
			+ "License.txt · licenses/GPL-3.0.txt · NOTICE.txt · THIRD-PARTY-NOTICES.md";
	}

	/// <summary>Busca el archivo junto al binario, en la raíz del repositorio o en el directorio actual, subiendo hasta seis niveles.</summary>
	private static string? FindAppDocFile(string strFileName)
	{
		// Each of the three seeds is searched at most six levels up, meaning the seed and up to
		// five parents, and the first match wins. So a binary in bin/Debug/net8.0 still finds a
		// file at the project root.
		var strSeeds = new[]
		{
			AppContext.BaseDirectory,
			Environment.GetEnvironmentVariable("BRIVIMEX_REPO_ROOT") ?? string.Empty,
			Directory.GetCurrentDirectory(),
		};

		foreach (var strSeed in strSeeds)
		{
			// An unset BRIVIMEX_REPO_ROOT becomes an empty seed and is skipped.
			if (string.IsNullOrWhiteSpace(strSeed))
				continue;
			var dir = new DirectoryInfo(strSeed);
			for (var i = 0; dir != null && i < 6; dir = dir.Parent, i++)
			{
				var strCandidate = Path.Combine(dir.FullName, strFileName);
				if (File.Exists(strCandidate))
					return strCandidate;
			}
		}

		return null;
	}
}
