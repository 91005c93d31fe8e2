/*
 * Supporting types and code-built row templates for the main window. TypeChoice, SortChoice and
 * KindChoice wrap a value with the text a combo box shows through ToString. DynamicEditField keeps
 * one field template together with the controls made for it, and the two enums name the group
 * panel's modes and the action waiting when the window is left. The row builders bind by property
 * name, so any row object with matching properties fits: GroupRow supplies Indent, Name and Count,
 * and the title row expects Title and Subtitle.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using BriviMex.Shared;
using BriviMex.Shell;

namespace BriviMex.App
{
    public partial class MainWindow : Window
	{
		private sealed class TypeChoice
		{
			public EntryTypeDefinition Definition { get; set; }
			public string Lang { get; set; }

			/// <summary>
			/// Formats with the invariant culture so the number keeps plain digits; Number 3 gives
			/// "3. " followed by whatever GetName returns for Lang.
			/// </summary>
			public override string ToString()
				=> Definition.Number.ToString(System.Globalization.CultureInfo.InvariantCulture) + ". " + Definition.GetName(Lang);
		}

		private sealed class SortChoice
		{
			public VaultSortMode Mode { get; set; }
			public string Label { get; set; }

			public override string ToString() => Label;
		}

		private sealed class KindChoice
		{
			public EntryFieldKind Kind { get; set; }
			public string Label { get; set; }

			public override string ToString() => Label;
		}

		/// <summary>
		/// Pairs a field template with the controls made for it: a TextBox for visible text, a
		/// SecretEditBox and its reveal button for protected text, and the Container that holds
		/// them.
		/// </summary>
		private sealed class DynamicEditField
		{
			public EntryFieldTemplate Template { get; set; }
			public TextBox VisibleBox { get; set; }
			public SecretEditBox ProtectedBox { get; set; }
			public Button RevealButton { get; set; }
			public bool IsProtected { get; set; }
			public bool Dirty { get; set; }
			public bool IsAddedCustom { get; set; }
			public Control Container { get; set; }
		}

		private enum GroupPanelMode
		{
			None,
			Create,
			Rename,
			Move
		}

		private enum PendingLeaveAction
		{
			None,
			Lock,
			Close
		}

		/// <summary>Row layout for a group list item: indented name with its entry count on the right.</summary>
		private static Control BuildGroupRowTemplate()
		{
			var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
			// Indent is a Thickness, so a group at Depth 2 starts 28 pixels in.
			grid.Bind(MarginProperty, new Binding("Indent"));

			var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
			name.Bind(TextBlock.TextProperty, new Binding("Name"));
			grid.Children.Add(name);

			var count = new TextBlock
			{
				FontSize = 12,
				Margin = new Thickness(8, 0, 0, 0),
				VerticalAlignment = VerticalAlignment.Center
			};
			// The count sits in the Auto column, so a long name is trimmed with an ellipsis in the
			// star column instead of pushing the count out.
			Grid.SetColumn(count, 1);
			count.Bind(TextBlock.TextProperty, new Binding("Count"));
			// Bound through the resource observable rather than read once, so the text follows
			// when ThemePalette.Apply stores a new Muted brush.
			count.Bind(TextBlock.ForegroundProperty, count.GetResourceObservable("Muted"));
			grid.Children.Add(count);

			return grid;
		}

		/// <summary>Row layout for a two-line list item: title above a muted subtitle.</summary>
		private static Control BuildTitleRowTemplate()
		{
			var panel = new StackPanel();

			var title = new TextBlock
			{
				FontWeight = FontWeight.SemiBold,
				TextTrimming = TextTrimming.CharacterEllipsis
			};
			title.Bind(TextBlock.TextProperty, new Binding("Title"));
			panel.Children.Add(title);

			var subtitle = new TextBlock
			{
				FontSize = 12,
				TextTrimming = TextTrimming.CharacterEllipsis
			};
			subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
			subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("Muted"));
			panel.Children.Add(subtitle);

			return panel;
		}
	}
}
