/*
 * Runs the media module end to end. Each test starts a Pc host, connects a Phone client and reads
 * players through Players, which keys the media.getPlayers reply by id. Sessions are changed by
 * writing edited copies of Pc.StandIn to the host, then seen by asking again or by waiting for
 * media.playersChanged or media.seekFailed. Transport, seek and artwork checks call a method and
 * then ask again, and they pin the error codes for bad ids and parameters.
 */
using System.Text.Json;

namespace PhoneControl.Service.Tests;

public class MediaTests
{
    /// <summary>
    /// Calls media.getPlayers and keys the players array by each entry's id; ToDictionary throws on
    /// a repeated id, so every call also checks that ids are unique.
    /// </summary>
    private static async Task<Dictionary<string, JsonElement>> Players(Phone phone) =>
        (await phone.CallAsync("media.getPlayers")).Items("players").ToDictionary(p => p.Str("id")!);

    [Fact]
    public async Task Players_ListEverySession_WithPositionsThatRunWhilePlaying()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();

        var players = await Players(phone);
        // Assert.Equal compares the keys as a sequence, so this pins the order of the three ids
        // too; the second Radio.exe session is told apart by the #2 suffix.
        Assert.Equal(["Player.exe", "Radio.exe", "Radio.exe#2"], players.Keys);
        Assert.Equal(("One", "A", "playing", 200000.0), (players["Player.exe"].Str("title"), players["Player.exe"].Str("artist"),
            players["Player.exe"].Str("state"), players["Player.exe"].Num("durationMs")));
        Assert.Equal("paused", players["Radio.exe"].Str("state"));

        var before = players["Player.exe"].Num("positionMs");
        await Task.Delay(1200);
        // A 1200 ms wait should move a playing position by about that much; the 1000 to 2500
        // window absorbs jitter, e.g. 4000 before and 5300 after gives 1300.
        Assert.InRange((await Players(phone))["Player.exe"].Num("positionMs") - before, 1000, 2500);
        // The list is also pushed unasked; this waits for a media.playersChanged that carries all
        // three players.
        await phone.EventAsync("media.playersChanged", p => p.Items("players").Length == 3);

        // A second session of an app, listed before the first, gets an id of its own.
        pc.Write(Pc.StandIn.Replace("mediaSessions\": [", """mediaSessions": [ { "app": "Player.exe", "key": "new", "tracks": [ { "title": "New" } ] },"""));
        players = await Players(phone);
        // The old session keeps the plain Player.exe id and still plays One, while the inserted
        // one becomes Player.exe#2 though it now comes first, so ids follow sessions, not list
        // position.
        Assert.Equal(("One", "New"), (players["Player.exe"].Str("title"), players["Player.exe#2"].Str("title")));
    }

    [Fact]
    public async Task Players_GoneFromTheHost_StayStoppedForTheGrace_ThenGo()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();
        await Players(phone);

        // Dropping Pc.NewsLine removes one session from the host, which then shows up as a stale
        // Radio.exe entry in the stopped state.
        pc.Write(Pc.StandIn.Replace(Pc.NewsLine, ""));
        var stale = (await phone.EventAsync("media.playersChanged", p => p.Items("players").Any(x => x.Flag("stale"))))
            .Items("players").Single(x => x.Flag("stale"));
        Assert.Equal(("Radio.exe", "stopped"), (stale.Str("id"), stale.Str("state")));
        await phone.EventAsync("media.playersChanged", p => p.Items("players").Length == 2, seconds: 40);

        // A new session of that app takes no id that is still in use.
        pc.Write(Pc.StandIn);
        var players = await Players(phone);
        // Restoring the full text brings News back as Radio.exe#3, while Live keeps Radio.exe#2.
        Assert.Equal(("News", "Live"), (players["Radio.exe#3"].Str("title"), players["Radio.exe#2"].Str("title")));
    }

    [Fact]
    public async Task Transport_CommandsChangeTheStateAndTheTrack()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();
        await Players(phone);

        // Each command is checked against the state the previous one left, so the order pause,
        // play, stop matters.
        foreach (var (command, state) in new[] { ("pause", "paused"), ("play", "playing"), ("stop", "stopped") })
        {
            await phone.CallAsync("media." + command, new { id = "Player.exe" });
            Assert.Equal(state, (await Players(phone))["Player.exe"].Str("state"));
        }
        await phone.CallAsync("media.next", new { id = "Player.exe" });
        var player = (await Players(phone))["Player.exe"];
        Assert.Equal(("Two", 0.0), (player.Str("title"), player.Num("positionMs")));
        await phone.CallAsync("media.previous", new { id = "Player.exe" });
        Assert.Equal("One", (await Players(phone))["Player.exe"].Str("title"));

        // -32001 comes back for an id no player has; -32602, the JSON-RPC invalid-params code,
        // comes back for a call with no id.
        Assert.Equal(-32001, await phone.ErrorAsync("media.play", new { id = "Nope.exe" }));
        Assert.Equal(-32602, await phone.ErrorAsync("media.pause"));
    }

    [Fact]
    public async Task Seek_LandsAtTheAskedPosition()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();
        await Players(phone);

        await phone.CallAsync("media.setPosition", new { id = "Player.exe", positionMs = 60000 });
        // Read right away, the position sits at the asked 60000 ms, with up to a second allowed
        // for playback since the seek.
        Assert.InRange((await Players(phone))["Player.exe"].Num("positionMs"), 60000, 61000);
        await Task.Delay(3500); // the readback finds it there
        Assert.False((await Players(phone))["Player.exe"].Flag("seekBroken"));
    }

    [Fact]
    public async Task Seek_IgnoredByTheApp_IsReported_ThenGuardedUntilForced()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();
        await Players(phone);

        await phone.CallAsync("media.setPosition", new { id = "Radio.exe", positionMs = 300000 });
        GC.Collect(); // the program's server GC collects early; the readback must outlive it
        GC.WaitForPendingFinalizers();
        var failed = await phone.EventAsync("media.seekFailed", seconds: 8);
        // The event carries what was asked (300000) and where the player stayed (0), which is how
        // an ignored seek shows.
        Assert.Equal(("Radio.exe", 300000.0, 0.0), (failed.Str("id"), failed.Num("requestedMs"), failed.Num("actualMs")));
        Assert.True((await Players(phone))["Radio.exe"].Flag("seekBroken"));
        // Once flagged, an unforced seek is refused with -32002, and force = true gets it through.
        Assert.Equal(-32002, await phone.ErrorAsync("media.setPosition", new { id = "Radio.exe", positionMs = 1000 }));
        await phone.CallAsync("media.setPosition", new { id = "Radio.exe", positionMs = 1000, force = true });

        // Radio.exe#2 was never seeked here yet is refused too, so the guard covers other sessions
        // of the same app.
        Assert.Equal(-32002, await phone.ErrorAsync("media.setPosition", new { id = "Radio.exe#2", positionMs = 1000 }));
        Assert.Equal(-32602, await phone.ErrorAsync("media.setPosition", new { id = "Player.exe", positionMs = -1 }));
    }

    [Fact]
    public async Task Artwork_IsServedFromEachArtUri_AndTheTokenIsChecked()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();
        using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8765") };

        var players = await Players(phone);
        Assert.Equal(JsonValueKind.Null, players["Radio.exe"].Get("artUri").ValueKind);
        foreach (var id in new[] { "Player.exe", "Radio.exe#2" })
        {
            var uri = new Uri(players[id].Str("artUri")!);
            Assert.Equal(8765, uri.Port);
            var art = await http.GetAsync(uri.PathAndQuery);
            Assert.Equal("image/png", art.Content.Headers.ContentType?.MediaType);
            Assert.Equal(Pc.Art, await art.Content.ReadAsByteArrayAsync());
        }
        // Query starts with '?', so the first part after splitting on '&' keeps it, e.g.
        // "?t=x&v=1" gives "?t=x".
        var token = new Uri(players["Player.exe"].Str("artUri")!).Query.Split('&')[0];
        // A token from Player.exe's uri on a path with no art gives 404, while a wrong token gives
        // 403, so the two failures are told apart.
        Assert.Equal(404, (int)(await http.GetAsync("/art/Radio.exe" + token)).StatusCode);
        Assert.Equal(403, (int)(await http.GetAsync("/art/Player.exe?t=wrong")).StatusCode);
    }
}
