/*
 * Drives the unlocked main window through its controls to check moving and deleting entries,
 * creating, renaming, moving and deleting groups, the recycle bin, attachments and entry history.
 * Each test gets a fresh WindowTestSupport, and its Unlocked call returns an open window. The
 * private helpers find controls by name, set list and combo selections, and click buttons the way
 * a user would. Assertions read back the group and entry lists as strings, the banner text and
 * panel visibility. Most checks run right after a click, so they rely on the window updating at
 * once; only the attachment export is polled with Until.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using BriviMex.App;
using BriviMex.Shared;
using BriviMex.Shell;
using Xunit;
using static BriviMex.Tests.WindowTestSupport;

namespace BriviMex.Tests;

/// <summary>Issue 8's jobs A8 to A12 through the window: move and delete entries, groups, recycle bin, attachments, history.</summary>
public sealed class OrganizeWindowTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own fixture, and
    /// Dispose releases it.
    /// </summary>
    private readonly WindowTestSupport m_t = new WindowTestSupport();

    public void Dispose() => m_t.Dispose();

    /// <summary>
    /// The save banner is also where moves, deletions, restores and attachment warnings are
    /// reported.
    /// </summary>
    private static string Banner(Window w) => Text(w, "SaveBannerText");

    /// <summary>
    /// Each row becomes depth, name, a space, then count. A root named boveda holding one entry
    /// gives "0boveda 1", and a child Banca with none gives "1Banca 0". One array comparison
    /// therefore checks order, nesting and counts together.
    /// </summary>
    private static string[] Groups(Window w) =>
        Find<ListBox>(w, "GroupList").Items.OfType<GroupRow>().Select(r => r.Group.Depth + r.Name + " " + r.Count).ToArray();

    /// <summary>
    /// Titles come in the list's current order and reflect only what the entry list shows for the
    /// current selection.
    /// </summary>
    private static string[] Titles(Window w) =>
        Find<ListBox>(w, "EntryList").Items.OfType<VaultEntry>().Select(e => e.Title).ToArray();

    private static void SelectGroup(Window w, string strName)
    {
        ListBox lb = Find<ListBox>(w, "GroupList");
        // First throws when no row has that name, so a missing group fails the test here rather
        // than at a later assertion.
        lb.SelectedItem = lb.Items.OfType<GroupRow>().First(r => r.Name == strName);
    }

    private static void SelectEntry(Window w, string strTitle)
    {
        ListBox lb = Find<ListBox>(w, "EntryList");
        // As with groups, a missing title throws at selection.
        lb.SelectedItem = lb.Items.OfType<VaultEntry>().First(e => e.Title == strTitle);
    }

    private static void Choose(Window w, string strCombo, string strName)
    {
        ComboBox cb = Find<ComboBox>(w, strCombo);
        // Labels are compared after Trim, so padding around a choice label does not block a match.
        cb.SelectedItem = cb.Items.OfType<GroupChoice>().First(c => c.Label.Trim() == strName);
    }

    /// <summary>A group under the selected one, through the group panel.</summary>
    private static void NewGroup(Window w, string strName)
    {
        Click(Find<Button>(w, "NewGroupBtn"));
        Find<TextBox>(w, "GroupNameBox").Text = strName;
        Click(Find<Button>(w, "SaveGroupBtn"));
    }

    /// <summary>A new entry (in the selected group) or, with bEdit, the shown one retitled.</summary>
    private static void SaveEntry(Window w, string strTitle, bool bEdit = false)
    {
        Click(Find<Button>(w, bEdit ? "EditEntryBtn" : "NewEntryBtn"));
        Find<TextBox>(w, "EditTitleBox").Text = strTitle;
        Click(Find<Button>(w, "SaveEntryFormBtn"));
        // The detail title must match after saving, which confirms the form was accepted and the
        // saved entry is the one shown.
        Assert.Equal(strTitle, Text(w, "DTitle"));
    }

    /// <summary>The button with this text in the row (attachment, history or bin row) whose label starts with strLabel.</summary>
    private static Button RowButton(Panel pRows, string strLabel, string strKey)
    {
        // A row is either wrapped in a Border or is the panel itself. Its first TextBlock is the
        // label, matched by ordinal prefix, so "Uno · " finds a row labelled "Uno · …". First
        // throws if no row matches.
        Panel row = pRows.Children.Select(c => c is Border b ? (Panel)b.Child : (Panel)c)
            .First(g => g.Children.OfType<TextBlock>().First().Text.StartsWith(strLabel, StringComparison.Ordinal));
        // Buttons are matched by their Spanish UiStrings text for the key, so this lookup only
        // works while the window shows Spanish strings.
        return row.Children.OfType<Button>().First(b => Equals(b.Content, UiStrings.Get(strKey, "es")));
    }

    [AvaloniaFact]
    public void EntryMovesToAnotherGroupAndIsDeletedToTheBin()
    {
        MainWindow w = m_t.Unlocked("clave", out _);
        // With the root selected, Banca becomes its child at depth 1. The root is then reselected
        // so that Cuenta is created in the root.
        NewGroup(w, "Banca");
        SelectGroup(w, "boveda");
        SaveEntry(w, "Cuenta");
        Assert.Equal(new[] { "0boveda 1", "1Banca 0" }, Groups(w));

        Click(Find<Button>(w, "MoveEntryBtn"));
        Choose(w, "MoveEntryTargetCombo", "Banca");
        Click(Find<Button>(w, "ConfirmMoveEntryBtn"));
        // After the move the window selects the target group, which is why the entry list then
        // shows Cuenta.
        Assert.Equal("Banca", ((GroupRow)Find<ListBox>(w, "GroupList").SelectedItem).Name);
        Assert.Equal(new[] { "Cuenta" }, Titles(w));
        // The root still counts 1 after its only direct entry moved to Banca, so a row's count
        // includes entries in subgroups. After the deletion both read 0, so binned entries are not
        // counted.
        Assert.Equal(new[] { "0boveda 1", "1Banca 1" }, Groups(w));

        Click(Find<Button>(w, "DeleteEntryBtn"));
        Assert.Equal("Entrada enviada a la Papelera.", Banner(w));
        Assert.Empty(Titles(w));
        Assert.Equal(new[] { "0boveda 0", "1Banca 0" }, Groups(w));
    }

    [AvaloniaFact]
    public void GroupsAreCreatedRenamedMovedAndDeletedButNotTheRoot()
    {
        MainWindow w = m_t.Unlocked("clave", out _);
        // The root can be renamed, not moved or deleted.
        Assert.True(Find<Button>(w, "EditGroupBtn").IsEnabled);
        Assert.False(Find<Button>(w, "MoveGroupBtn").IsEnabled || Find<Button>(w, "DeleteGroupBtn").IsEnabled);

        // NewGroup leaves the new group selected, as the edit form then shows Beta, so the rename
        // and the move below act on Beta.
        NewGroup(w, "Alfa");
        SelectGroup(w, "boveda");
        NewGroup(w, "Beta");
        Click(Find<Button>(w, "EditGroupBtn"));
        Assert.Equal("Beta", Find<TextBox>(w, "GroupNameBox").Text);
        Find<TextBox>(w, "GroupNameBox").Text = "Bravo";
        Click(Find<Button>(w, "SaveGroupBtn"));
        // Moving reuses the group panel and its save button, with the new parent picked in
        // GroupParentCombo. Bravo ends at depth 2 under Alfa.
        Click(Find<Button>(w, "MoveGroupBtn"));
        Choose(w, "GroupParentCombo", "Alfa");
        Click(Find<Button>(w, "SaveGroupBtn"));
        Assert.Equal(new[] { "0boveda 0", "1Alfa 0", "2Bravo 0" }, Groups(w));

        // A group cannot go inside its own subgroup: the panel stays open with the reason.
        SelectGroup(w, "Alfa");
        Click(Find<Button>(w, "MoveGroupBtn"));
        Choose(w, "GroupParentCombo", "Bravo");
        Click(Find<Button>(w, "SaveGroupBtn"));
        Assert.True(Shown(w, "GroupEditPanel"));
        Assert.Contains("dentro de sí mismo", Text(w, "GroupErrorText"));
        // The Cancelar button is found by its content; it closes the panel and leaves the tree
        // unchanged.
        Click(ByContent(w, "Cancelar"));

        SelectGroup(w, "Bravo");
        // Deleting Bravo removes its row from the tree and reports the bin in the banner.
        Click(Find<Button>(w, "DeleteGroupBtn"));
        Assert.Equal("Grupo enviado a la Papelera.", Banner(w));
        Assert.Equal(new[] { "0boveda 0", "1Alfa 0" }, Groups(w));
    }

    [AvaloniaFact]
    public void RecycleBinListsRestoresToTheGroupAndEmptiesWithCount()
    {
        MainWindow w = m_t.Unlocked("clave", out _);
        // Each SaveEntry lands in the group just made, so Uno sits in Banca and Dos in Viejo.
        // Viejo is then deleted with Dos inside it, and Uno is deleted on its own.
        NewGroup(w, "Banca");
        SaveEntry(w, "Uno");
        SelectGroup(w, "boveda");
        NewGroup(w, "Viejo");
        SaveEntry(w, "Dos");
        Click(Find<Button>(w, "DeleteGroupBtn"));
        SelectGroup(w, "Banca");
        SelectEntry(w, "Uno");
        Click(Find<Button>(w, "DeleteEntryBtn"));

        Click(Find<Button>(w, "TrashBtn"));
        StackPanel spRows = Find<StackPanel>(w, "RecycleBinRows");
        // A deleted group holding an entry plus one deleted entry give two rows in total.
        Assert.Equal(2, spRows.Children.Count);
        // Restoring Uno removes its bin row and puts it back in Banca, its group before deletion,
        // as the entry list shows.
        Click(RowButton(spRows, "Uno · ", "trash.restore"));
        Assert.Single(spRows.Children);
        SelectGroup(w, "Banca");
        Assert.Equal(new[] { "Uno" }, Titles(w));

        Click(Find<Button>(w, "EmptyTrashBtn"));
        // The count is 1 because only the one remaining bin row was purged. The list then empties
        // and the empty-bin text appears.
        Assert.Equal("Papelera vaciada (1 elementos eliminados definitivamente).", Banner(w));
        Assert.Empty(spRows.Children);
        Assert.True(Shown(w, "RecycleBinEmptyText"));
    }

    [AvaloniaFact]
    public void AttachmentsArePreviewedExportedRemovedAndRefusedOverTheLimit()
    {
        // Settings are saved before unlocking, with a warning at 1000 bytes and a hard limit at
        // 2000, and the window applies them to the attachments added below.
        UiSettingsStore.Save(new UiSettings { WarnAttachmentBytes = 1000, MaxAttachmentBytes = 2000 }, m_t.SettingsPath);
        MainWindow w = m_t.Unlocked("clave", out _);
        SaveEntry(w, "Adjuntos");
        // F writes the bytes into the test folder and returns the file's path.
        string F(string strName, byte[] pb) { string p = Path.Combine(m_t.Dir, strName); File.WriteAllBytes(p, pb); return p; }
        string strAttach = null;
        // The open picker is replaced by one that returns strAttach, so Attach picks a file by
        // setting that variable before clicking.
        w.AttachmentOpenPickerAsync = () => Task.FromResult(strAttach);
        void Attach(string p) { strAttach = p; Click(Find<Button>(w, "AddAttachmentBtn")); }

        // These are forty bytes, 0 to 39, yet the preview shows a hex header of only the first 32
        // (00 to 1F).
        byte[] pbBin = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
        Attach(F("nota.txt", "hola mundo"u8.ToArray()));
        // The punto.png bytes come from a base64 literal, and the preview must render them as an
        // image.
        Attach(F("punto.png", Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==")));
        Attach(F("datos.bin", pbBin));
        StackPanel spAtt = Find<StackPanel>(w, "DAttachmentsList");
        Assert.Equal(3, spAtt.Children.Count);

        TextBlock tbPrev = Find<TextBlock>(w, "DPreviewText");
        Click(RowButton(spAtt, "nota.txt", "attach.preview"));
        Assert.Equal("hola mundo", tbPrev.Text);
        Click(RowButton(spAtt, "punto.png", "attach.preview"));
        Image img = Find<Image>(w, "DPreviewImage");
        // An image preview shows the Image control and hides the text block.
        Assert.True(img.IsVisible && img.Source != null && !tbPrev.IsVisible);
        Click(RowButton(spAtt, "datos.bin", "attach.preview"));
        Assert.EndsWith("Cabecera hex: 00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F 10 11 12 13 14 15 16 17 18 19 1A 1B 1C 1D 1E 1F", tbPrev.Text);

        string strOut = Path.Combine(m_t.Dir, "exportado.bin");
        // The save picker returns the output path only for datos.bin; any other name gets null.
        w.AttachmentSavePickerAsync = strName => Task.FromResult(strName == "datos.bin" ? strOut : null);
        Click(RowButton(spAtt, "datos.bin", "attach.export"));
        // The export finishes asynchronously, so the test polls for the file before comparing its
        // bytes.
        Until(() => File.Exists(strOut), "export");
        Assert.Equal(pbBin, File.ReadAllBytes(strOut));

        Click(RowButton(spAtt, "nota.txt", "attach.remove"));
        Assert.Equal(2, spAtt.Children.Count);
        // The label is the localized attachments string formatted with the new count, 2.
        Assert.Equal(UiStrings.Format("detail.attachments", "es", 2), Text(w, "DAttachmentsLabel"));

        // Over the settings' warning size: added with the warning; over the limit: refused with the message.
        Attach(F("medio.bin", new byte[1500]));
        Assert.Contains("«medio.bin» se ha adjuntado, pero ocupa", Banner(w));
        Attach(F("grande.bin", new byte[2001]));
        Assert.Contains("«grande.bin» ocupa", Banner(w));
        Assert.Contains("supera el límite", Banner(w));
        // 1500 bytes is over 1000 but under 2000, so that file is added. 2001 is over 2000, so it
        // is refused, and the list goes from 2 to 3, not 4.
        Assert.Equal(3, spAtt.Children.Count);
    }

    [AvaloniaFact]
    public void HistoryListsTwoVersionsAndRestoringOneBringsBackItsTitle()
    {
        MainWindow w = m_t.Unlocked("clave", out _);
        // These are three saves of one entry: the creation and two retitlings through the edit
        // form.
        SaveEntry(w, "Primera");
        SaveEntry(w, "Segunda", true);
        SaveEntry(w, "Tercera", true);
        StackPanel spHist = Find<StackPanel>(w, "DHistoryList");
        Assert.True(Shown(w, "DHistorySection"));
        // There are two rows because each edit keeps the previous version, oldest first: Primera,
        // then Segunda. The current Tercera is not listed.
        Assert.Equal(2, spHist.Children.Count);
        string[] aRows = spHist.Children.Select(c => ((Panel)c).Children.OfType<TextBlock>().First().Text).ToArray();
        Assert.Contains(" · Primera (0 adj.)", aRows[0]);
        Assert.Contains(" · Segunda (0 adj.)", aRows[1]);

        // Each history row has a single button, the restore. Restoring also adds a row, so the
        // count goes from 2 to 3.
        Click(((Panel)spHist.Children[0]).Children.OfType<Button>().Single());
        Assert.Equal("Primera", Text(w, "DTitle"));
        Assert.Equal(new[] { "Primera" }, Titles(w));
        Assert.Equal("Versión restaurada del historial.", Banner(w));
        Assert.Equal(3, spHist.Children.Count);
    }
}
