/*
 * Serves MCP JSON-RPC requests against one vault session. DispatchRequestJson parses a request,
 * routes initialize, tools/list and tools/call, and turns every result or thrown JsonRpcException
 * into a response string. Tool calls go either to read-only metadata, certificate and hygiene
 * queries, or to the import, snapshot and rollback operations, each of which passes
 * EnforceMutationGate first. Path arguments go through ResolveSafePath, which keeps them beneath
 * AllowedRootDir, and backup and restore writes go to a temporary file that is then moved over the
 * target. The session, options, limiter and feature flags are fixed at construction and shared by
 * every call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BriviMex.Shared;
using BriviMex.Shell;

namespace BriviMex.Mcp
{
    /// <summary>
    /// JSON-RPC tool dispatcher for R0/R1/R2/R3 MCP operations.
    /// Snapshot, rollback and restore paths are confined to <see cref="McpVaultOptions.AllowedRootDir"/>.
    /// Secrets are never emitted on the transport stream.
    /// </summary>
    public sealed class McpVaultDispatcher
    {
        /// <summary>
        /// Four-byte header compared with the first bytes of a snapshot before
        /// ExecRestoreBackupRollback copies it over the target; a file that is shorter or differs
        /// is refused.
        /// </summary>
        private static readonly byte[] KdbxMagic = { 0x03, 0xD9, 0xA2, 0x9A };

        private readonly VaultSession m_session;
        private readonly McpVaultOptions m_options;
        /// <summary>
        /// One limiter is shared by the import, snapshot and rollback tools, so all three draw from
        /// the same budget; the read-only tools never touch it.
        /// </summary>
        private readonly TokenBucketLimiter m_mutationLimiter;
        /// <summary>
        /// Loaded once at construction and only reported back to clients, by vault_status.
        /// </summary>
        private readonly VaultFeatureFlags m_flags;

        public McpVaultDispatcher(VaultSession session, McpVaultOptions options)
        {
            m_session = session ?? throw new ArgumentNullException(nameof(session));
            // A null options argument falls back to a default instance, so later members read
            // m_options without null checks.
            m_options = options ?? new McpVaultOptions();
            m_mutationLimiter = new TokenBucketLimiter(m_options.BurstCapacity, m_options.MaxMutationsPerMinute);
            m_flags = VaultFeatureFlags.Load(m_options.AllowedRootDir);
        }

        /// <summary>MCP 2024-11-05 JSON-RPC entry point.</summary>
        public string? DispatchRequestJson(string requestJson)
        {
            // Declared outside the try so every catch can echo the request id, or fall back to 0
            // if the failure happened before the id was read.
            JsonNode? idNode = null;
            try
            {
                // Empty or whitespace input is reported with the JSON-RPC parse-error code, the
                // same code used for malformed JSON below.
                if (string.IsNullOrWhiteSpace(requestJson))
                    throw new JsonRpcException(-32700, "Empty JSON-RPC request.");

                // JSON that parses but is not an object, such as an array or a bare number,
                // becomes -32600; malformed text throws JsonException, which is caught below as
                // -32700.
                var root = JsonNode.Parse(requestJson) as JsonObject
                    ?? throw new JsonRpcException(-32600, "Invalid JSON-RPC request object.");

                // DeepClone detaches the id from the request tree, because a JsonNode can have
                // only one parent and the id is reattached to the response object.
                idNode = root["id"]?.DeepClone();
                // A method that is not a JSON string makes GetValue throw
                // InvalidOperationException, which the generic catch reports as -32603; a missing
                // method becomes empty and falls through to method-not-found.
                string method = root["method"]?.GetValue<string>() ?? string.Empty;
                // Missing or non-object params become an empty object, so the handlers can index
                // into it without null checks.
                var paramObj = root["params"] as JsonObject ?? new JsonObject();

                // notifications/initialized yields null whether or not an id is present; other
                // notifications/ methods are accepted only without an id, and any other unknown
                // method raises -32601.
                JsonObject? result = method switch
                {
                    "initialize" => HandleInitialize(),
                    "notifications/initialized" => null,
                    "tools/list" => HandleToolsList(),
                    "tools/call" => HandleToolsCall(paramObj),
                    _ when idNode == null && method.StartsWith("notifications/", StringComparison.Ordinal) => null,
                    _ => throw new JsonRpcException(-32601, "Method not found: " + method)
                };

                // Notifications without an id get no response at all, as JSON-RPC requires; a
                // notifications/initialized that carries an id still gets an empty result object.
                if (idNode == null && method.StartsWith("notifications/", StringComparison.Ordinal))
                    return null;

                // A non-notification request sent without an id is still answered, with 0
                // substituted for the id.
                var response = new JsonObject
                {
                    ["jsonrpc"] = "2.0",
                    ["id"] = idNode ?? JsonValue.Create(0),
                    ["result"] = result ?? new JsonObject()
                };
                return response.ToJsonString();
            }
            catch (JsonRpcException ex)
            {
                // Codes raised by handlers and guards pass through unchanged, together with their
                // messages.
                return BuildErrorJson(idNode, ex.Code, ex.Message);
            }
            catch (JsonException ex)
            {
                return BuildErrorJson(idNode, -32700, "JSON parse error: " + ex.Message);
            }
            catch (Exception ex)
            {
                // Any other exception is reported with the JSON-RPC internal-error code and its
                // own message.
                return BuildErrorJson(idNode, -32603, ex.Message);
            }
        }

        /// <summary>
        /// Fixed handshake that advertises only the tools capability; listChanged is false because
        /// HandleToolsList always returns the same catalogue.
        /// </summary>
        private static JsonObject HandleInitialize() => new()
        {
            ["protocolVersion"] = "2024-11-05",
            ["serverInfo"] = new JsonObject
            {
                ["name"] = "brivimex-mcp",
                ["version"] = "2.0.0"
            },
            ["capabilities"] = new JsonObject
            {
                ["tools"] = new JsonObject { ["listChanged"] = false }
            }
        };

        /// <summary>
        /// Builds the fixed catalogue of seven tools. Each name here must match a case in the
        /// switch in HandleToolsCall, otherwise a client calling an advertised tool gets -32601.
        /// </summary>
        private static JsonObject HandleToolsList()
        {
            // The schemas declare only string types. Length limits and non-empty rules are
            // enforced separately by ReadBoundedString inside each Exec method.
            var tools = new JsonArray
            {
                MakeToolSpec(
                    "vault_status",
                    "R0 read-only vault open state, entry count, hygiene score and feature flags (never exposes secrets).",
                    new JsonObject(),
                    Array.Empty<string>()),
                MakeToolSpec(
                    "list_entries_metadata",
                    "R0 read-only non-secret entry metadata list (Uuid, Title, TypeId, GroupPath, Expiry, AttachmentNames).",
                    new JsonObject
                    {
                        ["filter"] = new JsonObject { ["type"] = "string" }
                    }),
                MakeToolSpec(
                    "inspect_entry_certificates",
                    "R0 read-only X.509 certificate metadata inspection (Subject, Issuer, Serial, SHA-256, Expiry) with zero private-key or password output.",
                    new JsonObject
                    {
                        ["entryUuid"] = new JsonObject { ["type"] = "string" }
                    }),
                MakeToolSpec(
                    "vault_hygiene_summary",
                    "R0 read-only in-RAM hygiene report and 5 UX state summary (zero secret output).",
                    new JsonObject()),
                MakeToolSpec(
                    "import_aincert_public_cert",
                    "R2 guarded import of public AINCERT bundle into template #8 certificate entry (rejects private keys, requires approvalToken + active rate/kill-switch gate).",
                    new JsonObject
                    {
                        ["bundleJson"] = new JsonObject { ["type"] = "string" },
                        ["approvalToken"] = new JsonObject { ["type"] = "string" }
                    },
                    required: new[] { "bundleJson", "approvalToken" }),
                MakeToolSpec(
                    "create_backup_snapshot",
                    "R1 guarded atomic encrypted .kdbx backup snapshot inside AllowedRootDir.",
                    new JsonObject
                    {
                        ["snapshotPath"] = new JsonObject { ["type"] = "string" },
                        ["approvalToken"] = new JsonObject { ["type"] = "string" }
                    },
                    required: new[] { "snapshotPath", "approvalToken" }),
                MakeToolSpec(
                    "restore_backup_rollback",
                    "R3 guarded atomic rollback from validated backup snapshot inside AllowedRootDir (< 1 s).",
                    new JsonObject
                    {
                        ["snapshotPath"] = new JsonObject { ["type"] = "string" },
                        ["targetPath"] = new JsonObject { ["type"] = "string" },
                        ["approvalToken"] = new JsonObject { ["type"] = "string" }
                    },
                    required: new[] { "snapshotPath", "approvalToken" })
            };

            return new JsonObject { ["tools"] = tools };
        }

        /// <summary>
        /// Wraps a property map in an MCP tool descriptor with a JSON Schema object; required is a
        /// params array, so specs that pass no names get an empty required list.
        /// </summary>
        private static JsonObject MakeToolSpec(
            string name,
            string description,
            JsonObject props,
            params string[] required)
        {
            // Copied element by element because the schema needs JSON nodes rather than a CLR
            // string array.
            var reqArr = new JsonArray();
            for (int i = 0; i < required.Length; i++)
                reqArr.Add(required[i]);

            return new JsonObject
            {
                ["name"] = name,
                ["description"] = description,
                ["inputSchema"] = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = props,
                    ["required"] = reqArr
                }
            };
        }

        /// <summary>
        /// The tool is chosen by params.name; missing or non-object arguments become an empty
        /// object, so each tool's ReadBoundedString calls decide which values are mandatory.
        /// </summary>
        private JsonObject HandleToolsCall(JsonObject paramObj)
        {
            string toolName = paramObj["name"]?.GetValue<string>() ?? string.Empty;
            var args = paramObj["arguments"] as JsonObject ?? new JsonObject();

            // Each tool either returns a result object or throws JsonRpcException, so tool
            // failures reach the client as JSON-RPC errors, and isError below is always false.
            JsonObject toolResult = toolName switch
            {
                "vault_status" => ExecVaultStatus(),
                "list_entries_metadata" => ExecListEntriesMetadata(args),
                "inspect_entry_certificates" => ExecInspectEntryCertificates(args),
                "vault_hygiene_summary" => ExecVaultHygieneSummary(),
                "import_aincert_public_cert" => ExecImportAinCertPublicCert(args),
                "create_backup_snapshot" => ExecCreateBackupSnapshot(args),
                "restore_backup_rollback" => ExecRestoreBackupRollback(args),
                _ => throw new JsonRpcException(-32601, "Unknown tool: " + toolName)
            };

            // The same payload goes out twice, as serialised text in a content block and as a deep
            // copy under structuredContent.
            string compactText = toolResult.ToJsonString();
            return new JsonObject
            {
                ["content"] = new JsonArray
                {
                    new JsonObject { ["type"] = "text", ["text"] = compactText }
                },
                ["structuredContent"] = toolResult.DeepClone(),
                ["isError"] = false
            };
        }

        // ── Tool implementations ───────────────────────────────────────────────────

        private JsonObject ExecVaultStatus()
        {
            // Unlike the other read tools this one skips EnsureVaultOpen, so it answers on a
            // closed vault, reporting a count of 0 without calling GetEntries.
            int entryCount = m_session.IsOpen ? m_session.GetEntries(null).Count : 0;
            // On a closed vault this returns the fixed Ideal report with score 100.
            VaultHygieneReport report = BuildHygieneReport();

            // vaultPath shows the session's file when open and the configured VaultPath when
            // closed; killSwitchActive is checked afresh on every call.
            return new JsonObject
            {
                ["riskLevel"] = "R0",
                ["isOpen"] = m_session.IsOpen,
                ["isReadOnly"] = m_session.IsReadOnly,
                ["vaultPath"] = m_session.IsOpen ? (m_session.FilePath ?? string.Empty) : m_options.VaultPath,
                ["entryCount"] = entryCount,
                ["hygieneState"] = report.State.ToString(),
                ["hygieneScore"] = report.Score,
                ["killSwitchActive"] = IsKillSwitchActive(),
                ["featureFlags"] = new JsonObject
                {
                    ["certInspectorV2"] = m_flags.CertInspectorV2,
                    ["hygienePanelV2"] = m_flags.HygienePanelV2,
                    ["liveThemesDsV13"] = m_flags.LiveThemesDsV13,
                    ["mcpServerR0"] = m_flags.McpServerR0,
                    ["ainCertLocalSigning"] = m_flags.AinCertLocalSigning
                }
            };
        }

        private JsonObject ExecListEntriesMetadata(JsonObject args)
        {
            // A closed vault raises -32002 before any argument is read.
            EnsureVaultOpen();
            // The filter is optional and capped at 128 characters; an absent or whitespace-only
            // filter is passed to GetEntries as null, meaning no filtering.
            string filter = ReadBoundedString(args, "filter", 128, required: false);
            IReadOnlyList<VaultEntry> entries = m_session.GetEntries(null, string.IsNullOrWhiteSpace(filter) ? null : filter);

            var arr = new JsonArray();
            for (int i = 0; i < entries.Count; i++)
            {
                VaultEntry ve = entries[i];
                // Only attachment names are collected; attachment contents are never read for this
                // listing.
                var attach = new JsonArray();
                foreach (VaultAttachmentInfo info in ve.GetAttachments())
                    attach.Add(info.Name);

                // expiryTimeUtc uses the round-trip "O" format with the invariant culture; entries
                // that do not expire send an empty string instead of their stored time.
                arr.Add(new JsonObject
                {
                    ["uuid"] = ve.Uuid,
                    ["title"] = ve.Title,
                    ["typeId"] = ve.TypeId,
                    ["groupPath"] = ve.GroupPath,
                    ["expires"] = ve.Expires,
                    ["expiryTimeUtc"] = ve.Expires ? ve.ExpiryTimeUtc.ToString("O", CultureInfo.InvariantCulture) : string.Empty,
                    ["attachmentNames"] = attach
                });
            }

            return new JsonObject
            {
                ["riskLevel"] = "R0",
                ["count"] = arr.Count,
                ["entries"] = arr
            };
        }

        private JsonObject ExecInspectEntryCertificates(JsonObject args)
        {
            EnsureVaultOpen();
            // Optional, up to 64 characters. Empty means every entry is inspected; otherwise the
            // UUID is matched case-insensitively, so upper- and lower-case forms select the same
            // entry.
            string wanted = ReadBoundedString(args, "entryUuid", 64, required: false);
            // All entries are fetched, and the UUID filter is applied in the loop below.
            IReadOnlyList<VaultEntry> entries = m_session.GetEntries(null);
            var certs = new JsonArray();

            for (int i = 0; i < entries.Count; i++)
            {
                VaultEntry ve = entries[i];
                if (!string.IsNullOrEmpty(wanted)
                    && !string.Equals(ve.Uuid, wanted, StringComparison.OrdinalIgnoreCase))
                    continue;

                foreach (VaultAttachmentInfo info in ve.GetAttachments())
                {
                    // Attachments are screened by name first, so only files that look like
                    // certificates are read into memory.
                    if (!CertificateInspector.LooksLikeCertificateFile(info.Name))
                        continue;

                    byte[]? bytes = ve.ReadAttachmentBytes(info.Name);
                    // Missing or empty attachment bytes are skipped, and that file adds nothing to
                    // the result.
                    if (bytes == null || bytes.Length == 0)
                        continue;

                    // Each inspected attachment becomes one array element, so an entry with two
                    // certificate files appears twice; a default NotAfterUtc is sent as an empty
                    // string.
                    CertInspectionResult result = CertificateInspector.InspectBytes(bytes);
                    certs.Add(new JsonObject
                    {
                        ["entryUuid"] = ve.Uuid,
                        ["entryTitle"] = ve.Title,
                        ["attachmentName"] = info.Name,
                        ["validFormat"] = result.ValidFormat,
                        ["format"] = result.Format,
                        ["hasPrivateKey"] = result.HasPrivateKey,
                        ["subject"] = result.Subject,
                        ["issuer"] = result.Issuer,
                        ["serialHex"] = result.SerialHex,
                        ["sha256Thumbprint"] = result.Sha256Thumbprint,
                        ["notAfterUtc"] = result.NotAfterUtc == default
                            ? string.Empty
                            : result.NotAfterUtc.ToString("O", CultureInfo.InvariantCulture),
                        ["daysRemaining"] = result.DaysRemaining,
                        ["expiryState"] = result.ExpiryState.ToString(),
                        ["keyAlgorithm"] = result.KeyAlgorithm,
                        ["keySizeBits"] = result.KeySizeBits
                    });
                }
            }

            // certificateCount counts attachments, not entries.
            return new JsonObject
            {
                ["riskLevel"] = "R0",
                ["certificateCount"] = certs.Count,
                ["certificates"] = certs
            };
        }

        private JsonObject ExecVaultHygieneSummary()
        {
            // Unlike vault_status, which reports Ideal for a closed vault, this summary refuses a
            // closed vault with -32002.
            EnsureVaultOpen();
            VaultHygieneReport report = BuildHygieneReport();

            // Only four fields of each finding are copied into the response.
            var findings = new JsonArray();
            for (int i = 0; i < report.Findings.Count; i++)
            {
                VaultHygieneFinding f = report.Findings[i];
                findings.Add(new JsonObject
                {
                    ["entryUuid"] = f.EntryUuid,
                    ["entryTitle"] = f.EntryTitle,
                    ["kind"] = f.Kind,
                    ["detail"] = f.Detail
                });
            }

            return new JsonObject
            {
                ["riskLevel"] = "R0",
                ["state"] = report.State.ToString(),
                ["score"] = report.Score,
                ["totalEntries"] = report.TotalEntries,
                ["weakPasswordCount"] = report.WeakPasswordCount,
                ["reusedPasswordCount"] = report.ReusedPasswordCount,
                ["expiredEntryCount"] = report.ExpiredEntryCount,
                ["expiringCertificateCount"] = report.ExpiringCertificateCount,
                ["findings"] = findings
            };
        }

        private JsonObject ExecImportAinCertPublicCert(JsonObject args)
        {
            // The gate runs before the open check, so a call on a closed or read-only vault has
            // already used up a limiter token by the time it is refused.
            EnforceMutationGate(args);
            EnsureVaultOpen();

            // A read-only session is refused before the bundle is parsed or any file is written.
            if (m_session.IsReadOnly)
                throw new JsonRpcException(-32004, "Vault is read-only.");

            // The bundle may be up to 512 * 1024 = 524288 UTF-16 characters.
            string bundleJson = ReadBoundedString(args, "bundleJson", 512 * 1024, required: true);
            FenmeLiaBundleImport import;
            // Parser exceptions of any type become -32602, so a malformed bundle is reported as
            // invalid params carrying the parser's message.
            try
            {
                import = CertificateInspector.ParseFenmeLiaVaultBundle(bundleJson);
            }
            catch (Exception ex)
            {
                throw new JsonRpcException(-32602, "Invalid AINCERT bundle JSON: " + ex.Message);
            }

            // Bundles carrying a private key are refused before anything is written to disk or
            // added to the session.
            if (import.HasPrivateKey)
                throw new JsonRpcException(-32602, "MCP R2 import rejects bundles with private keys; import PKCS#12 manually inside the desktop UI.");

            // Path.GetFileName strips any directory part. If that changes the name, leaves it
            // blank, or the name contains "..", the fixed name aincert-public.cer is used instead:
            // "certs/a.cer" becomes "a.cer", differs from the suggestion, and so falls back.
            string safeFileName = Path.GetFileName(import.SuggestedFileName ?? string.Empty);
            if (string.IsNullOrWhiteSpace(safeFileName)
                || safeFileName.Contains("..", StringComparison.Ordinal)
                || !string.Equals(safeFileName, import.SuggestedFileName, StringComparison.Ordinal))
            {
                safeFileName = "aincert-public.cer";
            }

            // Subject and Issuer longer than 512 characters are refused here, still before the
            // rollback copy or the new entry.
            if (import.Subject.Length > 512 || import.Issuer.Length > 512)
                throw new JsonRpcException(-32602, "Certificate RDN length exceeds safety limit.");

            // A rollback copy is made only when the session has a file path and AllowedRootDir is
            // set; otherwise the result reports an empty rollbackSnapshotPath.
            string rollbackPath = string.Empty;
            if (!string.IsNullOrWhiteSpace(m_session.FilePath) && !string.IsNullOrWhiteSpace(m_options.AllowedRootDir))
            {
                string currentDir = Path.GetDirectoryName(m_session.FilePath) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(currentDir))
                {
                    // The copy sits next to the vault, so a vault at root/v.kdbx yields
                    // root/v.kdbx.mcp-rollback.bak, and each import overwrites it.
                    string defaultRollback = Path.Combine(
                        currentDir,
                        Path.GetFileName(m_session.FilePath) + ".mcp-rollback.bak");
                    // ResolveSafePath throws if the vault directory lies outside AllowedRootDir or
                    // contains "..", which stops the import before any entry is created.
                    rollbackPath = ResolveSafePath(defaultRollback, paramName: "rollbackPath");
                    // Written before the entry is created, so the copy holds the session state
                    // from before this import.
                    WriteAtomicBackupFromOpenSession(rollbackPath);
                }
            }

            // The title prefers the certificate subject and falls back to the attachment name.
            // Expiry is recorded only when NotAfterUtc is non-default, both as the entry expiry
            // and as a yyyy-MM-dd CertExpiry field.
            var fields = new VaultEntryFields
            {
                Title = !string.IsNullOrWhiteSpace(import.Subject) ? import.Subject : safeFileName,
                TypeId = "certificate",
                Expires = import.NotAfterUtc != default,
                ExpiryTimeUtc = import.NotAfterUtc == default ? null : import.NotAfterUtc.UtcDateTime,
                CustomFields = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["Issuer"] = import.Issuer,
                    ["Subject"] = import.Subject,
                    ["CertificateFile"] = safeFileName,
                    ["CertExpiry"] = import.NotAfterUtc == default
                        ? string.Empty
                        : import.NotAfterUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                }
            };

            // The entry is created with an empty byte array, and the certificate bytes are
            // attached afterwards under the sanitised name.
            VaultEntry created = m_session.CreateEntry(null, fields, Array.Empty<byte>());
            m_session.SetEntryAttachment(created, safeFileName, import.AttachmentBytes);

            // A session without a file path is not saved, so the new entry then exists only in
            // memory.
            if (!string.IsNullOrWhiteSpace(m_session.FilePath))
            {
                VaultSaveResult save = m_session.Save(null);
                // Any save outcome other than Saved raises -32603, after the entry has already
                // been added to the session.
                if (save.Outcome != VaultSaveOutcome.Saved)
                    throw new JsonRpcException(-32603, "Vault save failed: " + save.Message);
            }

            return new JsonObject
            {
                ["riskLevel"] = "R2",
                ["imported"] = true,
                ["entryUuid"] = created.Uuid,
                ["subject"] = import.Subject,
                ["issuer"] = import.Issuer,
                ["sha256Thumbprint"] = import.Sha256Thumbprint,
                ["attachmentName"] = safeFileName,
                ["rollbackSnapshotPath"] = rollbackPath
            };
        }

        private JsonObject ExecCreateBackupSnapshot(JsonObject args)
        {
            // The gate runs before the path is read, so even a call with an invalid path consumes
            // a limiter token.
            EnforceMutationGate(args);
            string requestedPath = ReadBoundedString(args, "snapshotPath", 512, required: true);
            // The requested path may be relative to AllowedRootDir or absolute under it;
            // targetFull is the resolved absolute path.
            string targetFull = ResolveSafePath(requestedPath, paramName: "snapshotPath");

            // The stopwatch times only the write, not the hashing below.
            var sw = Stopwatch.StartNew();
            // An open session writes its own copy through SaveCopy. A closed one falls back to
            // copying the configured vault file, which must also lie under AllowedRootDir.
            if (m_session.IsOpen)
            {
                WriteAtomicBackupFromOpenSession(targetFull);
            }
            else if (!string.IsNullOrWhiteSpace(m_options.VaultPath))
            {
                string sourceFull = ResolveSafePath(m_options.VaultPath, paramName: "vaultPath");
                if (!File.Exists(sourceFull))
                    throw new JsonRpcException(-32602, "Source vault file does not exist.");

                CopyFileAtomic(sourceFull, targetFull);
            }
            else
            {
                throw new JsonRpcException(-32602, "No open vault or configured vaultPath for snapshot.");
            }
            sw.Stop();

            // The snapshot is read back in full to report its size and lowercase hex SHA-256, so
            // both figures describe the file as it stands on disk.
            byte[] snap = File.ReadAllBytes(targetFull);
            string sha = Convert.ToHexString(SHA256.HashData(snap)).ToLowerInvariant();

            return new JsonObject
            {
                ["riskLevel"] = "R1",
                ["snapshotPath"] = targetFull,
                ["bytes"] = snap.Length,
                ["sha256"] = sha,
                ["elapsedMs"] = sw.ElapsedMilliseconds
            };
        }

        private JsonObject ExecRestoreBackupRollback(JsonObject args)
        {
            EnforceMutationGate(args);
            string snapshotPath = ReadBoundedString(args, "snapshotPath", 512, required: true);
            // When targetPath is omitted, the restore goes to the open session's file or, with no
            // open vault, to the configured VaultPath; an empty default is then rejected by
            // ResolveSafePath.
            string targetPath = ReadBoundedString(args, "targetPath", 512, required: false);
            if (string.IsNullOrWhiteSpace(targetPath))
                targetPath = m_session.IsOpen ? (m_session.FilePath ?? string.Empty) : m_options.VaultPath;

            string snapFull = ResolveSafePath(snapshotPath, paramName: "snapshotPath");
            string targetFull = ResolveSafePath(targetPath, paramName: "targetPath");

            // Both paths have passed the root check before the snapshot's existence is tested.
            if (!File.Exists(snapFull))
                throw new JsonRpcException(-32602, "Backup snapshot does not exist.");

            // Only the first four bytes are compared, and a file shorter than the header fails.
            // The stream is closed before the copy starts.
            byte[] header = new byte[KdbxMagic.Length];
            using (FileStream fs = File.OpenRead(snapFull))
            {
                if (fs.Read(header, 0, KdbxMagic.Length) < KdbxMagic.Length || !header.AsSpan().SequenceEqual(KdbxMagic))
                    throw new JsonRpcException(-32602, "Snapshot file does not have a valid KDBX header.");
            }

            var sw = Stopwatch.StartNew();
            // This method does not reload the session, so an open vault keeps its in-memory state
            // after its file is replaced.
            CopyFileAtomic(snapFull, targetFull);
            sw.Stop();

            // The target is re-read after the copy, so the hash reflects what was actually
            // written.
            string sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(targetFull))).ToLowerInvariant();

            return new JsonObject
            {
                ["riskLevel"] = "R3",
                ["restored"] = true,
                ["snapshotPath"] = snapFull,
                ["targetPath"] = targetFull,
                ["sha256"] = sha,
                ["elapsedMs"] = sw.ElapsedMilliseconds
            };
        }

        /// <summary>
        /// Saves the open session to a uniquely named temporary file next to the target, then moves
        /// it over the target, so the target is replaced by a single move rather than written in
        /// place.
        /// </summary>
        private void WriteAtomicBackupFromOpenSession(string targetFull)
        {
            string? dir = Path.GetDirectoryName(targetFull);
            // Missing parent directories of the target are created first, since both SaveCopy and
            // the move need them.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // The "N" GUID format gives 32 hex digits with no hyphens, so each call gets its own
            // temporary name in the target's directory.
            string tmp = targetFull + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                VaultSaveResult save = m_session.SaveCopy(tmp);
                // The file's existence is checked as well as the outcome, because the move below
                // needs the temporary file to be there.
                if (save.Outcome != VaultSaveOutcome.Saved || !File.Exists(tmp))
                    throw new JsonRpcException(-32603, "SaveCopy failed: " + save.Message);

                File.Move(tmp, targetFull, overwrite: true);
            }
            finally
            {
                // Cleanup matters only on failure; after a successful move the temporary name no
                // longer exists. Delete errors are swallowed so they cannot hide the exception
                // that caused the failure.
                if (File.Exists(tmp))
                {
                    try { File.Delete(tmp); } catch { /* ignore */ }
                }
            }
        }

        /// <summary>
        /// Uses the same pattern for a plain file: copy to a temporary file beside the destination,
        /// then move it over the destination in one step.
        /// </summary>
        private static void CopyFileAtomic(string srcFull, string dstFull)
        {
            string? dir = Path.GetDirectoryName(dstFull);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            string tmp = dstFull + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                File.Copy(srcFull, tmp, overwrite: true);
                File.Move(tmp, dstFull, overwrite: true);
            }
            finally
            {
                if (File.Exists(tmp))
                {
                    try { File.Delete(tmp); } catch { /* ignore */ }
                }
            }
        }

        // ── Hygiene helpers ────────────────────────────────────────────────────────

        private VaultHygieneReport BuildHygieneReport()
        {
            // A closed vault has nothing to analyse, so it reports Ideal with a score of 100.
            if (!m_session.IsOpen)
                return new VaultHygieneReport { State = HygieneUiState.Ideal, Score = 100 };

            // The snapshots carry delegates instead of password or attachment bytes, so secrets
            // are read only if and when the analyzer invokes them.
            IReadOnlyList<VaultEntry> live = m_session.GetEntries(null);
            var snapshots = new List<HygieneEntrySnapshot>(live.Count);
            for (int i = 0; i < live.Count; i++)
            {
                VaultEntry ve = live[i];
                // ve is declared inside the loop body, so each lambda captures its own entry
                // rather than the last one.
                snapshots.Add(new HygieneEntrySnapshot
                {
                    Uuid = ve.Uuid,
                    Title = ve.Title,
                    TypeId = ve.TypeId,
                    Expires = ve.Expires,
                    ExpiryTimeUtc = ve.ExpiryTimeUtc,
                    ReadPasswordUtf8 = () => ve.ReadPasswordUtf8(),
                    ReadCertAttachments = () => EnumerateCertAttachments(ve)
                });
            }

            return VaultHygieneAnalyzer.Analyze(snapshots);
        }

        /// <summary>
        /// Lazy iterator: attachments are read one at a time as the caller enumerates, and a second
        /// enumeration reads them again.
        /// </summary>
        private static IEnumerable<(string Name, byte[] Bytes)> EnumerateCertAttachments(VaultEntry ve)
        {
            foreach (VaultAttachmentInfo info in ve.GetAttachments())
            {
                if (!CertificateInspector.LooksLikeCertificateFile(info.Name))
                    continue;

                byte[]? bytes = ve.ReadAttachmentBytes(info.Name);
                if (bytes != null && bytes.Length > 0)
                    yield return (info.Name, bytes);
            }
        }

        // ── Guards ────────────────────────────────────────────────────────────────

        private void EnsureVaultOpen()
        {
            if (!m_session.IsOpen)
                throw new JsonRpcException(-32002, "Vault is locked or closed.");
        }

        /// <summary>
        /// The kill switch is the presence of a file and is checked on every call, so creating or
        /// deleting that file takes effect without a restart.
        /// </summary>
        private bool IsKillSwitchActive()
        {
            return !string.IsNullOrWhiteSpace(m_options.KillSwitchPath)
                && File.Exists(m_options.KillSwitchPath);
        }

        /// <summary>
        /// The order is kill switch, then limiter, then token. A limiter token is consumed before
        /// the approval token is checked, so calls with a wrong or missing token still draw down
        /// the mutation budget.
        /// </summary>
        private void EnforceMutationGate(JsonObject args)
        {
            if (IsKillSwitchActive())
                throw new JsonRpcException(-32010, "Kill-switch active; MCP mutations halted.");

            if (!m_mutationLimiter.TryConsume())
                throw new JsonRpcException(-32029, "Rate limit exceeded for MCP mutation.");

            // An unset server token refuses every mutation rather than accepting any input.
            if (string.IsNullOrWhiteSpace(m_options.ApprovalToken))
                throw new JsonRpcException(-32003, "No approvalToken configured on MCP server.");

            string supplied = ReadBoundedString(args, "approvalToken", maxLen: 256, required: true);
            byte[] expectedBytes = Encoding.UTF8.GetBytes(m_options.ApprovalToken);
            byte[] suppliedBytes = Encoding.UTF8.GetBytes(supplied);

            // The length is compared first because FixedTimeEquals returns false for spans of
            // different length; for equal lengths the comparison time does not depend on where the
            // bytes differ.
            if (expectedBytes.Length != suppliedBytes.Length
                || !CryptographicOperations.FixedTimeEquals(expectedBytes, suppliedBytes))
            {
                throw new JsonRpcException(-32003, "Invalid or missing approvalToken.");
            }
        }

        /// <summary>
        /// Absent keys or JSON null give an empty string unless required. A present value must be a
        /// JSON string, because GetValue&lt;string&gt; throws otherwise and the dispatcher reports
        /// that as -32603.
        /// </summary>
        private static string ReadBoundedString(JsonObject args, string key, int maxLen, bool required)
        {
            if (!args.TryGetPropertyValue(key, out JsonNode? node) || node == null)
            {
                if (required)
                    throw new JsonRpcException(-32602, "Missing required parameter: " + key);
                return string.Empty;
            }

            string value = node.GetValue<string>() ?? string.Empty;
            if (value.IndexOf('\0') >= 0)
                throw new JsonRpcException(-32602, "Parameter contains NUL byte: " + key);
            // Length is counted in UTF-16 code units, the unit of string.Length.
            if (value.Length > maxLen)
                throw new JsonRpcException(-32602, "Parameter exceeds max length: " + key);
            // Whitespace-only values are rejected only when the value is required; optional values
            // are returned unchanged.
            if (required && string.IsNullOrWhiteSpace(value))
                throw new JsonRpcException(-32602, "Parameter must be non-empty: " + key);

            return value;
        }

        private string ResolveSafePath(string rawPath, string paramName)
        {
            // Without a configured root every path-taking tool fails, so no file operation can run
            // unbounded.
            if (string.IsNullOrWhiteSpace(m_options.AllowedRootDir))
                throw new JsonRpcException(-32003, "AllowedRootDir is not configured.");
            if (string.IsNullOrWhiteSpace(rawPath))
                throw new JsonRpcException(-32602, "Empty path for " + paramName);
            // Any ".." substring is rejected before normalisation, including harmless names such
            // as "a..b".
            if (rawPath.Contains("..", StringComparison.Ordinal))
                throw new JsonRpcException(-32602, "Path traversal rejected for " + paramName);

            // The root is normalised to end in exactly one separator, so /data/vault becomes
            // /data/vault/, and a sibling such as /data/vault2/x does not pass the prefix test.
            string root = Path.GetFullPath(m_options.AllowedRootDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Relative paths are joined to the root; absolute paths are taken as given and must
            // still fall under the root.
            string candidate = Path.GetFullPath(
                Path.IsPathRooted(rawPath) ? rawPath : Path.Combine(root, rawPath));

            // The prefix test ignores case on Windows, whose file paths are case-insensitive, and
            // is exact elsewhere.
            StringComparison cmp = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

            if (!candidate.StartsWith(root, cmp))
                throw new JsonRpcException(-32602, "Path escapes AllowedRootDir: " + paramName);

            return candidate;
        }

        /// <summary>
        /// Builds the error envelope, using id 0 when the request id is unknown and "Unknown error"
        /// for a null message.
        /// </summary>
        private static string BuildErrorJson(JsonNode? idNode, int code, string message)
        {
            var response = new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = idNode ?? JsonValue.Create(0),
                ["error"] = new JsonObject
                {
                    ["code"] = code,
                    ["message"] = message ?? "Unknown error"
                }
            };
            return response.ToJsonString();
        }
    }
}
