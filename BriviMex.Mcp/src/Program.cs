/*
 * Runs a vault server that answers newline-delimited JSON-RPC requests on standard input with
 * responses on standard output. Settings come first from environment variables, and command-line
 * flags override them. If a vault path is set, the vault is opened before any request is read,
 * using a password taken from an environment variable. Each line is then passed to the dispatcher
 * until input ends. The session is closed on exit.
 */
using System.Text;
using BriviMex.Mcp;
using BriviMex.Shell;

namespace BriviMex.Mcp;

/// <summary>
/// BriviMex Password Vault — MCP stdio server (C#).
///
/// Exposes vault operations as JSON-RPC tools for AI agents via the MCP protocol.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        var opts = new McpVaultOptions
        {
            VaultPath = Environment.GetEnvironmentVariable("BRIVIMEX_MCP_VAULT") ?? "",
            AllowedRootDir = Environment.GetEnvironmentVariable("BRIVIMEX_MCP_ALLOWED_ROOT")
                             ?? Environment.CurrentDirectory,
            KillSwitchPath = Environment.GetEnvironmentVariable("BRIVIMEX_MCP_KILLSWITCH_PATH") ?? "",
            ApprovalToken = Environment.GetEnvironmentVariable("BRIVIMEX_MCP_APPROVAL_TOKEN") ?? "",
        };

        // This holds the name of the variable that contains the password, not the password itself,
        // so the secret never appears in the argument list.
        string passwordEnvVar = Environment.GetEnvironmentVariable("BRIVIMEX_MCP_PASSWORD_ENV")
                               ?? "BRIVIMEX_VAULT_PASSWORD";

        // Parse args
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                // A value flag given as the last argument matches no case and is ignored, as is
                // any unknown argument. A repeated flag keeps its last value.
                case "--vault" when i + 1 < args.Length:
                    opts.VaultPath = args[++i];
                    break;
                case "--allowed-root" when i + 1 < args.Length:
                    opts.AllowedRootDir = args[++i];
                    break;
                case "--killswitch" when i + 1 < args.Length:
                    opts.KillSwitchPath = args[++i];
                    break;
                case "--password-env" when i + 1 < args.Length:
                    passwordEnvVar = args[++i];
                    break;
                // This exits before any session is created or any vault is touched.
                case "--version":
                    Console.WriteLine("brivimex-mcp 2.0.0");
                    return 0;
                case "--help":
                    Console.WriteLine("Usage: brivimex-mcp [--vault <path.kdbx>] [--allowed-root <dir>] [--killswitch <file>] [--password-env <ENV>]");
                    return 0;
            }
        }

        var session = new VaultSession();

        try
        {
            // Auto-open vault if specified
            if (!string.IsNullOrWhiteSpace(opts.VaultPath))
            {
                string? passEnv = Environment.GetEnvironmentVariable(passwordEnvVar);
                // If the variable is unset, an empty password is still tried rather than skipping
                // the open.
                byte[] passwordBytes = Encoding.UTF8.GetBytes(passEnv ?? string.Empty);
                try
                {
                    VaultOpenResult result = session.Open(opts.VaultPath, passwordBytes, null);
                    if (!result.Opened)
                    {
                        // The error's message is used when there is one; otherwise the notices are
                        // joined with "; ".
                        string errMsg = result.Error?.Message ?? string.Join("; ", result.Notices);
                        Console.Error.WriteLine($"Failed to open vault: {errMsg}");
                        return 2;
                    }
                }
                finally
                {
                    // The password bytes are wiped whether the open succeeds, fails or throws.
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(passwordBytes);
                }
            }

            var dispatcher = new McpVaultDispatcher(session, opts);

            // MCP stdio transport: newline-delimited JSON-RPC on stdin/stdout
            string? line;
            while ((line = Console.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;

                string? response = dispatcher.DispatchRequestJson(line);
                // A null response means nothing is written for that line.
                if (response != null)
                {
                    Console.WriteLine(response);
                    Console.Out.Flush();
                }
            }

            return 0;
        }
        finally
        {
            // This runs on every path after the session exists, including a failed open (exit code
            // 2) and the end of input.
            session.Close();
        }
    }
}
