using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json.Serialization;

namespace BriviMex.Shared
{
    /// <summary>
    /// How a field is edited and shown. The entry editor's kind combo reads the second set of
    /// names: the window protects a new field only when its kind is Secret and gives it a
    /// multi-line box only when its kind is MultiLine, so each combo name is the same value as
    /// the kind it stands for.
    /// </summary>
    public enum EntryFieldKind
    {
        SingleLine = 0,
        MultiLine = 1,
        Secret = 2,
        Date = 3,
        Number = 4,
        Url = 5,
        /// <summary>A heading only; the detail view shows no value row for it.</summary>
        Label = 6,
        /// <summary>Filled by the program (for example from an imported certificate), not typed in the editor.</summary>
        ReadOnlyMeta = 7,

        Text = SingleLine,
        Protected = Secret,
        MultilineProtected = MultiLine
    }

    /// <summary>One field of an entry type. Kept in the custom templates file, so it round-trips through JSON.</summary>
    public sealed class EntryFieldTemplate
    {
        [JsonConstructor]
        public EntryFieldTemplate(string key, string labelEs, string labelEn, EntryFieldKind kind,
            bool isProtected, bool isStandardKdbx, bool isRequired, bool isMaskedDisplay = false)
        {
            Key = key;
            LabelEs = labelEs;
            LabelEn = labelEn;
            Kind = kind;
            IsProtected = isProtected;
            IsStandardKdbx = isStandardKdbx;
            IsRequired = isRequired;
            IsMaskedDisplay = isMaskedDisplay;
        }

        public string Key { get; }
        public string LabelEs { get; }
        public string LabelEn { get; }
        public EntryFieldKind Kind { get; }
        public bool IsProtected { get; }
        /// <summary>Title, UserName, Password, URL or Notes: edited by the window's fixed boxes.</summary>
        public bool IsStandardKdbx { get; }
        public bool IsRequired { get; }
        /// <summary>Shown with all but the last four characters masked (an IBAN, a card number).</summary>
        public bool IsMaskedDisplay { get; }

        public string GetLabel(string lang)
        {
            string strLabel = lang == "en" ? LabelEn : LabelEs;
            // A template written by hand may lack one language; the other one, then the key, beats an empty label.
            if (string.IsNullOrWhiteSpace(strLabel)) strLabel = lang == "en" ? LabelEs : LabelEn;
            return string.IsNullOrWhiteSpace(strLabel) ? Key : strLabel;
        }
    }

    public sealed class EntryTypeDefinition
    {
        private readonly string m_strNameEs;
        private readonly string m_strNameEn;

        internal EntryTypeDefinition(string id, int number, string nameEs, string nameEn,
            IReadOnlyList<EntryFieldTemplate> fields, bool isUserCustom)
        {
            Id = id;
            Number = number;
            m_strNameEs = nameEs;
            m_strNameEn = nameEn;
            Fields = fields;
            IsUserCustom = isUserCustom;
        }

        public string Id { get; }
        public int Number { get; }
        public IReadOnlyList<EntryFieldTemplate> Fields { get; }
        public bool IsUserCustom { get; }

        public string GetName(string lang)
        {
            return lang == "en" ? m_strNameEn : m_strNameEs;
        }
    }

    /// <summary>The built-in entry types, numbered from 1 (the MCP server calls certificate "template #8").</summary>
    public static class EntryTypeCatalog
    {
        private const string CustomTypeId = "custom";
        internal const string UserTemplatePrefix = "custom:";

        private static readonly EntryTypeDefinition[] m_vAll = BuildAll();

        public static IReadOnlyList<EntryTypeDefinition> All => m_vAll;

        /// <summary>
        /// A built-in id (any case), "custom:&lt;id&gt;" for a user template; anything else, an
        /// unknown or missing template included, is the custom type, so an entry always has one.
        /// </summary>
        public static EntryTypeDefinition GetById(string id, IEnumerable<CustomEntryTemplate> customTemplates)
        {
            if (!string.IsNullOrEmpty(id))
            {
                if (id.StartsWith(UserTemplatePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    string strTemplateId = id.Substring(UserTemplatePrefix.Length);
                    if (customTemplates != null)
                    {
                        foreach (CustomEntryTemplate ct in customTemplates)
                        {
                            if (ct != null && string.Equals(ct.Id, strTemplateId, StringComparison.OrdinalIgnoreCase))
                                return ct.ToDefinition();
                        }
                    }
                }
                else
                {
                    foreach (EntryTypeDefinition d in m_vAll)
                    {
                        if (string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase)) return d;
                    }
                }
            }
            return GetCustomType();
        }

        /// <summary>The custom type closes the catalog.</summary>
        internal static EntryTypeDefinition GetCustomType() => m_vAll[m_vAll.Length - 1];

        public static string MaskIban(string iban)
        {
            return MaskKeepLastFour(iban);
        }

        public static string MaskCardNumber(string cardNumber)
        {
            return MaskKeepLastFour(cardNumber);
        }

        /// <summary>
        /// Drops spaces and hyphens, masks every character but the last four and writes the
        /// result in groups of four from the right, the way IBANs and card numbers are read. A
        /// value of four characters or fewer is masked whole: its "last four" would be all of it.
        /// </summary>
        private static string MaskKeepLastFour(string strRaw)
        {
            if (string.IsNullOrEmpty(strRaw)) return strRaw;
            StringBuilder sbClean = new StringBuilder();
            foreach (char ch in strRaw)
            {
                if (!char.IsWhiteSpace(ch) && ch != '-') sbClean.Append(ch);
            }
            int nLen = sbClean.Length;
            int nShown = nLen > 4 ? 4 : 0;

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < nLen; ++i)
            {
                if (i > 0 && (nLen - i) % 4 == 0) sb.Append(' ');
                sb.Append(i < nLen - nShown ? '•' : sbClean[i]);
            }
            return sb.ToString();
        }

        private static EntryFieldTemplate Std(string strKey, string strEs, string strEn, EntryFieldKind k,
            bool bProtected = false, bool bRequired = false)
        {
            return new EntryFieldTemplate(strKey, strEs, strEn, k, bProtected, true, bRequired);
        }

        private static EntryFieldTemplate Field(string strKey, string strEs, string strEn, EntryFieldKind k,
            bool bMasked = false)
        {
            // Only secrets are protected in memory and in the file.
            return new EntryFieldTemplate(strKey, strEs, strEn, k, k == EntryFieldKind.Secret, false, false, bMasked);
        }

        private static EntryTypeDefinition[] BuildAll()
        {
            EntryFieldTemplate title = Std("Title", "Título", "Title", EntryFieldKind.SingleLine, bRequired: true);
            EntryFieldTemplate user = Std("UserName", "Usuario", "Username", EntryFieldKind.SingleLine);
            EntryFieldTemplate pw = Std("Password", "Contraseña", "Password", EntryFieldKind.Secret, bProtected: true);
            EntryFieldTemplate url = Std("URL", "Dirección", "Address / URL", EntryFieldKind.Url);
            EntryFieldTemplate notes = Std("Notes", "Notas", "Notes", EntryFieldKind.MultiLine);

            return new EntryTypeDefinition[]
            {
                new EntryTypeDefinition("login", 1, "Inicio de sesión", "Login", new[]
                {
                    title, user, pw, url, notes,
                    Field("TotpSecret", "Secreto TOTP", "TOTP secret", EntryFieldKind.Secret)
                }, false),
                new EntryTypeDefinition("note", 2, "Nota segura", "Secure note", new[] { title, notes }, false),
                new EntryTypeDefinition("bank_account", 3, "Cuenta bancaria", "Bank account", new[]
                {
                    title,
                    Field("BankName", "Banco", "Bank", EntryFieldKind.SingleLine),
                    Field("AccountHolder", "Titular", "Account holder", EntryFieldKind.SingleLine),
                    Field("IBAN", "IBAN", "IBAN", EntryFieldKind.SingleLine, bMasked: true),
                    Field("BIC", "BIC / SWIFT", "BIC / SWIFT", EntryFieldKind.SingleLine),
                    user, pw, url, notes
                }, false),
                new EntryTypeDefinition("card", 4, "Tarjeta de pago", "Payment card", new[]
                {
                    title,
                    Field("CardholderName", "Titular", "Cardholder", EntryFieldKind.SingleLine),
                    Field("CardNumber", "Número de tarjeta", "Card number", EntryFieldKind.SingleLine, bMasked: true),
                    Field("CardExpiry", "Caducidad (MM/AA)", "Expiry (MM/YY)", EntryFieldKind.Date),
                    Field("CardCvv", "CVV", "CVV", EntryFieldKind.Secret),
                    Field("CardPin", "PIN", "PIN", EntryFieldKind.Secret),
                    notes
                }, false),
                new EntryTypeDefinition("wifi", 5, "Red wifi", "Wi-Fi network", new[]
                {
                    title,
                    Field("Ssid", "Nombre de la red (SSID)", "Network name (SSID)", EntryFieldKind.SingleLine),
                    Field("WifiSecurity", "Seguridad (WPA2, WPA3…)", "Security (WPA2, WPA3…)", EntryFieldKind.SingleLine),
                    pw, notes
                }, false),
                new EntryTypeDefinition("server", 6, "Servidor", "Server", new[]
                {
                    title, url,
                    Field("Port", "Puerto", "Port", EntryFieldKind.Number),
                    user, pw, notes
                }, false),
                new EntryTypeDefinition("identity", 7, "Documento de identidad", "Identity document", new[]
                {
                    title,
                    Field("FullName", "Nombre completo", "Full name", EntryFieldKind.SingleLine),
                    Field("DocumentNumber", "Número de documento", "Document number", EntryFieldKind.SingleLine),
                    Field("DocumentExpiry", "Válido hasta", "Valid until", EntryFieldKind.Date),
                    notes
                }, false),
                new EntryTypeDefinition("certificate", 8, "Certificado", "Certificate", new[]
                {
                    title,
                    Field("CertificateFile", "Fichero del certificado", "Certificate file", EntryFieldKind.SingleLine),
                    Field("CertificatePassword", "Contraseña del certificado", "Certificate password", EntryFieldKind.Secret),
                    // Written by the certificate bundle import from the certificate itself.
                    Field("Issuer", "Emisor", "Issuer", EntryFieldKind.ReadOnlyMeta),
                    Field("Subject", "Sujeto", "Subject", EntryFieldKind.ReadOnlyMeta),
                    Field("CertExpiry", "Caduca el", "Expires on", EntryFieldKind.ReadOnlyMeta),
                    notes
                }, false),
                new EntryTypeDefinition(CustomTypeId, 9, "Personalizado", "Custom", new[]
                {
                    title, user, pw, url, notes
                }, false)
            };
        }
    }
}
