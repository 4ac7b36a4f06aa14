/*
 * Registers the logging options, the pattern masker and the MCP interceptor, and turns on ASP.NET
 * Core HTTP logging with that interceptor attached. The caller must still add the HTTP logging
 * middleware to the request pipeline, or the interceptor never runs.
 */
using PriroTec.Mcp.Logging;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

using RedWood.Core.Compliance.Masking;

namespace PriroTec.Mcp.Logging.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// MCP HTTP log zenginleştirme + hassas tool parametre maskeleme interceptor'ını kaydeder.
    /// <c>UseHttpLogging()</c> pipeline'a ayrıca eklenmelidir.
    /// </summary>
    public static IServiceCollection AddPriroTecMcpLogging(this IServiceCollection services, Action<McpLoggingOptions>? configure = null)
    {
        if (configure is not null)
        {
            services.Configure(configure);
        }
        else
        {
            services.Configure<McpLoggingOptions>(static _ => { });
        }
        // TryAdd keeps any masker or interceptor the application registered before this call,
        // instead of adding a second one.
        services.TryAddSingleton<SensitivePatternMasker>();
        services.TryAddSingleton<McpSensitiveToolInterceptor>();
        services.AddHttpLogging();
        services.AddHttpLoggingInterceptor<McpSensitiveToolInterceptor>();
        return services;
    }
}
