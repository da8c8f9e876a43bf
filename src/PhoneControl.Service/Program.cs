/*
 * Builds the web host: a logger, the audio, media and system modules, and one router that all
 * three use. The host serves JSON-RPC over a WebSocket and artwork over HTTP. The system module
 * gets callbacks into media and audio, and the modules are disposed in reverse creation order when
 * the app stops.
 */
using PhoneControl.Service.Logging;
using PhoneControl.Service.Modules;
using PhoneControl.Service.Server;

namespace PhoneControl.Service;

public static class Program
{
    public static void Main(string[] args) => Build(args, "http://0.0.0.0:8765").Run();

    /// <summary>Creates the modules, joins them through one router and serves them on url.</summary>
    public static WebApplication Build(string[] args, string url)
    {
        var log = new FileLogger();
        var audio = new AudioModule(log);
        var media = new MediaModule(log);
        var system = new SystemModule(log, media.StopAllPlayingAsync, audio.SetMasterMuteAsync);
        var router = new MessageRouter(log, audio, media, system);
        // The router's constructor needs the modules, so their back-reference to it can only be
        // set afterwards.
        audio.Router = media.Router = system.Router = router;

        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(url);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        app.UseWebSockets();
        app.Map("/ws", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await router.ServeAsync(socket, context.RequestAborted);
        });
        app.MapGet("/art/{id}", async (string id, string? t) =>
        {
            // An artwork request must carry the media module's token as query parameter t; a
            // missing or wrong token gives 403, and an unknown id gives 404.
            if (t != media.ArtToken)
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            var art = await media.GetArtworkAsync(id);
            return art is { } a ? Results.Bytes(a.data, a.contentType) : Results.NotFound();
        });
        app.Lifetime.ApplicationStopped.Register(() =>
        {
            system.Dispose();
            media.Dispose();
            audio.Dispose();
        });
        log.Info($"PhoneControl.Service serving on {url}");
        return app;
    }
}
