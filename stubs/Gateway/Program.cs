// Stand-in for the gateway server, for development and tests only.
// It serves what the on-premises agent calls (the SignalR hub, the data source API
// and the result upload) and lets a person drive the agent with curl (api/requests).
// Run it with: dotnet run --project stubs/Gateway   (http://localhost:5100, override with --urls)

using System;
using System.Text.Json.Serialization;
using Gateway;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    // appsettings.json (with the default Urls) is found wherever dotnet run is started from.
    ContentRootPath = AppContext.BaseDirectory,
});

// Results of file requests can be large.
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null);

builder.Services
    .AddSignalR(options =>
    {
        // The agent's client uses a 12 s server timeout, so the 15 s default is too slow.
        options.KeepAliveInterval = TimeSpan.FromSeconds(5);
        options.EnableDetailedErrors = true;
    })
    .AddJsonProtocol(options =>
    {
        // Send property names as written (Id, Type, DataSourceId, ...).
        options.PayloadSerializerOptions.PropertyNamingPolicy = null;
    });

// Answers for a person reading curl output: indented, without null fields.
builder.Services.ConfigureHttpJsonOptions(options =>
{
    options.SerializerOptions.WriteIndented = true;
    options.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
});

builder.Services.AddSingleton<AgentConnections>();
builder.Services.AddSingleton<DataSourceStore>();
builder.Services.AddSingleton<RequestTracker>();

WebApplication app = builder.Build();

app.MapHub<AgentHub>("/agenthub");
DataSourceEndpoints.Map(app);
RequestEndpoints.Map(app);

app.Run();
