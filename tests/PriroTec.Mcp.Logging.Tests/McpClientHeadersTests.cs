/*
 * Unit tests for McpClientHeaders' static readers, which take client identity and transport
 * details from request headers, trimming the values and giving null for blanks.
 */
using Microsoft.AspNetCore.Http;

namespace PriroTec.Mcp.Logging.Tests;

public class McpClientHeadersTests
{
    [Fact]
    public void ResolveClientNamePrefersClientInfoThenXClientThenUserAgent()
    {
        var headers = new HeaderDictionary { ["X-Client"] = " vscode ", ["User-Agent"] = "curl/8" };

        // The trimmed clientInfo name wins; a whitespace-only one falls through to X-Client, a
        // blank X-Client then falls through to User-Agent, and with neither input the result is
        // null.
        Assert.Equal("claude", McpClientHeaders.ResolveClientName(" claude ", headers));
        Assert.Equal("vscode", McpClientHeaders.ResolveClientName("  ", headers));
        headers["X-Client"] = " ";
        Assert.Equal("curl/8", McpClientHeaders.ResolveClientName(null, headers));
        Assert.Null(McpClientHeaders.ResolveClientName(null, null));
    }

    [Theory]
    [InlineData(" direct ", "direct")]
    [InlineData("sandbox", "sandbox")]
    [InlineData("Direct", null)]
    public void ReadChannelAcceptsOnlyKnownChannels(string value, string? expected)
    {
        // Matching is case-sensitive after trimming, so Direct is not a known channel and reads as
        // null.
        Assert.Equal(expected, McpClientHeaders.ReadChannel(new HeaderDictionary { ["X-Mcp-Channel"] = value }));
    }

    [Fact]
    public void ReadProtocolVersionAndSandboxJobIdTrimOrGiveNull()
    {
        var headers = new HeaderDictionary { ["MCP-Protocol-Version"] = " 2025-11-25 ", ["X-Sandbox-Job"] = "" };

        Assert.Equal("2025-11-25", McpClientHeaders.ReadProtocolVersion(headers));
        Assert.Null(McpClientHeaders.ReadSandboxJobId(headers));
    }
}
