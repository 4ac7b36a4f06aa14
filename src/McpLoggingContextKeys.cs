namespace PriroTec.Mcp.Logging;

/// <summary>
/// MCP istek bağlamı için yazılan isim (HttpContext / Activity tags ile karıştırmayın).
/// </summary>
public static class McpLoggingContextKeys
{
    /// <summary>
    /// Middleware buffering sonrası atanır; interceptor aynı request body akışına tekrar seek yapmak zorunda kalmaz.
    /// Ham UTF-8 metin (maskelemeden önce).
    /// </summary>
    public const string RequestBodySnapshotItemKey = "mcp_request_body_snapshot";
}
