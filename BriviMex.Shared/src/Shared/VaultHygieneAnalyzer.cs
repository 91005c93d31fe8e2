/*
 * Scores a vault's health from per-entry snapshots for the hygiene panel. AnalyzeCore walks the
 * snapshots once, reading each password through its delegate to test weakness and to group it by a
 * keyed HMAC-SHA256 hash, checking the entry's own expiry and inspecting its certificate
 * attachments. Only after every entry has been seen do hash groups of two or more become reuse
 * findings, so those always follow the per-entry findings. A set of flagged entry indices drives
 * the score, and Analyze converts any exception into an Error report. Analyze itself sets only
 * Empty, Ideal, Edge or Error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BriviMex.Shared
{
    /// <summary>The five states of the hygiene panel.</summary>
    public enum HygieneUiState
    {
        /// <summary>
        /// As the first member, Loading is the State of a report nobody has filled in.
        /// </summary>
        Loading,
        Empty,
        Ideal,
        Edge,
        Error
    }

    /// <summary>
    /// One entry as the analyzer sees it. Secrets are behind delegates so they are read only while
    /// the analysis runs, and the analyzer zeroes the passwords it reads.
    /// </summary>
    public sealed class HygieneEntrySnapshot
    {
        public string Uuid { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string TypeId { get; set; } = string.Empty;
        public bool Expires { get; set; }
        /// <summary>
        /// Only read when Expires is true, and compared directly with DateTime.UtcNow, so it must
        /// hold a UTC time.
        /// </summary>
        public DateTime ExpiryTimeUtc { get; set; }
        /// <summary>
        /// The returned array is zeroed after use, so the delegate must hand over a buffer it will
        /// not need again. Null or empty means no password checks.
        /// </summary>
        public Func<byte[]> ReadPasswordUtf8 { get; set; }
        /// <summary>
        /// Each pair is an attachment name and its bytes; a null delegate or result skips
        /// certificate checks.
        /// </summary>
        public Func<IEnumerable<(string, byte[])>> ReadCertAttachments { get; set; }
    }

    /// <summary>One problem found in one entry. Detail names the problem, never the secret.</summary>
    public sealed class VaultHygieneFinding
    {
        public string EntryUuid { get; set; } = string.Empty;
        public string EntryTitle { get; set; } = string.Empty;
        /// <summary>WeakPassword, ReusedPassword, Expired, CertificateExpired or CertificateExpiringSoon.</summary>
        public string Kind { get; set; } = string.Empty;
        public string Detail { get; set; } = string.Empty;
    }

    public sealed class VaultHygieneReport
    {
        public HygieneUiState State { get; set; }
        /// <summary>0 to 100: the share of entries without any finding.</summary>
        public int Score { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public int TotalEntries { get; set; }
        /// <summary>
        /// Weak and expired counts rise once per entry; ExpiringCertificateCount rises once per
        /// certificate, so one entry can add several.
        /// </summary>
        public int WeakPasswordCount { get; set; }
        /// <summary>Entries whose password another entry also uses.</summary>
        public int ReusedPasswordCount { get; set; }
        public int ExpiredEntryCount { get; set; }
        public int ExpiringCertificateCount { get; set; }
        public IReadOnlyList<VaultHygieneFinding> Findings { get; set; } = Array.Empty<VaultHygieneFinding>();
    }

    public static class VaultHygieneAnalyzer
    {
        public const int MinPasswordLength = 12;
        public const int MinCharClasses = 3;

        /// <summary>
        /// Weak and reused passwords, expired entries and expiring attached certificates. Any exception from
        /// the snapshots' readers gives the Error state instead of escaping into the UI.
        /// </summary>
        public static VaultHygieneReport Analyze(IEnumerable<HygieneEntrySnapshot> snapshots)
        {
            try
            {
                // Null input is treated as an empty vault, and one timestamp is taken so every
                // entry is judged against the same moment.
                return AnalyzeCore(snapshots ?? Array.Empty<HygieneEntrySnapshot>(), DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                // The counts and findings gathered before the failure are discarded; only the
                // message survives.
                return new VaultHygieneReport { State = HygieneUiState.Error, ErrorMessage = ex.Message };
            }
        }

        private static VaultHygieneReport AnalyzeCore(IEnumerable<HygieneEntrySnapshot> snapshots, DateTime dtNowUtc)
        {
            var rep = new VaultHygieneReport();
            var lFindings = new List<VaultHygieneFinding>();
            // Indices of entries with at least one finding; an entry with several findings still
            // lowers the score only once.
            var flagged = new HashSet<int>();
            var lEntries = new List<HygieneEntrySnapshot>();
            // Passwords are compared by keyed hash: the key is fresh per analysis, so the hashes
            // left in memory cannot be matched against a precomputed table.
            var dictByHash = new Dictionary<string, List<int>>(StringComparer.Ordinal);

            using (var hmac = new HMACSHA256(RandomNumberGenerator.GetBytes(32)))
            {
                foreach (HygieneEntrySnapshot s in snapshots)
                {
                    // The position in lEntries is the index stored in hash groups and in flagged.
                    int i = lEntries.Count;
                    lEntries.Add(s);

                    byte[] pbPw = s.ReadPasswordUtf8?.Invoke();
                    // An empty password is neither weak nor reused.
                    if (pbPw != null && pbPw.Length > 0)
                    {
                        try
                        {
                            if (IsWeak(pbPw))
                            {
                                rep.WeakPasswordCount++;
                                flagged.Add(i);
                                lFindings.Add(Finding(s, "WeakPassword", string.Format(CultureInfo.InvariantCulture,
                                    "Contraseña débil: menos de {0} caracteres o menos de {1} tipos de carácter.",
                                    MinPasswordLength, MinCharClasses)));
                            }
                            // Equal byte sequences give equal hex keys, so passwords that differ
                            // only in Unicode normalisation count as different.
                            string strHash = Convert.ToHexString(hmac.ComputeHash(pbPw));
                            if (!dictByHash.TryGetValue(strHash, out List<int> lSame))
                                dictByHash[strHash] = lSame = new List<int>();
                            lSame.Add(i);
                        }
                        finally
                        {
                            CryptographicOperations.ZeroMemory(pbPw);
                        }
                    }

                    // Using <= means an entry expiring at this exact instant already counts as
                    // expired.
                    if (s.Expires && s.ExpiryTimeUtc <= dtNowUtc)
                    {
                        rep.ExpiredEntryCount++;
                        flagged.Add(i);
                        lFindings.Add(Finding(s, "Expired", "La entrada caducó el "
                            + s.ExpiryTimeUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "."));
                    }

                    IEnumerable<(string, byte[])> certs = s.ReadCertAttachments?.Invoke();
                    if (certs == null) continue;
                    foreach ((string strName, byte[] pbCert) in certs)
                    {
                        // A PKCS#12 that needs a password cannot be read here; it is skipped rather
                        // than reported, since nothing says it is expiring.
                        CertInspectionResult r = CertificateInspector.InspectBytes(pbCert, default, dtNowUtc);
                        // Unreadable attachments and valid certificates are skipped; any other
                        // state is reported as expired or expiring soon.
                        if (!r.ValidFormat || r.ExpiryState == CertExpiryState.Valid) continue;

                        rep.ExpiringCertificateCount++;
                        flagged.Add(i);
                        string strDate = r.NotAfterUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                        lFindings.Add(r.ExpiryState == CertExpiryState.Expired
                            ? Finding(s, "CertificateExpired", strName + ": el certificado caducó el " + strDate + ".")
                            : Finding(s, "CertificateExpiringSoon", strName + ": el certificado caduca el " + strDate
                                + " (quedan " + r.DaysRemaining.ToString(CultureInfo.InvariantCulture) + " días)."));
                    }
                }
            }

            // A group of three entries yields three findings, each naming the other two titles,
            // and adds 3 to ReusedPasswordCount.
            foreach (List<int> lSame in dictByHash.Values)
            {
                if (lSame.Count < 2) continue;
                foreach (int i in lSame)
                {
                    var lOthers = new List<string>();
                    foreach (int j in lSame)
                        if (j != i) lOthers.Add(lEntries[j].Title);
                    rep.ReusedPasswordCount++;
                    flagged.Add(i);
                    lFindings.Add(Finding(lEntries[i], "ReusedPassword",
                        "La misma contraseña se usa en: " + string.Join(", ", lOthers) + "."));
                }
            }

            rep.TotalEntries = lEntries.Count;
            rep.Findings = lFindings;
            // With no entries there is nothing to divide by, so the score is fixed at 100.
            if (lEntries.Count == 0)
            {
                rep.State = HygieneUiState.Empty;
                rep.Score = 100;
                return rep;
            }
            // Share of unflagged entries, rounded to even: 8 entries with 1 flagged give 87.5,
            // which becomes 88.
            rep.Score = (int)Math.Round(100.0 * (lEntries.Count - flagged.Count) / lEntries.Count);
            // The state follows findings, not the score: 201 entries with one flagged round to 100
            // yet still give Edge.
            rep.State = lFindings.Count == 0 ? HygieneUiState.Ideal : HygieneUiState.Edge;
            return rep;
        }

        /// <summary>Shorter than the minimum, or fewer classes among lower, upper, digits and others.</summary>
        private static bool IsWeak(byte[] pbPw)
        {
            char[] ach = null;
            try
            {
                // Bytes that are not valid UTF-8 decode to replacement characters, which count as
                // the other class.
                ach = Encoding.UTF8.GetChars(pbPw);
                bool bLower = false, bUpper = false, bDigit = false, bOther = false;
                int nLength = 0;
                for (int i = 0; i < ach.Length; i++)
                {
                    char ch = ach[i];
                    // A surrogate pair is one character to the user.
                    if (!char.IsLowSurrogate(ch)) nLength++;
                    // Classes are tested in this order; surrogate halves and non-letter symbols
                    // fall into other. Example: Abcdefghijk1 has 12 characters and 3 classes, so
                    // it is not weak.
                    if (char.IsLower(ch)) bLower = true;
                    else if (char.IsUpper(ch)) bUpper = true;
                    else if (char.IsDigit(ch)) bDigit = true;
                    else bOther = true;
                }
                int nClasses = (bLower ? 1 : 0) + (bUpper ? 1 : 0) + (bDigit ? 1 : 0) + (bOther ? 1 : 0);
                return nLength < MinPasswordLength || nClasses < MinCharClasses;
            }
            finally
            {
                if (ach != null) Array.Clear(ach, 0, ach.Length);
            }
        }

        /// <summary>
        /// Copies the entry's id and title so each finding stands alone without the snapshot.
        /// </summary>
        private static VaultHygieneFinding Finding(HygieneEntrySnapshot s, string strKind, string strDetail) =>
            new VaultHygieneFinding { EntryUuid = s.Uuid, EntryTitle = s.Title, Kind = strKind, Detail = strDetail };
    }
}
