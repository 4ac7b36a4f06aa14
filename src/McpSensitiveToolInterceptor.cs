/*
 * Writes one structured log line for each request whose path starts with /mcp. OnRequestAsync must
 * run first: it stores the request id, client, actor role, start timestamp, raw body and
 * tools/call name in HttpContext.Items, and OnResponseAsync reads them back, falling back to
 * "unknown", "none" or zero when one is missing. The body is logged for status 400 and above, or
 * for every request when AlwaysLogMaskedRequestBody is set. Before logging, the called tool's
 * sensitive arguments are redacted, the whole text goes through the body mask, and the result is
 * cut to 512 characters.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpLogging;
using Microsoft.Extensions.Compliance.Classification;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using ModelContextProtocol.Server;

using RedWood.Core.Compliance.Masking;

namespace PriroTec.Mcp.Logging;

public sealed class McpSensitiveToolInterceptor : IHttpLoggingInterceptor
{
    private readonly ILogger<McpSensitiveToolInterceptor> _logger;
    private readonly SensitivePatternMasker _masker;
    private readonly Func<string, string>? _customBodyMask;
    /// <summary>
    /// Maps a tool name to the names of its sensitive parameters, both compared case-insensitively.
    /// It is built once in the constructor and only read afterwards, so tools without sensitive
    /// parameters have no entry.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _sensitiveParameters;
    private readonly bool _alwaysLogMaskedRequestBody;

    /// <summary>Performans korumasi — büyük payload'larda regex motoru kitlenmesini önlemek için.</summary>
    private const string RedactionFailedRegexTimeout = "[REDACTION-FAILED: regex-timeout]";

    /// <summary>
    /// Used only as the {Tag} value of a debug log entry when the body is not valid JSON; the body
    /// is then still masked as plain text.
    /// </summary>
    private const string RedactionFailedJsonParseTag = "[REDACTION-FAILED: json-parse]";

    public McpSensitiveToolInterceptor(
        ILogger<McpSensitiveToolInterceptor> logger,
        SensitivePatternMasker masker,
        IOptions<McpLoggingOptions> options)
    {
        _logger = logger;
        _masker = masker;
        var o = options.Value;
        _customBodyMask = o.CustomBodyMask;
        // Discovery runs once, here, so the tool assemblies and classifications must already be in
        // the options when this instance is created.
        _sensitiveParameters = DiscoverSensitiveParameters(o);
        _alwaysLogMaskedRequestBody = o.AlwaysLogMaskedRequestBody;
    }

    /// <summary>
    /// A custom mask replaces the pattern masker entirely; the two are never applied together.
    /// </summary>
    private string MaskBody(string input)
    {
        return _customBodyMask is not null
            ? _customBodyMask(input)
            : _masker.Mask(input);
    }

    private static Dictionary<string, HashSet<string>> DiscoverSensitiveParameters(McpLoggingOptions options)
    {
        var map = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var classSet = options.SensitiveClassifications;

        foreach (var asm in options.ToolAssemblies)
        {
            Type[] types;
            // A partially loadable assembly still yields its loaded types, so one broken type does
            // not hide every tool in that assembly.
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = [.. ex.Types.Where(t => t is not null).Cast<Type>()]; }

            foreach (var type in types)
            {
                // Methods count as tools only on types that carry McpServerToolTypeAttribute; a
                // tool attribute on a method of any other type is ignored.
                if (type.GetCustomAttribute<McpServerToolTypeAttribute>() is null)
                {
                    continue;
                }

                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).Where(m => m.GetCustomAttribute<McpServerToolAttribute>() is not null))
                {
                    var attr = method.GetCustomAttribute<McpServerToolAttribute>();
                    // A tool without an explicit Name is keyed by the name that the SDK itself derives
                    // from the method, as clients call it (GetWeatherAsync becomes get_weather).
                    var toolName = attr?.Name ?? (method.IsStatic
                        ? McpServerTool.Create(method, (object?)null)
                        : McpServerTool.Create(method, static _ => null!)).ProtocolTool.Name;

                    // Parameters without a name are dropped, because the name is the key looked up
                    // under params.arguments.
                    var sensitiveProps = method.GetParameters()
                        .Where(p => IsSensitiveParameter(p, classSet))
                        .Select(p => p.Name ?? "")
                        .Where(n => !string.IsNullOrEmpty(n))
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);

                    if (sensitiveProps.Count > 0)
                    {
                        // When two methods share a tool name, their sensitive parameter sets are
                        // merged rather than one replacing the other.
                        if (map.TryGetValue(toolName, out var existing))
                        {
                            existing.UnionWith(sensitiveProps);
                        }
                        else
                        {
                            map[toolName] = sensitiveProps;
                        }
                    }
                }
            }
        }

        return map;
    }

    private static bool IsSensitiveParameter(ParameterInfo p, ISet<DataClassification> classSet)
    {
        // An empty classification set makes every parameter non-sensitive, which turns argument
        // redaction off while MaskBody still runs.
        if (classSet.Count == 0)
        {
            return false;
        }

        // [Secret] [Token] gibi attribute'lar bu DataClassificationAttribute'den miras alir
        foreach (var attr in p.GetCustomAttributes<DataClassificationAttribute>(true))
        {
            // Inherited attributes are included, so any attribute derived from
            // DataClassificationAttribute matches when its Classification is in the configured
            // set.
            if (classSet.Contains(attr.Classification))
            {
                return true;
            }
        }

        return false;
    }

    public async ValueTask OnRequestAsync(HttpLoggingInterceptorContext logContext)
    {
        // StartsWithSegments matches /mcp and /mcp/anything but not /mcpx, and OnResponseAsync
        // applies the same test.
        if (!logContext.HttpContext.Request.Path.StartsWithSegments("/mcp"))
        {
            return;
        }

        var reqId = logContext.HttpContext.TraceIdentifier;
        if (string.IsNullOrEmpty(reqId))
        {
            // The "N" format gives 32 hex digits without dashes. Writing the id back to
            // TraceIdentifier lets other logs of the same request carry it.
            reqId = Guid.NewGuid().ToString("N");
            logContext.HttpContext.TraceIdentifier = reqId;
        }

        // No client-info name exists at this point, so the X-Client header wins, then User-Agent,
        // then "unknown".
        var client = McpClientHeaders.ResolveClientName(null, logContext.HttpContext.Request.Headers) ?? "unknown";
        var actorRole = logContext.HttpContext.Request.Headers["X-Actor-Role"].FirstOrDefault() ?? "none";

        logContext.HttpContext.Items["mcp_req_id"] = reqId;
        logContext.HttpContext.Items["mcp_req_client"] = client;
        logContext.HttpContext.Items["mcp_req_actor_role"] = actorRole;
        // Stored as a long Stopwatch timestamp; OnResponseAsync accepts the value only when it is
        // a long and computes the elapsed time from it.
        logContext.HttpContext.Items["mcp_req_start"] = Stopwatch.GetTimestamp();

        // The body is read here, before the endpoint, and rewound so that the endpoint still reads
        // it whole; the raw text is the snapshot that BuildMaskedRequestBodyAsync prefers.
        var request = logContext.HttpContext.Request;
        request.EnableBuffering();
        // leaveOpen is true, so disposing the reader does not close the request body that the
        // endpoint still needs.
        using var reader = new StreamReader(request.Body, System.Text.Encoding.UTF8, true, -1, true);
        var raw = await reader.ReadToEndAsync().ConfigureAwait(false);
        request.Body.Position = 0;
        // The full raw text is kept for the whole request; it is cut to 512 characters only when
        // it is written to the log.
        logContext.HttpContext.Items[McpLoggingContextKeys.RequestBodySnapshotItemKey] = raw;

        if (ReadToolCallName(raw) is { } toolName)
        {
            logContext.HttpContext.Items["mcp_tool_name"] = toolName;
        }
    }

    /// <summary>
    /// The params.name of a JSON-RPC "tools/call" message, or of the first one in a batch; null
    /// when the body is no such message or no JSON at all.
    /// </summary>
    private static string? ReadToolCallName(string rawBody)
    {
        try
        {
            // For example, a batch
            // [{"method":"initialize"},{"method":"tools/call","params":{"name":"get_weather"}}]
            // yields get_weather. A body of just null gives a null node, which is no object, so
            // the result is null.
            var node = JsonNode.Parse(rawBody);
            IEnumerable<JsonNode?> messages = node is JsonArray batch ? batch : [node];
            foreach (var message in messages)
            {
                if (message is JsonObject obj
                    && obj["method"] is JsonValue method && method.TryGetValue<string>(out var m) && m == "tools/call")
                {
                    // The first tools/call message decides the result: if its name is missing or
                    // not a string, the result is null and later messages are not checked.
                    return (obj["params"] as JsonObject)?["name"] is JsonValue name && name.TryGetValue<string>(out var n) ? n : null;
                }
            }
        }
        catch (JsonException)
        {
            // Not JSON: the tool name stays unset and the request goes on untouched.
        }

        return null;
    }

    public async ValueTask OnResponseAsync(HttpLoggingInterceptorContext logContext)
    {
        try
        {
            if (!logContext.HttpContext.Request.Path.StartsWithSegments("/mcp"))
            {
                return;
            }

            var reqId = logContext.HttpContext.Items["mcp_req_id"]?.ToString() ?? "unknown";
            var client = logContext.HttpContext.Items["mcp_req_client"]?.ToString() ?? "unknown";
            var actorRole = logContext.HttpContext.Items["mcp_req_actor_role"]?.ToString() ?? "none";
            var start = logContext.HttpContext.Items.TryGetValue("mcp_req_start", out var s) && s is long l ? l : 0L;
            // Without a start timestamp the duration is logged as 0 rather than measured from an
            // unrelated point.
            var durationMs = start > 0 ? Stopwatch.GetElapsedTime(start).TotalMilliseconds : 0;

            var statusCode = logContext.HttpContext.Response.StatusCode;
            // With no tool name, the key "unknown" finds sensitive arguments only if a tool really
            // has that name; otherwise only MaskBody applies.
            var tool = logContext.HttpContext.Items["mcp_tool_name"]?.ToString() ?? "unknown";

            // On a success with the option off, the body is never read and the empty string
            // selects the shorter template below. A logged but empty body also leads there.
            string maskedBody = (statusCode >= 400 || _alwaysLogMaskedRequestBody)
                ? await BuildMaskedRequestBodyAsync(logContext.HttpContext, tool).ConfigureAwait(false)
                : "";

            // Structured logging — no string interpolation
            const string Template
                = "[{Timestamp:O}] REQ:{ReqId} CLIENT:{Client} ACTOR:{ActorRole} TOOL:{Tool} DURATION:{Duration:F2}ms STATUS:{StatusCode}";

            if (statusCode >= 400)
            {
                // Errors are logged with a BODY field even when the masked body is empty.
                _logger.LogError(Template + " BODY:{Body}",
                    DateTime.UtcNow, reqId, client, actorRole, tool, durationMs, statusCode, maskedBody);
                return;
            }

            if (maskedBody.Length > 0)
            {
                _logger.LogInformation(Template + " BODY:{Body}",
                    DateTime.UtcNow, reqId, client, actorRole, tool, durationMs, statusCode, maskedBody);
                return;
            }

            _logger.LogInformation(Template,
                DateTime.UtcNow, reqId, client, actorRole, tool, durationMs, statusCode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "MCP HTTP log interceptor OnResponseAsync basarisiz.");
        }
    }

    private async Task<string> BuildMaskedRequestBodyAsync(HttpContext httpContext, string tool)
    {
        try
        {
            string raw;
            // The snapshot from OnRequestAsync is preferred. An empty snapshot falls through to
            // reading the stream again, which also covers requests where no snapshot was taken.
            if (httpContext.Items.TryGetValue(McpLoggingContextKeys.RequestBodySnapshotItemKey, out var cached)
                && cached is string snap
                && snap.Length > 0)
            {
                raw = snap;
            }
            else
            {
                httpContext.Request.EnableBuffering();
                if (!httpContext.Request.Body.CanSeek)
                {
                    // If the stream still cannot seek after buffering, no body is logged instead
                    // of consuming a stream that cannot be rewound.
                    return "";
                }

                httpContext.Request.Body.Position = 0;
                using var reader = new StreamReader(httpContext.Request.Body, System.Text.Encoding.UTF8, true, -1, true);
                raw = await reader.ReadToEndAsync().ConfigureAwait(false);
                httpContext.Request.Body.Position = 0;
            }

            return ApplyMaskingToRawBody(raw, tool);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "MCP istek govdesi okunamadi veya snapshot alinamadi.");
            // A fixed marker is logged in place of the body, so a read failure never drops the
            // whole log line.
            return "[BODY_UNAVAILABLE]";
        }
    }

    private string ApplyMaskingToRawBody(string rawBody, string tool)
    {
        try
        {
            var bodyStr = rawBody;
            if (_sensitiveParameters.TryGetValue(tool, out var sensitiveProps))
            {
                // Only tools with sensitive parameters pay for a JSON parse; all other bodies go
                // straight to MaskBody as raw text.
                var json = JsonNode.Parse(rawBody);
                if (json is not null)
                {
                    MaskNode(json, sensitiveProps);
                    // Re-serializing may change whitespace and escaping compared with the raw
                    // text, so masked bodies need not match the request byte for byte.
                    bodyStr = json.ToJsonString();
                }
            }

            // Field redaction comes first, then the text mask, then truncation, so the mask always
            // sees the complete text before it is cut.
            return TruncateMaskedBody(MaskBody(bodyStr));
        }
        // Performans korumasi: regex zaman asimi — markerla soyle devam
        catch (RegexMatchTimeoutException ex)
        {
            _logger.LogDebug(ex, "{Tag} MCP govde regex maskeleme zaman asimi.", RedactionFailedRegexTimeout);
            // On a timeout only the marker is returned, never a partly masked body.
            return RedactionFailedRegexTimeout;
        }
        catch (JsonException ex)
        {
            _logger.LogDebug(ex, "{Tag} MCP govde JSON annotation maskeleme atlandi.", RedactionFailedJsonParseTag);
            try
            {
                // When the JSON parse fails, the raw text is still masked, only without
                // per-argument redaction.
                return TruncateMaskedBody(MaskBody(rawBody));
            }
            catch (RegexMatchTimeoutException ex2)
            {
                _logger.LogDebug(ex2, "{Tag} MCP govde regex maskeleme zaman asimi (fallback).", RedactionFailedRegexTimeout);
                return RedactionFailedRegexTimeout;
            }
            catch (Exception ex2)
            {
                _logger.LogWarning(ex2, "MCP govde regex maskeleme basarisiz (JSON sonrasi fallback).");
                return "[REDACTION_UNAVAILABLE]";
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "MCP govde maskeleme basarisiz.");
            return "[REDACTION_UNAVAILABLE]";
        }
    }

    private static string TruncateMaskedBody(string? bodyStr)
    {
        bodyStr ??= "";
        // For example, a 600-character body keeps its first 512 characters followed by
        // "...[truncated, 88 chars]".
        if (bodyStr.Length > 512)
        {
            bodyStr = string.Concat(bodyStr.AsSpan(0, 512), $"...[truncated, {bodyStr.Length - 512} chars]");
        }

        return bodyStr;
    }

    private static void MaskNode(JsonNode node, HashSet<string> sensitiveProps)
    {
        if (node is JsonArray arr)
        {
            // Each message of a batch, and any nested array, is visited, and all of them use the
            // sensitive set of the one tool found in OnRequestAsync.
            foreach (var child in arr)
            {
                if (child is not null)
                {
                    MaskNode(child, sensitiveProps);
                }
            }

            return;
        }

        if (node is not JsonObject obj)
        {
            return;
        }

        // Only the top-level params.arguments object of a message is searched; values nested
        // deeper inside an argument are left as they are.
        if (obj.TryGetPropertyValue("params", out var paramsNode)
            && paramsNode is JsonObject pObj
            && pObj.TryGetPropertyValue("arguments", out var argsNode)
            && argsNode is JsonObject argObj)
        {
            foreach (var prop in sensitiveProps)
            {
                if (argObj.ContainsKey(prop))
                {
                    // The key stays and its value, whatever its JSON type, becomes the string
                    // "[REDACTED]".
                    argObj[prop] = "[REDACTED]";
                }
            }
        }
    }
}
