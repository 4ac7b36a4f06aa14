/*
 * Runs the PriroTec MCP logging interceptor in a real ASP.NET Core pipeline on a test server and
 * checks the single log line it writes per POST. Every test goes through PostAsync, which builds a
 * fresh app per call and keeps only records from the interceptor's category. The endpoint echoes
 * the request body, so tests can prove the body still reaches the handler after the interceptor
 * has read it.
 */
using System.Text;
using System.Text.RegularExpressions;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Compliance.Classification;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;

using ModelContextProtocol.Server;

using PriroTec.Mcp.Logging.Extensions;

namespace PriroTec.Mcp.Logging.Tests;

public class InterceptorTests
{
    /// <summary>
    /// A tools/call for login whose password argument falls under the pattern masker's secret-key
    /// rule, so a logged body must show that key with [REDACTED].
    /// </summary>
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
        // A second path with the same handler lets tests check that requests outside /mcp produce
        // no interceptor line.
        app.MapPost("/other", endpoint);
        await app.StartAsync();

        var message = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        request?.Invoke(message);
        var response = await app.GetTestClient().SendAsync(message);
        echo?.Invoke(await response.Content.ReadAsStringAsync());
        // Filtering by category drops the HTTP logging middleware's own records, which land in the
        // same fake collector.
        return app.Services.GetRequiredService<FakeLogCollector>().GetSnapshot()
            .Where(r => r.Category == typeof(McpSensitiveToolInterceptor).FullName).ToList();
    }

    [Fact]
    public async Task McpRequestGivesOneLineWithoutBody_OtherPathsNone()
    {
        string? echoed = null;
        var records = await PostAsync("/mcp", LoginBody, request: m =>
        {
            m.Headers.Add("X-Client", "cursor");
            m.Headers.Add("X-Actor-Role", "admin");
        }, echo: e => echoed = e);

        var line = Assert.Single(records);
        Assert.Equal(LogLevel.Information, line.Level);
        // The line must end at STATUS, so a successful call logs no BODY part by default; CLIENT
        // and ACTOR come from the two headers added above.
        Assert.Matches(@"REQ:\S+ CLIENT:cursor ACTOR:admin TOOL:login DURATION:\d+\.\d\dms STATUS:200$", line.Message);
        Assert.Equal(LoginBody, echoed);
        Assert.Empty(await PostAsync("/other", LoginBody));
    }

    [Fact]
    public async Task NonJsonBodyLeavesToolUnknownAndReachesEndpoint()
    {
        string? echoed = null;
        var records = await PostAsync("/mcp", "not json", echo: e => echoed = e);

        Assert.Contains("TOOL:unknown DURATION:", Assert.Single(records).Message);
        Assert.Equal("not json", echoed);
    }

    [Theory]
    [InlineData(400, false, LogLevel.Error)]
    [InlineData(200, true, LogLevel.Information)]
    public async Task BodyIsLoggedMaskedOnFailureOrWhenAlwaysSet(int status, bool always, LogLevel level)
    {
        // A 400 alone adds the body and raises the level to Error, while a 200 logs the body at
        // Information only with AlwaysLogMaskedRequestBody set; either way the body is masked
        // first.
        var records = await PostAsync("/mcp", LoginBody, status, o => o.AlwaysLogMaskedRequestBody = always);

        var line = Assert.Single(records);
        Assert.Equal(level, line.Level);
        Assert.Contains($"STATUS:{status} BODY:", line.Message);
        Assert.Contains("\"password\":\"[REDACTED]\"", line.Message);
        Assert.DoesNotContain("hunter2", line.Message);
    }

    [Theory]
    [InlineData("long", "x...[truncated, 188 chars]")]
    [InlineData("timeout", "BODY:[REDACTION-FAILED: regex-timeout]")]
    public async Task CustomBodyMaskReplacesPatternMasking(string mask, string expectedEnd)
    {
        // CustomBodyMask takes the place of pattern masking, and the 500 status forces the body
        // into the line. The 700-character result must be cut and end with a truncation marker
        // reporting 188 chars, and a mask that throws RegexMatchTimeoutException must yield the
        // failure marker instead of the body.
        Func<string, string> customBodyMask = mask switch
        {
            "long" => static _ => new string('x', 700),
            _ => static _ => throw new RegexMatchTimeoutException(),
        };

        var records = await PostAsync("/mcp", LoginBody, 500, o => o.CustomBodyMask = customBodyMask);

        Assert.EndsWith(expectedEnd, Assert.Single(records).Message);
    }

    [Theory]
    [InlineData(true, false, "\"pin\":\"[REDACTED]\"")]
    [InlineData(true, true, "\"pin\":\"[REDACTED]\"")]
    [InlineData(false, false, "\"pin\":\"1234\"")]
    [InlineData(true, false, "\"pin\":\"[REDACTED]\"", "reset_pin")]
    public async Task ClassifiedToolArgumentIsRedacted(bool classified, bool batch, string expectedPin, string tool = "unlock")
    {
        // Replace swaps in the tool name, so the reset_pin case calls ResetPin, which has no
        // explicit Name; its pin must still be redacted under that derived name.
        var call = """{"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"unlock","arguments":{"card":"4111","pin":"1234"}}}""".Replace("unlock", tool);
        // The batch form puts a notification before the call, so the tool and its arguments must
        // be found in the array's later element.
        var body = batch ? $$"""[{"jsonrpc":"2.0","method":"notifications/initialized"},{{call}}]""" : call;

        var records = await PostAsync("/mcp", body, 400, o =>
        {
            o.ToolAssemblies.Add(typeof(CardTools).Assembly);
            // Registering an unrelated classification leaves pin unredacted: a parameter is masked
            // only when its attribute's classification is in SensitiveClassifications, and card,
            // with no attribute, stays visible.
            o.SensitiveClassifications.Add(classified ? PinAttribute.Pin : new DataClassification("test", "other"));
        });

        var line = Assert.Single(records).Message;
        Assert.Contains($"TOOL:{tool}", line);
        Assert.Contains(expectedPin, line);
        Assert.Contains("\"card\":\"4111\"", line);
    }
}

public sealed class PinAttribute() : DataClassificationAttribute(Pin)
{
    public static readonly DataClassification Pin = new("test", "pin");
}

[McpServerToolType]
public sealed class CardTools
{
    [McpServerTool(Name = "unlock")]
    public static string Unlock(string card, [Pin] string pin) => card;

    [McpServerTool]
    public string ResetPin(string card, [Pin] string pin) => card;
}
