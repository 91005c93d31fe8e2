using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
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
			/// Number is formatted with the invariant culture, so Number 3 shows as "3. " followed
			/// by the localized name.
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
			// The Indent value from the item is applied as the row margin.
			grid.Bind(MarginProperty, new Binding("Indent"));

			var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
			name.Bind(TextBlock.TextProperty, new Binding("Name"));
			grid.Children.Add(name);

			// Placed in the Auto column, so the name is trimmed before the count.
			var count = new TextBlock
			{
				FontSize = 12,
				Margin = new Thickness(8, 0, 0, 0),
				VerticalAlignment = VerticalAlignment.Center
			};
			Grid.SetColumn(count, 1);
			count.Bind(TextBlock.TextProperty, new Binding("Count"));
			// The Muted brush is bound as a resource observable, so it updates when the theme
			// resource changes.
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

	internal static class Program
    {
        /// <summary>
        /// Single-threaded apartment on the UI thread, as Windows clipboard and drag-and-drop need
        /// it.
        /// </summary>
        [STAThread]
        public static void Main(string[] args) =>
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<App>().UsePlatformDetect();
    }

    /// <summary>
    /// Masked text box for passwords. A Border that owns keyboard focus and renders
    /// one '•' per stored character. A caret at the trailing edge shows when focused.
    /// </summary>
    public sealed class SecretBox : Border
    {
        public const int MaxLength = 1024;
        private const char Dot = '\u2022';
        private int m_n;
        /// <summary>
        /// Fixed capacity of MaxLength chars, pinned so the GC never moves the contents while they
        /// are held.
        /// </summary>
        private readonly char[] m_v = GC.AllocateArray<char>(MaxLength, pinned: true);
        private readonly TextBlock m_tbDots = new();
        private readonly Border m_caret = new();

        public SecretBox()
        {
            // Without focus the box receives no text input or key events.
            Focusable = true;
            Cursor = new Cursor(StandardCursorType.Ibeam);
            m_tbDots.VerticalAlignment = VerticalAlignment.Center;
            m_caret.Width = 1;
            m_caret.Height = 17;
            m_caret.Margin = new Thickness(1, 0, 0, 0);
            m_caret.VerticalAlignment = VerticalAlignment.Center;
            m_caret.IsVisible = false;
            // The caret takes the text foreground, so it follows the same colour as the dots.
            m_caret[!BackgroundProperty] = m_tbDots[!TextBlock.ForegroundProperty];
            var panel = new StackPanel { Orientation = Orientation.Horizontal, ClipToBounds = true };
            panel.Children.Add(m_tbDots);
            panel.Children.Add(m_caret);
            Child = panel;
        }

        public int Length => m_n;

        /// <summary>UTF-8 of the current plaintext - no .NET string ever holds the contents.</summary>
        public byte[] GetUtf8() => Encoding.UTF8.GetBytes(m_v, 0, m_n);

        public void Clear()
        {
            // Wipes the full buffer, not just the first m_n slots.
            Array.Clear(m_v, 0, m_v.Length);
            m_n = 0;
            UpdateDots();
        }

        private void Append(char ch)
        {
            // Control characters (tabs, newlines from a paste) are skipped, and input past
            // MaxLength is silently dropped, so a 1500-char paste keeps only the first 1024.
            if (m_n >= MaxLength || char.IsControl(ch)) return;
            m_v[m_n++] = ch;
        }

        private void RemoveLast()
        {
            if (m_n == 0) return;
            // Zero the freed slot so removed characters do not stay in the buffer.
            m_v[--m_n] = '\0';
            // After dropping the last unit, a high surrogate left at the end is dropped as well,
            // so one Backspace removes a whole surrogate pair rather than leaving half of one.
            if (m_n != 0 && char.IsHighSurrogate(m_v[m_n - 1]))
                m_v[--m_n] = '\0';
        }

        /// <summary>
        /// One dot per UTF-16 unit, so a surrogate pair shows as two dots.
        /// </summary>
        private void UpdateDots() => m_tbDots.Text = m_n != 0 ? new string(Dot, m_n) : string.Empty;

        protected override void OnTextInput(TextInputEventArgs e)
        {
            base.OnTextInput(e);
            if (e.Handled || string.IsNullOrEmpty(e.Text)) return;
            foreach (char ch in e.Text) Append(ch);
            UpdateDots();
            e.Handled = true;
        }

        // Backspace / Delete / Ctrl+V / Cmd+V / Shift+Insert (other keys are ignored:
        // single-line box, no caret navigation, no commit key).
        protected override async void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled) return;
            // Modifiers must match exactly, so Ctrl+Shift+V does not paste.
            bool paste = (e.Key == Key.V
                && (e.KeyModifiers == KeyModifiers.Control || e.KeyModifiers == KeyModifiers.Meta))
                || (e.Key == Key.Insert && e.KeyModifiers == KeyModifiers.Shift);
            switch (e.Key)
            {
                case Key.Back:
                    RemoveLast(); UpdateDots(); e.Handled = true;
                    break;
                case Key.Delete:
                    Clear(); e.Handled = true;
                    break;
                default:
                    if (!paste) break;
                    // Marked handled before the first await, because an async void handler returns
                    // to event routing at that point.
                    e.Handled = true;
                    var cb = TopLevel.GetTopLevel(this)?.Clipboard;
                    if (cb == null) break;
                    string? text = null;
                    // Read failures are swallowed, so a failed paste leaves the box unchanged.
                    try { text = await cb.TryGetTextAsync(); }  // clipboard may be empty or non-text
                    catch (System.Exception) { }
                    if (string.IsNullOrEmpty(text)) break;
                    foreach (char ch in text) Append(ch);
                    UpdateDots();
                    break;
            }
        }

        // Click-to-focus.
        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            Focus();
            // Handled so the press does not bubble to a parent that could take focus.
            e.Handled = true;
        }

        protected override void OnGotFocus(GotFocusEventArgs e)
        {
            base.OnGotFocus(e);
            m_caret.IsVisible = true;
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            m_caret.IsVisible = false;
        }
    }

    /// <summary>SHA-256 of a secret's UTF-16 code units. The plaintext is read in place
    /// (AsBytes) and never copied into a managed array: only the digest crosses back.</summary>
    public static class SecretHash
    {
        public static byte[] Of(string? str)
        {
            // Null in gives null out, which Equal treats as never matching.
            if (str == null) return null;
            // Hashes the raw UTF-16 bytes, so the digest differs from SHA-256 of the UTF-8 form of
            // the same text.
            return SHA256.HashData(MemoryMarshal.AsBytes(str.AsSpan()));
        }

        public static byte[] Of(char[] chars)
        {
            if (chars == null) return null;
            return SHA256.HashData(MemoryMarshal.AsBytes(new ReadOnlySpan<char>(chars)));
        }

        /// <summary>Constant time over the digests, never over the subject.</summary>
        public static bool Equal(byte[] a, byte[] b) => a != null && b != null && CryptographicOperations.FixedTimeEquals(a, b);
    }

    public interface ISecretClipboard
    {
        Task SetAsync(string str);
        /// <summary>Null means non text content: the caller must not clear user data.</summary>
        Task<string?> GetAsync();
        Task ClearAsync();
        /// <summary>
        /// Null chars are sent as an empty string.
        /// </summary>
        Task SetAsync(char[] chars) => SetAsync(chars != null ? new string(chars) : string.Empty);
        async Task<byte[]?> GetHashAsync() => SecretHash.Of(await GetAsync());
    }

    public sealed class PlainSecretClipboard : ISecretClipboard
    {
        private readonly IClipboard m_cb;
        /// <summary>
        /// Rejects a null clipboard at construction rather than on first use.
        /// </summary>
        public PlainSecretClipboard(IClipboard cb) => m_cb = cb ?? throw new System.ArgumentNullException(nameof(cb));

        public Task SetAsync(string str) => m_cb.SetTextAsync(str);
        public Task<string?> GetAsync() => m_cb.TryGetTextAsync();
        public Task ClearAsync() => m_cb.ClearAsync();

        /// <summary>
        /// These public members implement the interface, so calls through ISecretClipboard reach
        /// them instead of the default bodies.
        /// </summary>
        public Task SetAsync(char[] chars) => m_cb.SetTextAsync(chars != null ? new string(chars) : string.Empty);
        public async Task<byte[]?> GetHashAsync() => SecretHash.Of(await m_cb.TryGetTextAsync());
    }

}
