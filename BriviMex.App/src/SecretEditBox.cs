using System;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using BriviMex.Shared;

namespace BriviMex.App
{
    /// <summary>
    /// Masked, editable box for an entry's password, built like SecretBox: the characters live in
    /// a pinned buffer, one '•' is shown per character, and only Revealed puts the plaintext on
    /// screen. Changed fires on every edit, so the form knows the password must be saved.
    /// </summary>
    public sealed class SecretEditBox : Border
    {
        /// <summary>Larger than SecretBox's, since entries hold keys and passphrases too.</summary>
        public const int MaxLength = 4096;
        private const char Dot = '\u2022';
        /// <summary>Throws on invalid bytes instead of replacing them, so LoadUtf8 can refuse them.</summary>
        private static readonly UTF8Encoding m_encStrict = new UTF8Encoding(false, true);
        private int m_n;
        private bool m_bRevealed;
        private readonly char[] m_v = GC.AllocateArray<char>(MaxLength, pinned: true);
        private readonly TextBlock m_tbText = new();
        private readonly Border m_caret = new();

        public event EventHandler Changed;

        public SecretEditBox()
        {
            Focusable = true;
            Cursor = new Cursor(StandardCursorType.Ibeam);
            m_tbText.VerticalAlignment = VerticalAlignment.Center;
            m_caret.Width = 1;
            m_caret.Height = 17;
            m_caret.Margin = new Thickness(1, 0, 0, 0);
            m_caret.VerticalAlignment = VerticalAlignment.Center;
            m_caret.IsVisible = false;
            m_caret[!BackgroundProperty] = m_tbText[!TextBlock.ForegroundProperty];
            var panel = new StackPanel { Orientation = Orientation.Horizontal, ClipToBounds = true };
            panel.Children.Add(m_tbText);
            panel.Children.Add(m_caret);
            Child = panel;
        }

        /// <summary>True shows the plaintext; the text block then holds a string copy until hidden.</summary>
        public bool Revealed
        {
            get => m_bRevealed;
            set { m_bRevealed = value; UpdateText(); }
        }

        public bool IsEmpty => m_n == 0;

        public byte[] GetUtf8() => Encoding.UTF8.GetBytes(m_v, 0, m_n);

        /// <summary>
        /// Replaces the contents. False, with the box left empty, when the bytes are not valid UTF-8
        /// or decode to more than MaxLength characters. Loading is not an edit: Changed stays quiet.
        /// </summary>
        public bool LoadUtf8(byte[] pbUtf8)
        {
            Clear();
            if (pbUtf8 == null) return true;
            try
            {
                if (m_encStrict.GetCharCount(pbUtf8) > MaxLength) return false;
                m_n = m_encStrict.GetChars(pbUtf8, 0, pbUtf8.Length, m_v, 0);
                return true;
            }
            catch (DecoderFallbackException)
            {
                Clear();
                return false;
            }
            finally
            {
                UpdateText();
            }
        }

        /// <summary>Empties the buffer and masks again, as a form closing or a lock needs.</summary>
        public void Wipe()
        {
            Clear();
            m_bRevealed = false;
            UpdateText();
        }

        public void Generate(PasswordGenOptions opts) => SetGenerated(PasswordGenerator.Generate(opts));

        public void GeneratePassphrase(PassphraseGenOptions opts) => SetGenerated(PasswordGenerator.GeneratePassphrase(opts));

        private void SetGenerated(char[] v)
        {
            try
            {
                // Checked before anything is replaced, so a refused result keeps the old password.
                if (v.Length > MaxLength)
                    throw new ArgumentException("La contraseña generada supera los " + MaxLength + " caracteres.");
                Clear();
                Array.Copy(v, m_v, v.Length);
                m_n = v.Length;
            }
            finally
            {
                Array.Clear(v, 0, v.Length);
            }
            OnEdited();
        }

        private void Clear()
        {
            Array.Clear(m_v, 0, m_v.Length);
            m_n = 0;
        }

        private bool Append(char ch)
        {
            if (m_n >= MaxLength || char.IsControl(ch)) return false;
            m_v[m_n++] = ch;
            return true;
        }

        private void OnEdited()
        {
            UpdateText();
            Changed?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateText()
        {
            if (m_n == 0) m_tbText.Text = string.Empty;
            else m_tbText.Text = m_bRevealed ? new string(m_v, 0, m_n) : new string(Dot, m_n);
        }

        protected override void OnTextInput(TextInputEventArgs e)
        {
            base.OnTextInput(e);
            if (e.Handled || string.IsNullOrEmpty(e.Text)) return;
            bool bAny = false;
            foreach (char ch in e.Text) bAny |= Append(ch);
            e.Handled = true;
            if (bAny) OnEdited();
        }

        // Same keys as SecretBox: Backspace, Delete (clears all), Ctrl+V / Cmd+V / Shift+Insert.
        protected override async void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled) return;
            bool paste = (e.Key == Key.V
                && (e.KeyModifiers == KeyModifiers.Control || e.KeyModifiers == KeyModifiers.Meta))
                || (e.Key == Key.Insert && e.KeyModifiers == KeyModifiers.Shift);
            switch (e.Key)
            {
                case Key.Back:
                    e.Handled = true;
                    if (m_n == 0) break;
                    m_v[--m_n] = '\0';
                    // A whole surrogate pair goes with one Backspace.
                    if (m_n != 0 && char.IsHighSurrogate(m_v[m_n - 1]))
                        m_v[--m_n] = '\0';
                    OnEdited();
                    break;
                case Key.Delete:
                    e.Handled = true;
                    if (m_n == 0) break;
                    Clear();
                    OnEdited();
                    break;
                default:
                    if (!paste) break;
                    // Handled before the first await, as in SecretBox.
                    e.Handled = true;
                    var cb = TopLevel.GetTopLevel(this)?.Clipboard;
                    if (cb == null) break;
                    string? text = null;
                    try { text = await cb.TryGetTextAsync(); }
                    catch (Exception) { }
                    if (string.IsNullOrEmpty(text)) break;
                    bool bAny = false;
                    foreach (char ch in text) bAny |= Append(ch);
                    if (bAny) OnEdited();
                    break;
            }
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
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
