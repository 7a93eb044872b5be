// Stand-in for the plugin's licence server: it answers every registration and trial renewal with a refusal.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace LicenseServer.Stub;

/// <summary>
/// Builds the licence server stand-in.
/// </summary>
public static class LicenseServerStub
{
    /// <summary>
    /// Builds the server on the given address (e.g. http://127.0.0.1:0); after StartAsync, Urls holds the bound address.
    /// </summary>
    /// <param name="url">Address to listen on.</param>
    /// <returns>The web application, not started.</returns>
    public static WebApplication Build(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);

        var app = builder.Build();

        app.MapPost("/api/license/register", () => Results.Json(new
        {
            accepted = false,
            status = "BadSerialNumber",
            message = "The serial number is not valid."
        }));

        app.MapPost("/api/license/renew-trial", () => Results.Json(new
        {
            accepted = false,
            message = "The trial period can not be renewed."
        }));

        return app;
    }
}
