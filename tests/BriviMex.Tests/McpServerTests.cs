using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using BriviMex.Mcp;
using BriviMex.Shell;
using Xunit;

namespace BriviMex.Tests;

public sealed class McpServerTests : IDisposable
{
    private const string Token = "tok-123";
    private static readonly byte[] Pw = Encoding.UTF8.GetBytes("master-pw");
    private readonly string m_dir = Path.Combine(Path.GetTempPath(), "bvx-" + Guid.NewGuid());
    private readonly string m_vault;
    private readonly VaultSession m_session = new VaultSession();
    private readonly McpVaultOptions m_opts;
    private McpVaultDispatcher m_mcp;

    public McpServerTests()
    {
        Directory.CreateDirectory(m_dir);
        m_vault = Path.Combine(m_dir, "v.kdbx");
        Assert.Equal(VaultSaveOutcome.Saved, m_session.Create(m_vault, Pw, null).Outcome);
        // One token a minute: the burst of ten is all a test gets, however slow the machine.
        m_opts = new McpVaultOptions { VaultPath = m_vault, AllowedRootDir = m_dir, ApprovalToken = Token,
            KillSwitchPath = Path.Combine(m_dir, "halt"), MaxMutationsPerMinute = 1 };
        m_mcp = new McpVaultDispatcher(m_session, m_opts);
    }

    public void Dispose()
    {
        m_session.Close();
        Directory.Delete(m_dir, true);
    }

    private VaultEntry Add(string strTitle, string strPw) =>
        m_session.CreateEntry(null, new VaultEntryFields { Title = strTitle }, Encoding.UTF8.GetBytes(strPw));

    private JsonNode Rpc(string strMethod, JsonObject p = null) => JsonNode.Parse(m_mcp.DispatchRequestJson(
        new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 7, ["method"] = strMethod, ["params"] = p }.ToJsonString()));

    private JsonNode Call(string strTool, JsonObject args = null)
    {
        JsonNode reply = Rpc("tools/call", new JsonObject { ["name"] = strTool, ["arguments"] = args });
        return reply["result"]?["structuredContent"] ?? reply["error"];
    }

    private int Code(string strTool, JsonObject args) => (int)Call(strTool, args)["code"];

    [Fact]
    public void ProtocolAnswersAndReportsErrors()
    {
        Assert.Equal("2024-11-05", (string)Rpc("initialize")["result"]["protocolVersion"]);
        Assert.Equal(7, Rpc("tools/list")["result"]["tools"].AsArray().Count);
        Assert.Null(m_mcp.DispatchRequestJson("{\"method\":\"notifications/initialized\"}"));
        Assert.Null(m_mcp.DispatchRequestJson("{\"method\":\"notifications/cancelled\",\"params\":{\"requestId\":2}}"));
        Assert.Equal(-32601, (int)Rpc("nope")["error"]["code"]);
        Assert.Equal(-32601, Code("nope", null));
        Assert.Equal(-32700, (int)JsonNode.Parse(m_mcp.DispatchRequestJson("{\"id\":"))["error"]["code"]);
    }

    [Fact]
    public void VaultStatusReportsCountHygieneAndFlags()
    {
        Directory.CreateDirectory(m_dir + "/config");
        File.WriteAllText(m_dir + "/config/feature-flags.json", "{\"ainCertLocalSigning\":true,\"hygienePanelV2\":false}");
        m_mcp = new McpVaultDispatcher(m_session, m_opts);
        Add("Uno", "Fuerte-Clave-2024!");
        JsonNode r = Call("vault_status");
        JsonNode f = r["featureFlags"];
        Assert.Equal((true, 1, "Ideal"), ((bool)r["isOpen"], (int)r["entryCount"], (string)r["hygieneState"]));
        Assert.Equal((true, false, true), ((bool)f["ainCertLocalSigning"], (bool)f["hygienePanelV2"], (bool)f["mcpServerR0"]));
    }

    [Fact]
    public void ListEntriesMetadataWithAndWithoutFilter()
    {
        Add("Banco", "secreto-1");
        Add("Correo", "secreto-2");
        JsonNode all = Call("list_entries_metadata");
        Assert.Equal(2, (int)all["count"]);
        JsonNode one = Call("list_entries_metadata", new JsonObject { ["filter"] = "banc" });
        Assert.Equal("Banco", (string)one["entries"].AsArray().Single()["title"]);
    }

    [Fact]
    public void InspectEntryCertificatesReadsTheAttachedCertificate()
    {
        using RSA rsa = RSA.Create(2048);
        using X509Certificate2 c = CertHygieneTests.MakeCert("srv.test", 200, rsa);
        VaultEntry e = Add("Servidor", "x");
        m_session.SetEntryAttachment(e, "srv.cer", c.RawData);
        JsonNode r = Call("inspect_entry_certificates", new JsonObject { ["entryUuid"] = e.Uuid })["certificates"].AsArray().Single();
        Assert.Equal(("CN=srv.test", "CN=srv.test", "Valid", c.GetCertHashString(HashAlgorithmName.SHA256), c.NotAfter.ToUniversalTime()),
            ((string)r["subject"], (string)r["issuer"], (string)r["expiryState"], (string)r["sha256Thumbprint"], DateTime.Parse((string)r["notAfterUtc"]).ToUniversalTime()));
    }

    [Fact]
    public void HygieneSummaryCountsWeakAndReusedPasswords()
    {
        Add("Debil", "abc");
        Add("A", "Repetida-Clave-99");
        Add("B", "Repetida-Clave-99");
        JsonNode r = Call("vault_hygiene_summary");
        Assert.Equal(("Edge", 3, 1, 2), ((string)r["state"], (int)r["totalEntries"], (int)r["weakPasswordCount"], (int)r["reusedPasswordCount"]));
    }

    [Fact]
    public void ImportSavesCertificateEntryAndHonoursEveryGate()
    {
        using RSA rsa = RSA.Create(2048);
        using X509Certificate2 c = CertHygieneTests.MakeCert("api.test", 90, rsa);
        string strPem = c.ExportCertificatePem();
        int Import(string strCert, string strToken) => (int?)Call("import_aincert_public_cert", new JsonObject
        {
            ["bundleJson"] = new JsonObject { ["fileName"] = "api.cer", ["certificatePem"] = strCert }.ToJsonString(),
            ["approvalToken"] = strToken
        })["code"] ?? 0;

        Assert.Equal(0, Import(strPem, Token));
        Assert.True(File.Exists(m_vault + ".mcp-rollback.bak"));
        Assert.False(m_session.IsModified);
        var reopened = new VaultSession();
        Assert.True(reopened.TryOpen(m_vault, Pw, null).Opened);
        VaultEntry e = reopened.GetEntries().Single();
        Assert.Equal(("CN=api.test", "certificate", "api.cer"), (e.Title, e.TypeId, e.GetAttachments().Single().Name));
        reopened.Close();

        Assert.Equal(-32602, Import(strPem + "\n" + rsa.ExportPkcs8PrivateKeyPem(), Token));
        Assert.Equal(-32003, Import(strPem, "tok-999"));
        File.WriteAllText(m_opts.KillSwitchPath, "");
        Assert.Equal(-32010, Import(strPem, Token));
        File.Delete(m_opts.KillSwitchPath);
        // Three calls above used tokens (the kill switch takes none): seven more finish the burst.
        for (int i = 0; i < 7; i++)
            Assert.Equal(-32003, Import(strPem, "bad"));
        Assert.Equal(-32029, Import(strPem, Token));
        Assert.Single(m_session.GetEntries());
    }

    [Fact]
    public void SnapshotAndRollbackStayInsideTheAllowedRoot()
    {
        Add("Antes", "x");
        JsonObject Paths(string strSnapPath, string strTarget = null) =>
            new JsonObject { ["snapshotPath"] = strSnapPath, ["targetPath"] = strTarget, ["approvalToken"] = Token };
        string strSnap = Path.Combine(m_dir, "bk", "s1.kdbx");
        Assert.Equal(strSnap, (string)Call("create_backup_snapshot", Paths("bk/s1.kdbx"))["snapshotPath"]);

        Assert.True((bool)Call("restore_backup_rollback", Paths("bk/s1.kdbx", "r.kdbx"))["restored"]);
        Assert.Equal(File.ReadAllBytes(strSnap), File.ReadAllBytes(Path.Combine(m_dir, "r.kdbx")));

        string strOutside = Path.Combine(Path.GetTempPath(), "bvx-" + Guid.NewGuid());
        Assert.Equal(-32602, Code("create_backup_snapshot", Paths(strOutside)));
        Assert.Equal(-32602, Code("restore_backup_rollback", Paths("bk/../bk/s1.kdbx")));
    }

    [Fact]
    public void BuiltServerAnswersOverStdio()
    {
        m_session.Close();
        (int, string) Run(string strArgs, string strPw, string strInput)
        {
            var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
                "\"" + Path.Combine(AppContext.BaseDirectory, "brivimex-mcp.dll") + "\" " + strArgs)
                { RedirectStandardInput = true, RedirectStandardOutput = true };
            psi.Environment["BRIVIMEX_VAULT_PASSWORD"] = strPw;
            using Process p = Process.Start(psi);
            p.StandardInput.Write(strInput);
            p.StandardInput.Close();
            string strOut = p.StandardOutput.ReadToEnd().Trim();
            Assert.True(p.WaitForExit(60000));
            return (p.ExitCode, strOut);
        }

        Assert.Equal((0, "brivimex-mcp 2.0.0"), Run("--version", "", ""));
        string strVault = "--vault \"" + m_vault + "\"";
        Assert.Equal(2, Run(strVault, "wrong", "").Item1);
        (int nExit, string strOut) = Run(strVault, "master-pw", "{\"jsonrpc\":\"2.0\",\"id\":5,\"method\":\"tools/call\",\"params\":{\"name\":\"vault_status\"}}\n");
        JsonNode r = JsonNode.Parse(strOut);
        Assert.Equal((0, 5, true), (nExit, (int)r["id"], (bool)r["result"]["structuredContent"]["isOpen"]));
    }
}
