using Microsoft.Extensions.Compliance.Classification;

using ModelContextProtocol.Server;

using PriroTec.Mcp.Logging.Extensions;

var builder = WebApplication.CreateBuilder(args);
// Sessions on, so that requests carry an Mcp-Session-Id (the transport is stateless by default).
builder.Services.AddMcpServer().WithHttpTransport(o => o.Stateless = false).WithTools<AccountTools>();
builder.Services.AddPriroTecMcpLogging(o =>
{
    o.ToolAssemblies.Add(typeof(AccountTools).Assembly);
    o.SensitiveClassifications.Add(SecretAttribute.Secret);
});

var app = builder.Build();
app.UseHttpLogging();
app.MapMcp("/mcp");
app.Run();

/// <summary>Marks a tool argument as secret; its value is logged as [REDACTED].</summary>
public sealed class SecretAttribute() : DataClassificationAttribute(Secret)
{
    /// <summary>The classification that the sample counts as sensitive.</summary>
    public static readonly DataClassification Secret = new("Sample", "Secret");
}

/// <summary>The sample's one tool class.</summary>
[McpServerToolType]
public sealed class AccountTools
{
    /// <summary>Answers whether the password is long enough to log in with.</summary>
    [McpServerTool(Name = "login")]
    public string Login(string user, [Secret] string password)
        => password.Length >= 8 ? $"{user} logged in." : $"{user}: password too short.";
}
