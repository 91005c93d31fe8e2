using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BriviMex.App;
using BriviMex.Shell;
using Xunit;
using static BriviMex.Tests.WindowTestSupport;

namespace BriviMex.Tests;

/// <summary>Issue 8's jobs A4 to A7 through the window: browse, copy, new and edit entry, custom fields and templates.</summary>
public sealed class BrowseEditWindowTests : IDisposable
{
    private readonly WindowTestSupport m_t = new WindowTestSupport();

    public void Dispose() => m_t.Dispose();

    /// <summary>
    /// UTF-8 bytes for the passwords that CreateEntry takes.
    /// </summary>
    private static byte[] U(string s) => Encoding.UTF8.GetBytes(s);

    /// <summary>Two groups, three entries of three types made in this order, then the window unlocked on them.</summary>
    private MainWindow Seeded() => m_t.UnlockedOn(m_t.CreateVault("pw", "v.kdbx", s =>
    {
        VaultGroup gB = s.CreateGroup(null, "Bancos"), gC = s.CreateGroup(null, "Correo");
        s.CreateEntry(gB, new VaultEntryFields { Title = "Banco Sur", UserName = "ana", Url = "https://sur.example",
            Tags = new List<string> { "finanzas" }, Expires = true, ExpiryTimeUtc = new DateTime(2031, 5, 1, 12, 0, 0, DateTimeKind.Utc),
            CustomFields = new Dictionary<string, string> { ["Cliente"] = "C-77" } }, U("s3creta!"));
        s.CreateEntry(gB, new VaultEntryFields { Title = "Caja Norte", UserName = "luis", TypeId = "certificate" }, U("x"));
        s.CreateEntry(gC, new VaultEntryFields { Title = "Agenda", UserName = "eva", TypeId = "note" }, U("y"));
    }), "pw");

    /// <summary>The texts a control shows (only its labels when asked), joined with "|".</summary>
    private static string Texts(Control c, bool bLabels = false)
    {
        // Layout runs first so the templates are realized before their TextBlocks are read.
        c.UpdateLayout();
        return string.Join("|", c.GetVisualDescendants().OfType<TextBlock>()
            .Where(t => !bLabels || t.Classes.Contains("label")).Select(t => t.Text));
    }

    /// <summary>What each shown row of a list displays.</summary>
    private static string[] Rows(Window w, string strList)
    {
        var lb = Find<ListBox>(w, strList);
        lb.UpdateLayout();
        // Only realized containers are read, so rows outside the viewport would be missing.
        return lb.GetRealizedContainers().Select(c => Texts(c)).ToArray();
    }

    /// <summary>
    /// Blocks on the async clipboard read; an empty clipboard gives null.
    /// </summary>
    private static string Clip(Window w) => w.Clipboard!.TryGetTextAsync().GetAwaiter().GetResult();

    private static void Set(Window w, string strName, string str) => Find<TextBox>(w, strName).Text = str;

    /// <summary>TextChanged arrives through the dispatcher.</summary>
    private static void Jobs() => Dispatcher.UIThread.RunJobs();

    private static void Select(Window w, string strList, int i) => Find<ListBox>(w, strList).SelectedIndex = i;

    [AvaloniaFact]
    public void BrowseShowsGroupsEntriesSearchSortAndDetail()
    {
        MainWindow w = Seeded();
        // Each group row shows the entries in and below it: the root counts 3, Bancos 2, Correo 1.
        Assert.Equal(new[] { "v|3", "Bancos|2", "Correo|1" }, Rows(w, "GroupList"));
        // Indented by depth: the row template takes the margin.
        Assert.Equal(new[] { 0.0, 14, 14 }, Find<ListBox>(w, "GroupList").GetRealizedContainers()
            .Select(c => ((ListBoxItem)c).Presenter!.Child!.Margin.Left));
        // With the root selected all three entries show, by title rather than in creation order.
        Assert.Equal(new[] { "Agenda|eva", "Banco Sur|ana", "Caja Norte|luis" }, Rows(w, "EntryList"));

        w.KeyPress(Key.F, RawInputModifiers.Control, PhysicalKey.F, "f");
        var tbSearch = Find<TextBox>(w, "SearchBox");
        Assert.True(tbSearch.IsFocused);
        Type(tbSearch, "luis");
        // The filter runs from TextChanged, so the dispatcher must run before the rows are read.
        Jobs();
        Assert.Equal(new[] { "Caja Norte|luis" }, Rows(w, "EntryList"));
        tbSearch.Text = "";
        Jobs();

        var cb = Find<ComboBox>(w, "SortCombo");
        // Index 1 lists the entries in reverse creation order: Agenda was made last.
        cb.SelectedIndex = 1;
        Assert.Equal(new[] { "Agenda|eva", "Caja Norte|luis", "Banco Sur|ana" }, Rows(w, "EntryList"));
        cb.SelectedIndex = 2;
        Assert.Equal(new[] { "Caja Norte|luis", "Banco Sur|ana", "Agenda|eva" }, Rows(w, "EntryList"));

        Select(w, "GroupList", 1);
        // Sort index 2 still holds, so row 1 in Bancos is Banco Sur, after Caja Norte.
        Select(w, "EntryList", 1);
        Assert.Equal("Banco Sur", Text(w, "DTitle"));
        Assert.StartsWith("Cliente|C-77", Texts(Find<StackPanel>(w, "DCustomFieldsList")));
        Assert.Equal("Inicio de sesión", Text(w, "DTypeText"));
        // Ten dots for an eight-character password: the mask does not show the length.
        Assert.Equal("••••••••••", Text(w, "DPassword"));
        Click(Find<Button>(w, "RevealBtn"));
        Assert.Equal("s3creta!", Text(w, "DPassword"));
        Assert.Equal("Etiquetas: finanzas", Text(w, "DTagsText"));
        // Only the date of the 12:00 UTC expiry is shown.
        Assert.Equal("Caduca: 2031-05-01", Text(w, "DExpiryText"));
    }

    [AvaloniaFact]
    public void CopyPutsFieldsOnClipboardAndClearsThemAfterTheDelay()
    {
        MainWindow w = Seeded();
        // Back in the root with the title sort, row 1 is Banco Sur.
        Select(w, "EntryList", 1);
        Click(Find<Button>(w, "CopyUserBtn"));
        Until(() => Clip(w) == "ana", "user copied");
        // The status names the default clearing delay of 12 seconds.
        Assert.Equal("Usuario en el portapapeles; se borra en 12 segundos.", Text(w, "StatusText"));
        Click(Find<Button>(w, "CopyUrlBtn"));
        Until(() => Clip(w) == "https://sur.example", "url copied");
        // The Cliente field is the only custom field, so its copy button is the only button there.
        Click(Find<StackPanel>(w, "DCustomFieldsList").GetVisualDescendants().OfType<Button>().Single());
        Until(() => Clip(w) == "C-77", "custom field copied");

        // Set before the copy so this copy already uses the short delay.
        w.ClipboardClearDelay = TimeSpan.FromMilliseconds(200);
        Click(Find<Button>(w, "CopyPwBtn"));
        Until(() => Clip(w) == "s3creta!", "password copied");
        Until(() => Clip(w) == null, "clipboard cleared");

        Click(Find<Button>(w, "CopyPwBtn"));
        Until(() => Clip(w) == "s3creta!", "password copied");
        // The clipboard is overwritten before the timer fires; the timer must leave foreign text
        // alone.
        w.Clipboard!.SetTextAsync("otra cosa").GetAwaiter().GetResult();
        // The status losing its clipboard message shows the timer ran before the check below.
        Until(() => !Text(w, "StatusText").Contains("portapapeles"), "clear timer ran");
        Assert.Equal("otra cosa", Clip(w));
    }

    [AvaloniaFact]
    public void NewAndEditEntryWithTypeTagsExpiryAndGenerators()
    {
        MainWindow w = m_t.Unlocked("pw", out _);
        Click(Find<Button>(w, "NewEntryBtn"));
        Click(Find<Button>(w, "SaveEntryFormBtn"));
        Assert.Equal("El título de la entrada no puede estar vacío.", Text(w, "EntryFormErrorText"));
        Set(w, "EditTitleBox", "Banco");
        Set(w, "EditTagsBox", "web, banca");
        Find<CheckBox>(w, "EditExpiresCheck").IsChecked = true;
        // Matches the AAAA-MM-DD pattern but is not a real date, so it is refused.
        Set(w, "EditExpiryBox", "2030-02-30");
        Click(Find<Button>(w, "SaveEntryFormBtn"));
        Assert.Equal("Fecha de caducidad inválida; use AAAA-MM-DD.", Text(w, "EntryFormErrorText"));
        Set(w, "EditExpiryBox", "2030-02-28");

        Click(ByContent(w, "Opciones…"));
        Assert.True(Shown(w, "EditGenPopover"));
        // Below the minimum of 4, so no password is generated.
        Set(w, "GenLengthBox", "2");
        Click(ByContent(w, "Generar contraseña"));
        Assert.Equal("La longitud debe estar entre 4 y 256 caracteres.", Text(w, "EntryFormErrorText"));
        Set(w, "GenLengthBox", "32");
        Click(ByContent(w, "Generar contraseña"));
        var sebPw = Find<SecretEditBox>(w, "EditPwBox");
        // Hidden, the edit box shows one dot per character, unlike the detail view's fixed ten.
        Assert.Equal(new string('•', 32), Texts(sebPw));
        Click(Find<Button>(w, "EditPwRevealBtn"));
        Assert.DoesNotContain('•', Texts(sebPw));
        Click(Find<Button>(w, "SaveEntryFormBtn"));
        Assert.Equal("Banco", Text(w, "DTitle"));
        Assert.Equal("Etiquetas: web, banca", Text(w, "DTagsText"));
        Assert.Equal("Caduca: 2030-02-28", Text(w, "DExpiryText"));
        Click(Find<Button>(w, "RevealBtn"));
        Assert.Equal(32, Text(w, "DPassword").Length);

        Click(Find<Button>(w, "EditEntryBtn"));
        Assert.Equal("Banco", Find<TextBox>(w, "EditTitleBox").Text);
        Set(w, "EditTitleBox", "Banco Norte");
        Click(ByContent(w, "Opciones…"));
        Set(w, "GenWordsBox", "4");
        Click(ByContent(w, "Generar frase"));
        Click(Find<Button>(w, "SaveEntryFormBtn"));
        Assert.Equal("Banco Norte", Text(w, "DTitle"));
        Click(Find<Button>(w, "RevealBtn"));
        // A four-word phrase is joined with '-', so splitting gives four parts.
        Assert.Equal(4, Text(w, "DPassword").Split('-').Length);

        Click(Find<Button>(w, "NewEntryBtn"));
        // Index 7 is the certificate type, shown below as "Certificado".
        Find<ComboBox>(w, "EditTypeCombo").SelectedIndex = 7;
        var spFields = Find<StackPanel>(w, "EditDynamicFieldsPanel");
        Assert.Equal("Fichero del certificado|Contraseña del certificado", Texts(spFields, true));
        Set(w, "EditTitleBox", "Firma");
        // The first TextBox of that type holds the certificate file.
        spFields.GetVisualDescendants().OfType<TextBox>().First().Text = "firma.p12";
        Click(Find<Button>(w, "SaveEntryFormBtn"));
        Assert.Equal("Certificado", Text(w, "DTypeText"));
        Assert.StartsWith("Fichero del certificado|firma.p12", Texts(Find<StackPanel>(w, "DCustomFieldsList")));
    }

    [AvaloniaFact]
    public void CustomFieldsShowInDetailAndTemplateIsOfferedAfterRestart()
    {
        MainWindow w = m_t.Unlocked("pw", out string strPath);
        Click(Find<Button>(w, "NewEntryBtn"));
        Find<ComboBox>(w, "EditTypeCombo").SelectedIndex = 8;
        Set(w, "EditTitleBox", "Club");
        Set(w, "NewCustomKeyBox", "Socio");
        Click(ByContent(w, "Añadir campo"));
        Set(w, "NewCustomKeyBox", "PIN");
        // Kind 1 makes the field secret, so PIN gets a SecretEditBox and Socio keeps the only
        // TextBox.
        Find<ComboBox>(w, "NewCustomKindCombo").SelectedIndex = 1;
        Click(ByContent(w, "Añadir campo"));
        var spFields = Find<StackPanel>(w, "EditDynamicFieldsPanel");
        spFields.GetVisualDescendants().OfType<TextBox>().Single().Text = "S-9";
        Type(spFields.GetVisualDescendants().OfType<SecretEditBox>().Single(), "4321");
        Set(w, "CustomTemplateNameBox", "Club deportivo");
        // The template is saved before the entry, so the entry shows the template name as its
        // type.
        Click(ByContent(w, "Guardar plantilla"));
        Click(Find<Button>(w, "SaveEntryFormBtn"));
        Assert.Equal("Club deportivo", Text(w, "DTypeText"));
        var spDetail = Find<StackPanel>(w, "DCustomFieldsList");
        Assert.Equal("Socio|S-9|Copiar|PIN|••••••••••|Mostrar|Copiar", Texts(spDetail));
        Click(spDetail.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, "Mostrar")));
        Assert.Contains("PIN|4321|Ocultar", Texts(spDetail));

        // Fields added to an entry of the plain custom type can be removed again in its form.
        Click(Find<Button>(w, "NewEntryBtn"));
        Find<ComboBox>(w, "EditTypeCombo").SelectedIndex = 8;
        Set(w, "EditTitleBox", "Gimnasio");
        // Kind 0 makes both fields plain TextBoxes, so Last() below picks the field just added.
        Find<ComboBox>(w, "NewCustomKindCombo").SelectedIndex = 0;
        foreach (string strKey in new[] { "Taquilla", "Cuota" })
        {
            Set(w, "NewCustomKeyBox", strKey);
            Click(ByContent(w, "Añadir campo"));
            // The new field must be realized before its TextBox can be found.
            spFields.UpdateLayout();
            spFields.GetVisualDescendants().OfType<TextBox>().Last().Text = strKey + "-1";
        }
        Click(Find<Button>(w, "SaveEntryFormBtn"));
        Click(Find<Button>(w, "EditEntryBtn"));
        // The last remove button belongs to Cuota, the field added last.
        Click(spFields.GetVisualDescendants().OfType<Button>().Last(b => Equals(b.Content, "Quitar")));
        Assert.Equal("Taquilla", Texts(spFields, true));
        Click(Find<Button>(w, "SaveEntryFormBtn"));
        Assert.Equal("Taquilla|Taquilla-1|Copiar", Texts(spDetail));
        Click(Find<Button>(w, "SaveVaultBtn"));
        // Waiting for the badge to clear means the close prompt later reflects only the edits made
        // after it.
        Until(() => !Shown(w, "UnsavedBadge"), "saved");

        // An edit kept across an added field is a pending change; the stored text alone is not.
        Click(Find<Button>(w, "EditEntryBtn"));
        spFields.UpdateLayout();
        spFields.GetVisualDescendants().OfType<TextBox>().Single().Text = "Taquilla-2";
        Set(w, "NewCustomKeyBox", "Cuota");
        Click(ByContent(w, "Añadir campo"));
        // Lets TextChanged for both edits arrive before the close checks for pending changes.
        Jobs();
        w.Close();
        Assert.True(Shown(w, "UnsavedClosePanel"));
        Click(Find<Button>(w, "UnsavedCancelBtn"));
        // Cancelling the form drops the edit to Taquilla-2 and the added field.
        Click(Find<Button>(w, "CancelEntryFormBtn"));
        Click(Find<Button>(w, "EditEntryBtn"));
        Jobs();
        w.Close();
        // A form reopened without edits is no pending change, so closing goes ahead without a
        // prompt.
        Assert.False(Shown(w, "UnsavedClosePanel"));
        Until(() => !w.IsSessionOpen, "closed");
        MainWindow w2 = m_t.UnlockedOn(strPath, "pw");
        Click(Find<Button>(w2, "NewEntryBtn"));
        var cbType = Find<ComboBox>(w2, "EditTypeCombo");
        // The saved template outlives the restart and brings back both its field labels.
        cbType.SelectedItem = cbType.Items.Cast<object>().Single(o => o.ToString() == "9. Club deportivo");
        Assert.Equal("Socio|PIN", Texts(Find<StackPanel>(w2, "EditDynamicFieldsPanel"), true));
        Click(Find<Button>(w2, "CancelEntryFormBtn"));
        // By title in the root, Club comes first, so row 1 is Gimnasio.
        Select(w2, "EntryList", 1);
        Assert.Equal("Gimnasio", Text(w2, "DTitle"));
        // Taquilla-1 on disk: the cancelled edit to Taquilla-2 was never stored.
        Assert.Equal("Taquilla|Taquilla-1|Copiar", Texts(Find<StackPanel>(w2, "DCustomFieldsList")));
    }
}
