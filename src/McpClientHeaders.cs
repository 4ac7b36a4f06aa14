using Microsoft.AspNetCore.Http;

namespace PriroTec.Mcp.Logging;

/// <summary>
/// MCP isteklerinde gönderilen HTTP başlıkları — çağıran uygulamalar (ör. AI asistan) dolduracak.
/// </summary>
public static class McpClientHeaders
{
    /// <summary>Örn: <c>Visual Studio Code</c>, <c>claude-code/1.0</c></summary>
    public const string Client = "X-Client";

    /// <summary>Örn: <c>2025-11-25</c> (MCP spec surumu)</summary>
    public const string ProtocolVersion = "MCP-Protocol-Version";

    /// <summary>Örn: <c>direct</c>, <c>sandbox</c></summary>
    public const string Channel = "X-Mcp-Channel";

    /// <summary>Sadece sandbox kanalında doldurulur; direct modda null.</summary>
    public const string SandboxJob = "X-Sandbox-Job";

    /// <summary>
    /// Öncelik: <c>options.ClientInfo.name</c> → <c>X-Client</c> → <c>User-Agent</c>.
    /// </summary>
    public static string? ResolveClientName(string? clientInfoName, IHeaderDictionary? headers)
    {
        // The clientInfo name wins over headers; blank or whitespace values count as absent, and
        // the result is trimmed.
        var fromClientInfo = NullIfBlank(clientInfoName);
        if (fromClientInfo is not null)
        {
            return fromClientInfo;
        }

        var fromHeader = NullIfBlank(headers?[Client].FirstOrDefault());
        // X-Client is tried before User-Agent; only the first X-Client value is used.
        return fromHeader ?? NullIfBlank(headers?.UserAgent.ToString());
    }

    public static string? ReadProtocolVersion(IHeaderDictionary? headers) => NullIfBlank(headers?[ProtocolVersion].FirstOrDefault());

    public static string? ReadChannel(IHeaderDictionary? headers)
    {
        // Only the exact values "direct" and "sandbox" are accepted, compared case-sensitively
        // after trimming; anything else gives null.
        var raw = NullIfBlank(headers?[Channel].FirstOrDefault());
        return raw switch
        {
            McpChannels.Direct => McpChannels.Direct,
            McpChannels.Sandbox => McpChannels.Sandbox,
            _ => null
        };
    }

    public static string? ReadSandboxJobId(IHeaderDictionary? headers) => NullIfBlank(headers?[SandboxJob].FirstOrDefault());

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
