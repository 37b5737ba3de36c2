using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.StaticFiles;
using Strategy.Core;
using Strategy.Hosting;

public class Program
{
    private static void Main(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        // The listen address defaults to port 17840 on the IPv6 any-address only when no "urls"
        // setting is supplied, so a command-line or config value takes precedence.
        if (builder.Configuration["urls"] == null)
        {
            builder.WebHost.UseUrls("http://[::]:17840");
        }
        WebApplication app = builder.Build();

        // Serve the WebAssembly game client from Web/
        string webRoot = Path.GetFullPath(builder.Configuration["web-root"] ?? Path.Combine(AppContext.BaseDirectory, "../Web"));
        // When the web root is missing, static serving is skipped and only the relay and its
        // endpoints run.
        if (Directory.Exists(webRoot))
        {
            PhysicalFileProvider provider = new PhysicalFileProvider(webRoot);
            FileExtensionContentTypeProvider contentTypes = new();
            // Browsers expect application/wasm for WebAssembly streaming compilation.
            contentTypes.Mappings[".wasm"] = "application/wasm";
            contentTypes.Mappings[".data"] = "application/octet-stream";
            // Default files must come before static files because it only rewrites "/" to
            // index.html, which the static file step then serves from the same provider.
            app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = provider });
            app.UseStaticFiles(new StaticFileOptions { FileProvider = provider, ContentTypeProvider = contentTypes });
        }
        // Routing runs here, after the static file steps, so a web root's index.html answers "/" before the relay's banner.
        app.UseRouting();

        // WebSocket middleware must be registered before the relay maps its socket endpoint.
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });

        RelayServer relay = new RelayServer();
        relay.Map(app);

        app.MapGet("/health", () => Results.Json(new { status = "ok", version = Rules.Version, contentSignature = ContentSignature.Value, rooms = relay.RoomCount }));
        app.MapGet("/", () => Results.Text("Strategy lockstep relay. Connect a game client to /ws. No unit simulation runs here."));
        app.Run();
    }
}
