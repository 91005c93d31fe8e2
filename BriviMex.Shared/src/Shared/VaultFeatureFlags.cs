using System;
using System.IO;
using System.Text.Json;

namespace BriviMex.Shared
{
    /// <summary>
    /// Feature switches read from config/feature-flags.json under a root directory. Keys are the
    /// names vault_status prints (certInspectorV2, ...), matched without regard to case.
    /// </summary>
    public sealed class VaultFeatureFlags
    {
        public bool CertInspectorV2 { get; private set; } = true;
        public bool HygienePanelV2 { get; private set; } = true;
        public bool LiveThemesDsV13 { get; private set; } = true;
        public bool McpServerR0 { get; private set; } = true;
        /// <summary>Local signing is not in this build, so it stays off unless the file turns it on.</summary>
        public bool AinCertLocalSigning { get; private set; }

        /// <summary>
        /// A missing, unreadable or malformed file gives the defaults: the flags only tune features,
        /// so a bad file must not keep the MCP server from starting.
        /// </summary>
        public static VaultFeatureFlags Load(string rootDir)
        {
            var flags = new VaultFeatureFlags();
            if (string.IsNullOrWhiteSpace(rootDir)) return flags;

            string strPath = Path.Combine(rootDir, "config", "feature-flags.json");
            if (!File.Exists(strPath)) return flags;

            try
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(strPath));
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return flags;

                foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                {
                    if (p.Value.ValueKind != JsonValueKind.True && p.Value.ValueKind != JsonValueKind.False)
                        continue;
                    bool b = p.Value.GetBoolean();
                    switch (p.Name.ToLowerInvariant())
                    {
                        case "certinspectorv2": flags.CertInspectorV2 = b; break;
                        case "hygienepanelv2": flags.HygienePanelV2 = b; break;
                        case "livethemesdsv13": flags.LiveThemesDsV13 = b; break;
                        case "mcpserverr0": flags.McpServerR0 = b; break;
                        case "aincertlocalsigning": flags.AinCertLocalSigning = b; break;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                return new VaultFeatureFlags();
            }
            return flags;
        }
    }
}
