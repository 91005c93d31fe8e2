using System;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriviMex.Shared
{
    public sealed class UiSettings
    {
        internal const long DefaultWarnAttachmentBytes = 10L * 1024 * 1024;
        internal const long DefaultMaxAttachmentBytes = 50L * 1024 * 1024;

        public string Language { get; set; } = "es";
        public string Theme { get; set; } = "dark";
        /// <summary>Attachments above this size are added with a warning.</summary>
        public long WarnAttachmentBytes { get; set; } = DefaultWarnAttachmentBytes;
        /// <summary>Attachments above this size are refused.</summary>
        public long MaxAttachmentBytes { get; set; } = DefaultMaxAttachmentBytes;
    }

    public static class UiSettingsStore
    {
        internal static string DefaultDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "BriviMex");
        }

        public static string DefaultFilePath()
        {
            return Path.Combine(DefaultDirectory(), "settings.json");
        }

        /// <summary>A missing or unreadable file gives the defaults; so does a limit that is not positive.</summary>
        public static UiSettings Load(string path)
        {
            UiSettings s = JsonFileStore.TryRead<UiSettings>(path) ?? new UiSettings();
            // A limit of zero or less would refuse every attachment; such a value can only come
            // from a hand-edited file.
            if (s.WarnAttachmentBytes <= 0) s.WarnAttachmentBytes = UiSettings.DefaultWarnAttachmentBytes;
            if (s.MaxAttachmentBytes <= 0) s.MaxAttachmentBytes = UiSettings.DefaultMaxAttachmentBytes;
            return s;
        }

        public static void Save(UiSettings settings, string path)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            JsonFileStore.Write(settings, path);
        }
    }

    /// <summary>The JSON reading and writing both stores share.</summary>
    internal static class JsonFileStore
    {
        private static readonly JsonSerializerOptions m_opts = new JsonSerializerOptions
        {
            WriteIndented = true,
            // The files are read by people, not put into web pages, so accented labels stay as
            // they are instead of \uXXXX escapes.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>Null when the file is missing, unreadable or not the expected JSON.</summary>
        internal static T TryRead<T>(string strPath) where T : class
        {
            if (string.IsNullOrEmpty(strPath) || !File.Exists(strPath)) return null;
            try
            {
                return JsonSerializer.Deserialize<T>(File.ReadAllText(strPath, Encoding.UTF8), m_opts);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is JsonException || ex is NotSupportedException || ex is ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes a temporary file beside the target and moves it over, so a crash mid-write
        /// leaves the previous file whole.
        /// </summary>
        internal static void Write<T>(T value, string strPath)
        {
            if (string.IsNullOrEmpty(strPath)) throw new ArgumentException("Falta la ruta del fichero.", nameof(strPath));
            string strDir = Path.GetDirectoryName(Path.GetFullPath(strPath));
            if (!string.IsNullOrEmpty(strDir)) Directory.CreateDirectory(strDir);
            string strTmp = strPath + ".tmp";
            File.WriteAllText(strTmp, JsonSerializer.Serialize(value, m_opts), new UTF8Encoding(false));
            File.Move(strTmp, strPath, true);
        }
    }
}
