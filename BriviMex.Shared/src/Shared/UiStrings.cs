using System;
using System.Collections.Generic;
using System.Globalization;

namespace BriviMex.Shared
{
    /// <summary>The window's texts in Spanish (the default) and English.</summary>
    public static class UiStrings
    {
        // Key, Spanish, English. Every key has both texts, so a missing translation shows up as
        // the raw key instead of silently falling back to the other language.
        private static readonly Dictionary<string, string[]> m_dTexts = Build(new[,]
        {
            { "about.title", "Acerca de BRIVIMEX", "About BRIVIMEX" },
            // Shown when NOTICE.txt and the third-party notices are found neither on disk nor
            // embedded; the window adds the list of those files below it.
            { "about.body", "BRIVIMEX es un gestor de contraseñas con la bóveda cifrada en su equipo. "
                + "No se encontraron los avisos de licencia junto al programa; están en estos ficheros:",
                "BRIVIMEX is a password manager that keeps its vault encrypted on your computer. "
                + "The licence notices were not found next to the program; they are in these files:" },

            { "toolbar.save", "Guardar", "Save" },
            { "toolbar.save_pending", "Cambios sin guardar", "Unsaved changes" },
            { "toolbar.change_key", "Clave maestra", "Master key" },
            { "toolbar.recycle_bin", "Papelera", "Recycle bin" },
            { "toolbar.lock", "Bloquear", "Lock" },
            { "toolbar.new_entry", "Nueva entrada", "New entry" },
            { "toolbar.new_group", "Nuevo grupo", "New group" },
            { "toolbar.about", "Acerca de", "About" },
            { "toolbar.hygiene", "Higiene", "Hygiene" },
            // {0}: the current theme's name (theme.<id>).
            { "toolbar.theme", "Tema: {0}", "Theme: {0}" },
            { "theme.dark", "oscuro", "dark" },
            { "theme.light", "claro", "light" },

            { "unlock.browse", "Examinar…", "Browse…" },
            { "search.placeholder", "Buscar (Ctrl+F)", "Search (Ctrl+F)" },
            { "sort.title_asc", "Título (A-Z)", "Title (A-Z)" },
            { "sort.modified_desc", "Modificadas recientemente", "Recently modified" },
            { "sort.type", "Tipo", "Type" },

            { "detail.copy", "Copiar", "Copy" },
            { "detail.reveal", "Mostrar", "Show" },
            { "detail.hide", "Ocultar", "Hide" },
            { "detail.edit", "Editar", "Edit" },
            { "detail.tags", "Etiquetas", "Tags" },
            { "detail.expiry", "Caduca", "Expires" },
            { "detail.totp_code", "Código TOTP", "TOTP code" },
            // {0}: seconds until the code changes.
            { "detail.totp_remaining", "Cambia en {0} s", "Changes in {0} s" },
            // {0}: how many attachments / history versions the entry has.
            { "detail.attachments", "Adjuntos ({0})", "Attachments ({0})" },
            { "detail.history", "Historial ({0})", "History ({0})" },

            { "attach.add", "Añadir adjunto", "Add attachment" },
            { "attach.preview", "Ver", "Preview" },
            { "attach.export", "Exportar adjunto", "Export attachment" },
            { "attach.remove", "Quitar", "Remove" },
            { "history.restore", "Restaurar esta versión", "Restore this version" },

            { "trash.title", "Papelera", "Recycle bin" },
            { "trash.empty", "Vaciar papelera", "Empty recycle bin" },
            { "trash.restore", "Restaurar", "Restore" },

            { "edit.type_label", "Tipo", "Type" },
            { "edit.title_label", "Título", "Title" },
            { "edit.notes_label", "Notas", "Notes" },
            { "edit.tags_label", "Etiquetas (separadas por comas)", "Tags (comma-separated)" },
            { "edit.expires_check", "Caduca el", "Expires on" },
            { "edit.save", "Guardar entrada", "Save entry" },
            { "edit.cancel", "Cancelar", "Cancel" },

            // AINCERT and FENMELIA are two names of one certificate bundle, so both keys name the
            // same import with the same text (the toolbar button reads one, the file picker the other).
            { "cert.import_aincert", "Importar certificado (AINCERT / FENMELIA)", "Import certificate (AINCERT / FENMELIA)" },
            { "cert.import_fenmelia", "Importar certificado (AINCERT / FENMELIA)", "Import certificate (AINCERT / FENMELIA)" },
            { "cert.inspector_title", "Inspector de certificados", "Certificate inspector" },
            { "cert.no_data", "Esta entrada no tiene ningún certificado", "This entry holds no certificate" },
            { "cert.state.expired", "Certificado caducado", "Certificate expired" },
            // {0}: days until the certificate expires.
            { "cert.state.soon", "Caduca pronto: quedan {0} días", "Expires soon: {0} days left" },
            { "cert.state.valid", "Válido: quedan {0} días", "Valid: {0} days left" },

            { "hygiene.title", "Higiene de la bóveda", "Vault hygiene" },
            { "hygiene.state.loading", "Analizando…", "Analysing…" },
            { "hygiene.state.empty", "La bóveda no tiene entradas que analizar", "The vault has no entries to analyse" },
            // {0}: score out of 100.
            { "hygiene.state.ideal", "Sin problemas: puntuación {0}/100", "No issues: score {0}/100" },
            // {0} weak, {1} reused, {2} expired entries, {3} certificates expired or expiring soon.
            { "hygiene.state.edge", "{0} contraseñas débiles · {1} reutilizadas · {2} entradas caducadas · {3} certificados por caducar",
                "{0} weak passwords · {1} reused · {2} expired entries · {3} certificates expiring" },
            // {0}: the error message. Also used by the certificate inspector for a certificate it
            // cannot read.
            { "hygiene.state.error", "No se pudo analizar: {0}", "Could not analyse: {0}" }
        });

        public static string Get(string key, string lang)
        {
            if (key == null || !m_dTexts.TryGetValue(key, out string[] vTexts)) return key;
            return NormalizeLang(lang) == "en" ? vTexts[1] : vTexts[0];
        }

        public static string Format(string key, string lang, params object[] args)
        {
            string strLang = NormalizeLang(lang);
            CultureInfo ci = CultureInfo.GetCultureInfo(strLang == "en" ? "en-GB" : "es-ES");
            return string.Format(ci, Get(key, strLang), args ?? Array.Empty<object>());
        }

        /// <summary>"en" (or "en-US" and the like) gives "en"; anything else gives "es".</summary>
        public static string NormalizeLang(string s)
        {
            string str = (s ?? string.Empty).Trim().ToLowerInvariant();
            return str == "en" || str.StartsWith("en-", StringComparison.Ordinal)
                || str.StartsWith("en_", StringComparison.Ordinal) ? "en" : "es";
        }

        /// <summary>A known theme id (one with a "theme.&lt;id&gt;" name) in lower case; anything else gives "dark".</summary>
        public static string NormalizeTheme(string s)
        {
            string str = (s ?? string.Empty).Trim().ToLowerInvariant();
            return m_dTexts.ContainsKey("theme." + str) ? str : "dark";
        }

        private static Dictionary<string, string[]> Build(string[,] vTable)
        {
            Dictionary<string, string[]> d = new Dictionary<string, string[]>(StringComparer.Ordinal);
            for (int i = 0; i < vTable.GetLength(0); ++i)
                d.Add(vTable[i, 0], new[] { vTable[i, 1], vTable[i, 2] });
            return d;
        }
    }
}
