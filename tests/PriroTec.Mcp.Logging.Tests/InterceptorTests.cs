using System.Text;
using System.Text.RegularExpressions;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;

using PriroTec.Mcp.Logging.Extensions;

namespace PriroTec.Mcp.Logging.Tests;

public class InterceptorTests
{
    private const string LoginBody = """{"jsonrpc":"2.0","id":1,"method":"tools/call","params":{"name":"login","arguments":{"user":"bob","password":"hunter2"}}}""";

    /// <summary>
    /// Hosts the library as a user does; /mcp answers <paramref name="status"/> and echoes the body it read.
    /// Returns the interceptor's log records for one POST.
    /// </summary>
    private static async Task<IReadOnlyList<FakeLogRecord>> PostAsync(
        string path, string body, int status = 200, Action<McpLoggingOptions>? configure = null,
        Action<HttpRequestMessage>? request = null, Action<string>? echo = null)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Logging.ClearProviders().AddFakeLogging();
        builder.Services.AddPriroTecMcpLogging(configure);
        await using var app = builder.Build();
        app.UseHttpLogging();
        RequestDelegate endpoint = async ctx =>
        {
            using var reader = new StreamReader(ctx.Request.Body);
            var read = await reader.ReadToEndAsync();
            ctx.Response.StatusCode = status;
            await ctx.Response.WriteAsync(read);
        };
        app.MapPost("/mcp", endpoint);
        app.MapPost("/other", endpoint);
        await app.StartAsync();

        var message = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        request?.Invoke(message);
        var response = await app.GetTestClient().SendAsync(message);
        echo?.Invoke(await response.Content.ReadAsStringAsync());
        return app.Services.GetRequiredService<FakeLogCollector>().GetSnapshot()
            .Where(r => r.Category == typeof(McpSensitiveToolInterceptor).FullName).ToList();
    }

    [Fact]
    public async Task McpRequestGivesOneLineWithoutBody_OtherPathsNone()
    {
        var records = await PostAsync("/mcp", LoginBody, request: m =>
        {
            m.Headers.Add("X-Client", "cursor");
            m.Headers.Add("X-Actor-Role", "admin");
        });

        var line = Assert.Single(records);
        Assert.Equal(LogLevel.Information, line.Level);
        Assert.Matches(@"REQ:\S+ CLIENT:cursor ACTOR:admin TOOL:\S+ DURATION:\d+\.\d\dms STATUS:200$", line.Message);
        Assert.Empty(await PostAsync("/other", LoginBody));
    }

    [Theory]
    [InlineData("custom", "BODY:custom-mask")]
    [InlineData("long", "x...[truncated, 188 chars]")]
    [InlineData("timeout", "BODY:[REDACTION-FAILED: regex-timeout]")]
    public async Task CustomBodyMaskReplacesPatternMasking(string mask, string expectedEnd)
    {
        Func<string, string> customBodyMask = mask switch
        {
            "custom" => static _ => "custom-mask",
            "long" => static _ => new string('x', 700),
            _ => static _ => throw new RegexMatchTimeoutException(),
        };

        var records = await PostAsync("/mcp", LoginBody, 500, o => o.CustomBodyMask = customBodyMask);

        Assert.EndsWith(expectedEnd, Assert.Single(records).Message);
    }
}
