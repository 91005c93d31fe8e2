/*
 * A masked password input that keeps the typed characters in a fixed, pinned char array rather
 * than in a string. Typed text and pasted clipboard text go through Append, Backspace goes through
 * RemoveLast, and Delete goes through Clear; each path then calls UpdateDots, so the TextBlock
 * only ever holds a run of dots matching the count. GetUtf8 encodes straight from the used part of
 * the array, and Clear zeroes the whole array, not just the used part.
 */
using System;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace BriviMex.App
{
    /// <summary>
    /// Masked text box for passwords. A Border that owns keyboard focus and renders
    /// one '•' per stored character. A caret at the trailing edge shows when focused.
    /// </summary>
    public sealed class SecretBox : Border
    {
        /// <summary>
        /// Characters past this are dropped silently; a 2000-character paste into an empty box
        /// keeps the first 1024.
        /// </summary>
        public const int MaxLength = 1024;
        private const char Dot = '\u2022';
        private int m_n;
        /// <summary>
        /// Pinned so the garbage collector never moves the array and leaves a copy of its contents
        /// behind, which lets Clear zero it in place.
        /// </summary>
        private readonly char[] m_v = GC.AllocateArray<char>(MaxLength, pinned: true);
        private readonly TextBlock m_tbDots = new();
        private readonly Border m_caret = new();

        public SecretBox()
        {
            Focusable = true;
            Cursor = new Cursor(StandardCursorType.Ibeam);
            m_tbDots.VerticalAlignment = VerticalAlignment.Center;
            m_caret.Width = 1;
            m_caret.Height = 17;
            m_caret.Margin = new Thickness(1, 0, 0, 0);
            m_caret.VerticalAlignment = VerticalAlignment.Center;
            m_caret.IsVisible = false;
            // The caret's background is bound to the dots' foreground, so it takes the same color
            // under either theme.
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
            Array.Clear(m_v, 0, m_v.Length);
            m_n = 0;
            UpdateDots();
        }

        private void Append(char ch)
        {
            // Control characters, such as a line break in pasted text, are skipped, so the box
            // stays single-line.
            if (m_n >= MaxLength || char.IsControl(ch)) return;
            m_v[m_n++] = ch;
        }

        private void RemoveLast()
        {
            if (m_n == 0) return;
            m_v[--m_n] = '\0';
            // A character outside the Basic Multilingual Plane is stored as a surrogate pair; once
            // the low half is removed, the high half goes too, so one Backspace removes the whole
            // character.
            if (m_n != 0 && char.IsHighSurrogate(m_v[m_n - 1]))
                m_v[--m_n] = '\0';
        }

        /// <summary>
        /// Only the count reaches the screen; five stored characters show as five dots.
        /// </summary>
        private void UpdateDots() => m_tbDots.Text = m_n != 0 ? new string(Dot, m_n) : string.Empty;

        protected override void OnTextInput(TextInputEventArgs e)
        {
            base.OnTextInput(e);
            // Text already handled by the base class or by an earlier handler on the route is left
            // alone.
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
            // Modifiers must match exactly, so Ctrl+Shift+V is not a paste.
            bool paste = (e.Key == Key.V
                && (e.KeyModifiers == KeyModifiers.Control || e.KeyModifiers == KeyModifiers.Meta))
                || (e.Key == Key.Insert && e.KeyModifiers == KeyModifiers.Shift);
            switch (e.Key)
            {
                case Key.Back:
                    RemoveLast(); UpdateDots(); e.Handled = true;
                    break;
                case Key.Delete:
                    // Delete empties the whole box, since there is no caret position to delete at.
                    Clear(); e.Handled = true;
                    break;
                default:
                    if (!paste) break;
                    // Set before the await: an async void handler returns to the event router at
                    // its first await, so setting Handled afterwards would come too late.
                    e.Handled = true;
                    var cb = TopLevel.GetTopLevel(this)?.Clipboard;
                    if (cb == null) break;
                    string? text = null;
                    // Any clipboard failure is treated the same as an empty clipboard: nothing is
                    // pasted.
                    try { text = await cb.TryGetTextAsync(); }  // clipboard may be empty or non-text
                    catch (Exception) { }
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
            // Takes keyboard focus on any press so typing reaches OnTextInput; OnGotFocus then
            // shows the caret.
            Focus();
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
}
