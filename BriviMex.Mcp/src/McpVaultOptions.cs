namespace BriviMex.Mcp;

/// <summary>
/// Configuration options for the MCP vault server.
/// </summary>
public sealed class McpVaultOptions
{
    /// <summary>Optional path to the vault file opened at start (<c>--vault</c>).</summary>
    public string VaultPath { get; set; } = string.Empty;

    /// <summary>Optional explicit project directory for logs and AinSwap lifecycle operations.</summary>
    public string AllowedRootDir { get; set; } = string.Empty;

    /// <summary>Optional explicit path to the AinSwap kill-switch file.</summary>
    public string KillSwitchPath { get; set; } = string.Empty;

    /// <summary>Required approval token for destructive and approval-gated tools.</summary>
    public string ApprovalToken { get; set; } = string.Empty;

    /// <summary>
    /// Maximum mutation calls per minute enforced by the token-bucket limiter.
    /// Default: 30 (≈0.5 req/s average).
    /// </summary>
    public int MaxMutationsPerMinute { get; set; } = 30;

    /// <summary>
    /// Token-bucket burst capacity — the number of mutation calls permitted
    /// in rapid succession before the rate limiter starts rejecting requests.
    /// Default: 10.
    /// </summary>
    public int BurstCapacity { get; set; } = 10;
}
