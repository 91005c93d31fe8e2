/*
 * Makes random passwords and passphrases, drawing every choice from RandomNumberGenerator.
 * Generate checks the options, has AddSet build the chosen character sets, places each set's
 * required characters first, fills the rest from all chosen sets together, then shuffles.
 * GeneratePassphrase picks words from an embedded list. GetWords reads that list once under a lock
 * and keeps it in a static field. The passphrase is then copied into a char array sized in
 * advance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BriviMex.Shared
{
    /// <summary>
    /// Flags values combine with a bitwise or. A value with none of them set makes Generate throw,
    /// because no set is chosen.
    /// </summary>
    [Flags]
    public enum PasswordCharSets
    {
        None = 0,
        Lower = 1,
        Upper = 2,
        Digits = 4,
        Symbols = 8
    }

    public sealed class PasswordGenOptions
    {
        /// <summary>
        /// Generate accepts only MinLength to MaxLength (4 to 256); the default of 20 is inside
        /// that range.
        /// </summary>
        public int Length { get; set; } = 20;
        public PasswordCharSets Sets { get; set; } = PasswordCharSets.Lower | PasswordCharSets.Upper
            | PasswordCharSets.Digits | PasswordCharSets.Symbols;
        /// <summary>Leaves out characters that are easily mistaken for one another (0/O/o, 1/l/I, |).</summary>
        public bool AvoidAmbiguous { get; set; }
        /// <summary>How many characters each chosen set contributes at least.</summary>
        public int MinPerSet { get; set; } = 1;
    }

    public sealed class PassphraseGenOptions
    {
        /// <summary>
        /// GeneratePassphrase accepts only MinWords to MaxWords (3 to 20).
        /// </summary>
        public int WordCount { get; set; } = 5;
        /// <summary>
        /// A null separator is treated as empty, so the words are joined with nothing between them.
        /// </summary>
        public string Separator { get; set; } = "-";
    }

    /// <summary>
    /// Passwords and passphrases drawn with RandomNumberGenerator. The results are char arrays so
    /// the caller can wipe them; no intermediate string holds the secret.
    /// </summary>
    public static class PasswordGenerator
    {
        private const int MinLength = 4;
        private const int MaxLength = 256;
        private const int MinWords = 3;
        private const int MaxWords = 20;

        private const string Lower = "abcdefghijklmnopqrstuvwxyz";
        private const string Upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string Digits = "0123456789";
        // Quotes, backslash and backtick are left out: they break when a password is pasted into
        // a shell or a configuration file.
        private const string Symbols = "!#$%&()*+,-./:;<=>?@[]^_{|}~";
        /// <summary>
        /// With AvoidAmbiguous on, AddSet removes these characters from every chosen set. For
        /// example, Digits becomes "23456789" and Lower loses o and l.
        /// </summary>
        private const string Ambiguous = "0Oo1lI|";

        private const string WordListResource = "BriviMex.Shared.wordlist.txt";
        private static readonly object m_objWordsSync = new object();
        /// <summary>
        /// Null until GetWords first succeeds; after that the same array serves every caller.
        /// </summary>
        private static string[] m_vWords;

        // Messages reach the user as they are (the window shows ex.Message), so the exceptions
        // carry no parameter name, which .NET would append in English.
        public static char[] Generate(PasswordGenOptions opts)
        {
            if (opts == null) throw new ArgumentNullException(nameof(opts));
            if (opts.Length < MinLength || opts.Length > MaxLength)
                throw new ArgumentOutOfRangeException(null, string.Format(
                    "La longitud debe estar entre {0} y {1} caracteres.", MinLength, MaxLength));
            if (opts.MinPerSet < 0)
                throw new ArgumentOutOfRangeException(null,
                    "El mínimo de caracteres por grupo no puede ser negativo.");

            List<string> lSets = new List<string>();
            AddSet(lSets, opts, PasswordCharSets.Lower, Lower);
            AddSet(lSets, opts, PasswordCharSets.Upper, Upper);
            AddSet(lSets, opts, PasswordCharSets.Digits, Digits);
            AddSet(lSets, opts, PasswordCharSets.Symbols, Symbols);
            if (lSets.Count == 0)
                throw new ArgumentException("Elija al menos un grupo de caracteres.");
            // The long cast keeps the product from overflowing int when MinPerSet is large. For
            // example, four sets with MinPerSet 6 need 24 characters, so a Length of 20 throws.
            if ((long)lSets.Count * opts.MinPerSet > opts.Length)
                throw new ArgumentException(string.Format(
                    "Una longitud de {0} no alcanza para {1} caracteres de cada uno de los {2} grupos elegidos.",
                    opts.Length, opts.MinPerSet, lSets.Count));

            StringBuilder sbAll = new StringBuilder();
            foreach (string strSet in lSets) sbAll.Append(strSet);
            string strAll = sbAll.ToString();

            // Example: Length 20, four sets, MinPerSet 1. The loop below fills positions 0 to 3,
            // one per set, and the while loop fills the other 16 from the union.
            char[] vPw = new char[opts.Length];
            int iPos = 0;
            // The required characters of each set go first; the shuffle below scatters them, so
            // their place tells nothing.
            foreach (string strSet in lSets)
            {
                for (int i = 0; i < opts.MinPerSet; ++i)
                    vPw[iPos++] = strSet[RandomNumberGenerator.GetInt32(strSet.Length)];
            }
            while (iPos < vPw.Length)
                vPw[iPos++] = strAll[RandomNumberGenerator.GetInt32(strAll.Length)];

            // Fisher–Yates shuffle. Position i swaps with a uniformly chosen j in 0..i, which
            // makes every order of the characters equally likely.
            for (int i = vPw.Length - 1; i > 0; --i)
            {
                int j = RandomNumberGenerator.GetInt32(i + 1);
                char ch = vPw[i];
                vPw[i] = vPw[j];
                vPw[j] = ch;
            }
            return vPw;
        }

        public static char[] GeneratePassphrase(PassphraseGenOptions opts)
        {
            if (opts == null) throw new ArgumentNullException(nameof(opts));
            if (opts.WordCount < MinWords || opts.WordCount > MaxWords)
                throw new ArgumentOutOfRangeException(null, string.Format(
                    "El número de palabras debe estar entre {0} y {1}.", MinWords, MaxWords));

            string[] vWords = GetWords();
            string strSep = opts.Separator ?? string.Empty;
            string[] vPicked = new string[opts.WordCount];
            // Separators go only between words, so there are WordCount - 1 of them. For example,
            // five words with "-" add 4 characters to the words' own lengths.
            int nChars = strSep.Length * (opts.WordCount - 1);
            for (int i = 0; i < vPicked.Length; ++i)
            {
                vPicked[i] = vWords[RandomNumberGenerator.GetInt32(vWords.Length)];
                nChars += vPicked[i].Length;
            }

            // The size is exact, because the copy loop below writes the same separators and words
            // that were counted above, so the array needs no trimming.
            char[] vPhrase = new char[nChars];
            int iPos = 0;
            for (int i = 0; i < vPicked.Length; ++i)
            {
                if (i > 0)
                {
                    strSep.CopyTo(0, vPhrase, iPos, strSep.Length);
                    iPos += strSep.Length;
                }
                vPicked[i].CopyTo(0, vPhrase, iPos, vPicked[i].Length);
                iPos += vPicked[i].Length;
            }
            return vPhrase;
        }

        private static void AddSet(List<string> lSets, PasswordGenOptions opts, PasswordCharSets s, string strChars)
        {
            // An unflagged set is skipped. The sets that remain keep the order Lower, Upper,
            // Digits, Symbols, which is also the order their required characters are placed in.
            if ((opts.Sets & s) == PasswordCharSets.None) return;
            if (opts.AvoidAmbiguous)
            {
                StringBuilder sb = new StringBuilder();
                foreach (char ch in strChars)
                {
                    if (Ambiguous.IndexOf(ch) < 0) sb.Append(ch);
                }
                strChars = sb.ToString();
            }
            lSets.Add(strChars);
        }

        private static string[] GetWords()
        {
            // The lock lets only one thread read the resource; threads that wait on it then find
            // the cached array. Each line read becomes a word, blank lines included.
            lock (m_objWordsSync)
            {
                if (m_vWords != null) return m_vWords;

                using Stream s = typeof(PasswordGenerator).Assembly.GetManifestResourceStream(WordListResource);
                // A missing resource throws before anything is cached, so the next call tries to
                // load it again.
                if (s == null)
                    throw new InvalidOperationException("Falta la lista de palabras incrustada.");
                using StreamReader sr = new StreamReader(s, Encoding.UTF8);
                List<string> lWords = new List<string>();
                string strLine;
                while ((strLine = sr.ReadLine()) != null) lWords.Add(strLine);
                m_vWords = lWords.ToArray();
                return m_vWords;
            }
        }
    }
}
