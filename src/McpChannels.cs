namespace PriroTec.Mcp.Logging;

/// <summary>
/// The allowed X-Mcp-Channel values; ReadChannel maps any other value to null.
/// </summary>
public static class McpChannels
{
    /// <summary>Doğrudan AI asistan (Cursor, Claude vb.) isteği.</summary>
    public const string Direct = "direct";
    /// <summary>Sandbox proxy üzerinden gelen istek.</summary>
    public const string Sandbox = "sandbox";
}
