using System.Collections.Generic;
using System.Reflection;

using Microsoft.Extensions.Compliance.Classification;

namespace PriroTec.Mcp.Logging;

/// <summary>
/// Read once when the interceptor is constructed, so changes to these collections after that point
/// have no effect on masking.
/// </summary>
public sealed class McpLoggingOptions
{
    /// <summary>Tool sınıfları taranacak assembly'ler.</summary>
    public IList<Assembly> ToolAssemblies { get; } = new List<Assembly>();

    /// <summary>Hangi sınıflandırmaları sensitive sayacağımız. Boşsa maskeleme devre dışı.</summary>
    public ISet<DataClassification> SensitiveClassifications { get; } = new HashSet<DataClassification>();

    /// <summary>
    /// Varsayılan kapalı. <c>true</c> ise, hata haricinde başarılı MCP isteklerinde de maskelenmiş request body log'lanır.
    /// </summary>
    public bool AlwaysLogMaskedRequestBody { get; set; }

    /// <summary>
    /// İsteğe bağlı özel maskeleme. Verilirse <c>SensitivePatternMasker.Mask</c> yerine bu metodu çağırır.
    /// Örn: <c>static body => "[REDACTED]"</c> — tam body maskeleme.
    /// </summary>
    public Func<string, string>? CustomBodyMask { get; set; }
}
