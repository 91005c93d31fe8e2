using System;
using System.Collections.Generic;
using System.IO;

namespace BriviMex.Shared
{
    /// <summary>An entry type the user saved from the entry editor.</summary>
    public sealed class CustomEntryTemplate
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public List<EntryFieldTemplate> Fields { get; set; } = new List<EntryFieldTemplate>();

        /// <summary>
        /// The type the window lists and stores on entries as "custom:&lt;Id&gt;". It shares the
        /// built-in custom type's number, being a kind of custom entry.
        /// </summary>
        public EntryTypeDefinition ToDefinition()
        {
            string strName = string.IsNullOrWhiteSpace(Name) ? Id : Name;
            return new EntryTypeDefinition(EntryTypeCatalog.UserTemplatePrefix + Id,
                EntryTypeCatalog.GetCustomType().Number, strName, strName,
                new List<EntryFieldTemplate>(Fields ?? new List<EntryFieldTemplate>()), true);
        }
    }

    /// <summary>The user's templates as one JSON file.</summary>
    public static class CustomEntryTemplateStore
    {
        public static string DefaultFilePath()
        {
            return Path.Combine(UiSettingsStore.DefaultDirectory(), "custom-templates.json");
        }

        /// <summary>
        /// A missing or unreadable file gives an empty list: the window loads it at start and
        /// must come up all the same. Templates without an id, and fields without a key, are
        /// left out.
        /// </summary>
        public static List<CustomEntryTemplate> Load(string path)
        {
            List<CustomEntryTemplate> lResult = new List<CustomEntryTemplate>();
            List<CustomEntryTemplate> lRead = JsonFileStore.TryRead<List<CustomEntryTemplate>>(path);
            if (lRead == null) return lResult;

            foreach (CustomEntryTemplate ct in lRead)
            {
                if (ct == null || string.IsNullOrWhiteSpace(ct.Id)) continue;
                List<EntryFieldTemplate> lFields = new List<EntryFieldTemplate>();
                if (ct.Fields != null)
                {
                    foreach (EntryFieldTemplate ft in ct.Fields)
                    {
                        if (ft != null && !string.IsNullOrWhiteSpace(ft.Key)) lFields.Add(ft);
                    }
                }
                ct.Fields = lFields;
                lResult.Add(ct);
            }
            return lResult;
        }

        public static void Save(List<CustomEntryTemplate> templates, string path)
        {
            if (templates == null) throw new ArgumentNullException(nameof(templates));
            JsonFileStore.Write(templates, path);
        }
    }
}
