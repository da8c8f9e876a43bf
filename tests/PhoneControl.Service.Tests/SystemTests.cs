/*
 * Runs the system module end to end through a Pc host and a Phone client. Status readings are
 * compared with this machine's /proc/meminfo and a busy CPU, and the status stream is subscribed
 * and dropped. Power actions and sleep timers are scheduled, reported by events, cancelled or
 * fired, and Pc.StandInOutputAsync captures the ExitWindowsEx lines made when they fire.
 * Do-not-disturb is checked through the master mute and its mediaStop timer, and each area pins
 * the error code for an out-of-range or bad parameter.
 */
using System.Diagnostics;
using System.Text.Json;

namespace PhoneControl.Service.Tests;

public class SystemTests
{
    /// <summary>
    /// Reads a /proc/meminfo line such as "MemTotal: 16318412 kB", takes the number after the key
    /// and divides by 1024 with integer division, giving 15935 MB; it needs /proc to exist.
    /// </summary>
    private static long MemInfoMb(string key) =>
        long.Parse(File.ReadLines("/proc/meminfo").First(l => l.StartsWith(key + ":")).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) / 1024;

    [Fact]
    public async Task Status_ReportsThisMachine_AndStreamsWhileSubscribed()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();

        // Two seconds of busy spinning make sure the CPU reading taken next is above zero.
        var busyUntil = DateTime.UtcNow.AddSeconds(2);
        var busy = Task.Run(() => { while (DateTime.UtcNow < busyUntil) { } });
        await busy;
        var status = await phone.CallAsync("system.getStatus");
        Assert.True(status.Num("cpuPercent") > 0);
        // An exact match means the service must round MemTotal down to whole megabytes the same
        // way.
        Assert.Equal(MemInfoMb("MemTotal"), status.Num("ramTotalMb"));
        // Used memory is bounded by total minus available plus 200 MB of slack, since the two are
        // read at different moments.
        Assert.InRange(status.Num("ramUsedMb"), 1, MemInfoMb("MemTotal") - MemInfoMb("MemAvailable") + 200);

        await phone.CallAsync("system.subscribeStatus", new { intervalSec = 1 });
        Assert.True((await phone.EventAsync("system.status")).Num("ramUsedMb") > 0);
        await phone.CallAsync("system.unsubscribeStatus");
        // A 61-second interval is outside the accepted range.
        Assert.Equal(-32602, await phone.ErrorAsync("system.subscribeStatus", new { intervalSec = 61 }));
    }

    [Fact]
    public async Task LockAndSleep_Succeed()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();

        Assert.True((await phone.CallAsync("system.lock")).Flag("success"));
        Assert.True((await phone.CallAsync("system.sleep")).Flag("success"));
    }

    [Fact]
    public async Task PowerAction_IsScheduledReportedAndCancelled()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();

        Assert.Equal(10, (await phone.CallAsync("system.shutdown", new { delaySec = 10 })).Num("totalSec"));
        await phone.EventAsync("system.powerScheduled", p => p.Flag("active"));
        var action = await phone.CallAsync("system.getPowerAction");
        Assert.Equal(("shutdown", true), (action.Str("action"), action.Flag("active")));
        // Remaining time counts down from the 10 s total, so up to two seconds may have passed by
        // this read.
        Assert.InRange(action.Num("remainingSec"), 8, 10);

        await phone.CallAsync("system.cancelPowerAction");
        Assert.False((await phone.CallAsync("system.getPowerAction")).Flag("active"));
        // A cancel reports neither active nor fired, which tells it apart from an action that ran.
        await phone.EventAsync("system.powerScheduled", p => !p.Flag("active") && !p.Flag("fired"));
    }

    [Fact]
    public async Task PowerAction_FiresAfterItsDelay_AndTheDelayIsRangeChecked()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();

        var output = await Pc.StandInOutputAsync(async () =>
        {
            await phone.CallAsync("system.setSleepTimer", new { action = "shutdown", delaySec = 10 });
            // The one-second restart fires well before the ten-second sleep timer set just above.
            await phone.CallAsync("system.restart", new { delaySec = 1 });
            await phone.EventAsync("system.powerScheduled", p => p.Flag("fired"));
            // Once it has fired, the power action is no longer reported active.
            Assert.False((await phone.CallAsync("system.getPowerAction")).Flag("active"));
            await phone.CallAsync("system.shutdown");
            await phone.EventAsync("system.sleepTimer", p => p.Flag("fired"), seconds: 15);
        });
        // Forced (EWX_FORCE), with no reason code.
        Assert.Equal(["ExitWindowsEx(uFlags=0x6, dwReserved=0x0)", "ExitWindowsEx(uFlags=0x5, dwReserved=0x0)", "ExitWindowsEx(uFlags=0x5, dwReserved=0x0)"],
            output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l["stand-in user32: ".Length..]));
        // A 301-second delay is past the allowed power-action range.
        Assert.Equal(-32602, await phone.ErrorAsync("system.shutdown", new { delaySec = 301 }));
    }

    [Fact]
    public async Task SleepTimer_IsSetReportedAndCancelled_WithItsRulesChecked()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();

        await phone.CallAsync("system.setSleepTimer", new { action = "sleep", delaySec = 600 });
        var timer = await phone.CallAsync("system.getSleepTimer");
        Assert.Equal(("sleep", 600.0), (timer.Str("action"), timer.Num("totalSec")));
        // The 600 s timer counts down, so up to two seconds may have passed before this read.
        Assert.InRange(timer.Num("remainingSec"), 598, 600);
        await phone.CallAsync("system.cancelSleepTimer");
        Assert.False((await phone.CallAsync("system.getSleepTimer")).Flag("active"));
        await phone.EventAsync("system.sleepTimer", p => !p.Flag("active"));

        // A 5 s delay and an unknown action are both rejected as invalid parameters.
        Assert.Equal(-32602, await phone.ErrorAsync("system.setSleepTimer", new { action = "sleep", delaySec = 5 }));
        Assert.Equal(-32602, await phone.ErrorAsync("system.setSleepTimer", new { action = "reboot", delaySec = 60 }));
    }

    [Fact]
    public async Task SleepTimer_MediaStop_StopsThePlayingPlayersWhenItFires()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();
        await phone.CallAsync("media.getPlayers");

        await phone.CallAsync("system.setSleepTimer", new { action = "mediaStop", delaySec = 10 });
        await phone.EventAsync("system.sleepTimer", p => p.Flag("fired"), seconds: 15);
        var players = (await phone.CallAsync("media.getPlayers")).Items("players");
        // Assert.All passes only if no player is still playing, so any session playing before the
        // timer must have been stopped by mediaStop.
        Assert.All(players, p => Assert.NotEqual("playing", p.Str("state")));
    }

    [Fact]
    public async Task DoNotDisturb_MutesTheMaster_AndRunsItsSleepTimer()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();

        await phone.CallAsync("system.setDND", new { enabled = true, sleepTimerSec = 60 });
        await phone.EventAsync("system.dndChanged", p => p.Flag("enabled"));
        var dnd = await phone.CallAsync("system.getDND");
        Assert.True(dnd.Flag("enabled"));
        // Turning DND on with sleepTimerSec starts a sleep timer whose action is mediaStop.
        Assert.Equal("mediaStop", dnd.Get("sleepTimer").Str("action"));
        Assert.True((await phone.CallAsync("audio.getMasterVolume")).Flag("muted"));

        await phone.CallAsync("system.setDND", new { enabled = false });
        // Turning DND off unmutes the master and cancels its sleep timer.
        Assert.False((await phone.CallAsync("audio.getMasterVolume")).Flag("muted"));
        Assert.False((await phone.CallAsync("system.getDND")).Get("sleepTimer").Flag("active"));
        Assert.Equal(-32602, await phone.ErrorAsync("system.setDND", new { enabled = true, sleepTimerSec = 5 }));
    }

    [Fact]
    public async Task FindPC_Succeeds()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();

        Assert.True((await phone.CallAsync("system.findPC")).Flag("success"));
    }

    [Fact]
    public async Task Processes_ListTopNByRam_AndKill()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();

        var processes = (await phone.CallAsync("system.getProcesses", new { topN = 3, sortBy = "ram" })).Items("processes");
        Assert.Equal(3, processes.Length);
        var ram = processes.Select(p => p.Num("ramMb")).ToList();
        // Each ramMb must be no larger than the one before, which matches sortBy ram.
        Assert.Equal(ram.OrderDescending(), ram);

        // A sleep 60 child gives a process this test owns to kill; WaitForExit confirms it ended
        // within five seconds.
        using var child = Process.Start("sleep", "60");
        Assert.True((await phone.CallAsync("system.killProcess", new { pid = child.Id })).Flag("success"));
        Assert.True(child.WaitForExit(5000));
        // A pid that matches no process yields -32603, the JSON-RPC internal-error code, not an
        // invalid-params error.
        Assert.Equal(-32603, await phone.ErrorAsync("system.killProcess", new { pid = 999999 }));
    }
}
