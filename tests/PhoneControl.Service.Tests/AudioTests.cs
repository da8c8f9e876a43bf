using System.Diagnostics;
using System.Text.Json;

namespace PhoneControl.Service.Tests;

public class AudioTests
{
    /// <summary>
    /// Mixer ids are the session's process id as a string, while the routing methods take pid as a
    /// number (Pc.Pid).
    /// </summary>
    private static readonly string Pid = Pc.Pid.ToString();

    /// <summary>
    /// Output devices keyed by id, so a test can look up spk or hdmi without relying on list order.
    /// </summary>
    private static async Task<Dictionary<string, JsonElement>> Outputs(Phone phone) =>
        (await phone.CallAsync("audio.getOutputDevices")).Items("devices").ToDictionary(d => d.Str("id")!);

    private static async Task<JsonElement> Mixer(Phone phone) =>
        Assert.Single((await phone.CallAsync("audio.getMixers")).Items("mixers"));

    [Fact]
    public async Task MasterVolume_SetAdjustAndMute_ApplyMasterTimesBaseToEveryOutput()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();

        // Each output plays at master times its own base: 0.5 × 0.5 = 0.25 for spk and 0.5 × 0.8 =
        // 0.4 for hdmi.
        await phone.CallAsync("audio.setMasterVolume", new { value = 0.5 });
        Assert.Equal(0.5, (await phone.CallAsync("audio.getMasterVolume")).Num("volume"), 3);
        var outputs = await Outputs(phone);
        Assert.Equal(0.25, outputs["spk"].Num("volume"), 3);
        Assert.Equal(0.4, outputs["hdmi"].Num("volume"), 3);

        // Adjust adds the delta to the master and answers the new value: 0.5 + 0.25 = 0.75, so
        // hdmi becomes 0.75 × 0.8 = 0.6.
        Assert.Equal(0.75, (await phone.CallAsync("audio.adjustMasterVolume", new { delta = 0.25 })).Num("volume"), 3);
        Assert.Equal(0.6, (await Outputs(phone))["hdmi"].Num("volume"), 3);

        await phone.CallAsync("audio.setMuted", new { muted = true });
        Assert.True((await phone.CallAsync("audio.getMasterVolume")).Flag("muted"));
        // Muting shows every output as muted at volume 0, yet the kept file below still holds the
        // master value 0.75 beside muted true.
        Assert.All((await Outputs(phone)).Values, d => Assert.True(d.Flag("muted") && d.Num("volume") == 0));
        // XDG_CONFIG_HOME points at pc.Dir (see Pc), so the master state is kept under its
        // PhoneControl folder; the exact JSON text is compared.
        var kept = File.ReadAllText(Path.Combine(pc.Dir, "PhoneControl", "master_volume.json"));
        Assert.Equal("{\"value\":0.75,\"muted\":true}", kept);
    }

    [Fact]
    public async Task MasterVolume_SetClearsMute_AdjustClamps_AndRangesAreChecked()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();

        await phone.CallAsync("audio.setMuted", new { muted = true });
        // Setting a volume ends the mute, both in the answer and on the outputs.
        Assert.False((await phone.CallAsync("audio.setMasterVolume", new { value = 0.9 })).Flag("muted"));
        Assert.False((await Outputs(phone))["spk"].Flag("muted"));
        // Adjusting clamps to 0..1: 0.9 + 0.5 gives 1.0, and once -1 has brought it to 0, a
        // further -0.5 stays at 0.0.
        Assert.Equal(1.0, (await phone.CallAsync("audio.adjustMasterVolume", new { delta = 0.5 })).Num("volume"), 3);
        await phone.CallAsync("audio.adjustMasterVolume", new { delta = -1 });
        Assert.Equal(0.0, (await phone.CallAsync("audio.adjustMasterVolume", new { delta = -0.5 })).Num("volume"), 3);

        // A value of 1.5, a delta of 1.5 and a missing muted parameter are all invalid params
        // (-32602), while a delta of -1 was accepted above.
        Assert.Equal(-32602, await phone.ErrorAsync("audio.setMasterVolume", new { value = 1.5 }));
        Assert.Equal(-32602, await phone.ErrorAsync("audio.adjustMasterVolume", new { delta = 1.5 }));
        Assert.Equal(-32602, await phone.ErrorAsync("audio.setMuted"));
    }

    [Fact]
    public async Task Mixers_ListSetVolumeAndMute_AndPushChangesOfTheHost()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();

        var mixer = await Mixer(phone);
        Assert.Equal(Pid, mixer.Str("id"));
        Assert.Equal(Process.GetCurrentProcess().ProcessName + ".exe", mixer.Str("name"));
        Assert.True(mixer.Flag("active"));
        Assert.Equal("spk", mixer.Str("deviceId"));

        await phone.CallAsync("audio.setMixerVolume", new { id = Pid, value = 0.4 });
        await phone.CallAsync("audio.setMixerMuted", new { id = Pid, muted = true });
        mixer = await Mixer(phone);
        Assert.Equal(0.4, mixer.Num("volume"), 3);
        Assert.True(mixer.Flag("muted"));

        // Only the session line has volume 1.0 together with peak 0.3 (the mic has peak 0.25), so
        // this sets the session volume to 0.7 and the service pushes mixersChanged without any
        // call from the phone.
        pc.Write(Pc.StandIn.Replace("\"volume\": 1.0, \"peak\": 0.3", "\"volume\": 0.7, \"peak\": 0.3"));
        await phone.EventAsync("audio.mixersChanged", p => Math.Abs(p.Items("mixers")[0].Num("volume") - 0.7) < 0.001);
        // An unknown mixer id gives -32001, the code these tests expect for anything not found.
        Assert.Equal(-32001, await phone.ErrorAsync("audio.setMixerVolume", new { id = "999999", value = 0.5 }));
    }

    [Fact]
    public async Task Devices_ListAndSetDefaults_PushDeviceAndMasterEvents()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();

        var outputs = await phone.CallAsync("audio.getOutputDevices");
        Assert.Equal(["spk", "hdmi"], outputs.Items("devices").Select(d => d.Str("id")));
        Assert.Equal("spk", outputs.Str("currentDefaultId"));
        var inputs = await phone.CallAsync("audio.getInputDevices");
        Assert.Equal("mic", Assert.Single(inputs.Items("devices")).Str("id"));

        // Setting a default pushes the device list with the new currentDefaultId; EventAsync waits
        // up to five seconds for it.
        await phone.CallAsync("audio.setDefaultOutputDevice", new { id = "hdmi" });
        await phone.EventAsync("audio.outputDevicesChanged", p => p.Str("currentDefaultId") == "hdmi");
        Assert.True((await Outputs(phone))["hdmi"].Flag("isDefault"));
        await phone.CallAsync("audio.setDefaultInputDevice", new { id = "mic" });
        await phone.EventAsync("audio.inputDevicesChanged", p => p.Str("currentDefaultId") == "mic");

        // With hdmi now the default output, the event's volume is 0.4, that is master 0.5 times
        // hdmi's base 0.8, not the 0.5 that was set.
        await phone.CallAsync("audio.setMasterVolume", new { value = 0.5 });
        await phone.EventAsync("audio.masterVolumeChanged", p => Math.Abs(p.Num("volume") - 0.4) < 0.001);
    }

    [Fact]
    public async Task Devices_UnpluggedAndPluggedInTheHost_ChangeTheList_AndUnknownIdsFail()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();

        // Removing HdmiLine, newline included, unplugs hdmi and leaves valid JSON; writing the
        // full text again plugs it back in.
        pc.Write(Pc.StandIn.Replace(Pc.HdmiLine, ""));
        await phone.EventAsync("audio.outputDevicesChanged", p => p.Items("devices").Length == 1);
        // Ids of an absent device fail with -32001 for both flows.
        Assert.Equal(-32001, await phone.ErrorAsync("audio.setDefaultOutputDevice", new { id = "hdmi" }));
        Assert.Equal(-32001, await phone.ErrorAsync("audio.setDefaultInputDevice", new { id = "nope" }));

        pc.Write(Pc.StandIn);
        await phone.EventAsync("audio.outputDevicesChanged", p => p.Items("devices").Length == 2);
    }

    [Fact]
    public async Task DeviceVolume_SetsTheBaseThatMasterScales_AndMutes()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();

        // setDeviceVolume sets the device's base, not what it plays at: 0.5 × 0.6 = 0.3, and with
        // master 1.0 the output shows the base 0.6.
        await phone.CallAsync("audio.setMasterVolume", new { value = 0.5 });
        await phone.CallAsync("audio.setDeviceVolume", new { id = "hdmi", value = 0.6 });
        Assert.Equal(0.3, (await Outputs(phone))["hdmi"].Num("volume"), 3);
        await phone.CallAsync("audio.setMasterVolume", new { value = 1.0 });
        Assert.Equal(0.6, (await Outputs(phone))["hdmi"].Num("volume"), 3);

        await phone.CallAsync("audio.setDeviceMuted", new { id = "hdmi", muted = true });
        Assert.True((await Outputs(phone))["hdmi"].Flag("muted"));
        Assert.Equal(-32001, await phone.ErrorAsync("audio.setDeviceVolume", new { id = "nope", value = 0.5 }));
    }

    [Fact]
    public async Task AppRouting_SetGetAndClearPerFlow()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();

        // Without a flow the routing is for render; the capture routing is kept apart.
        await phone.CallAsync("audio.setAppDevice", new { pid = Pc.Pid, deviceId = "hdmi" });
        await phone.CallAsync("audio.setAppDevice", new { pid = Pc.Pid, deviceId = "mic", flow = "capture" });
        Assert.Equal("hdmi", (await phone.CallAsync("audio.getAppDevice", new { pid = Pc.Pid })).Str("routedDeviceId"));
        Assert.Equal("mic", (await phone.CallAsync("audio.getAppDevice", new { pid = Pc.Pid, flow = "capture" })).Str("routedDeviceId"));
        var app = Assert.Single((await phone.CallAsync("audio.getAppDevices")).Items("apps"));
        // getAppDevices gives the session's own endpoint spk beside its routing hdmi.
        Assert.Equal(("spk", "hdmi"), (app.Str("deviceId"), app.Str("routedDeviceId")));

        // Clearing without a flow clears only render: Str gives null for the JSON null, and the
        // capture routing to mic stays.
        await phone.CallAsync("audio.clearAppDevice", new { pid = Pc.Pid });
        Assert.Null((await phone.CallAsync("audio.getAppDevice", new { pid = Pc.Pid })).Str("routedDeviceId"));
        Assert.Equal("mic", (await phone.CallAsync("audio.getAppDevice", new { pid = Pc.Pid, flow = "capture" })).Str("routedDeviceId"));
    }

    [Fact]
    public async Task AppRouting_RejectsSystemPids_UnknownDevicesAndFlows()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();

        // Pids 4 and 0 are refused as invalid params; an unknown device is not found, and an
        // unknown flow gives -32603 rather than -32602.
        Assert.Equal(-32602, await phone.ErrorAsync("audio.setAppDevice", new { pid = 4, deviceId = "hdmi" }));
        Assert.Equal(-32602, await phone.ErrorAsync("audio.getAppDevice", new { pid = 0 }));
        Assert.Equal(-32001, await phone.ErrorAsync("audio.setAppDevice", new { pid = Pc.Pid, deviceId = "nope" }));
        Assert.Equal(-32603, await phone.ErrorAsync("audio.setAppDevice", new { pid = Pc.Pid, deviceId = "hdmi", flow = "both" }));
    }

    [Fact]
    public async Task InputLevel_StreamsToTheSubscriberAlone_UntilUnsubscribed()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();
        await using var other = await Phone.ConnectAsync();

        await phone.CallAsync("audio.subscribeInputLevel", new { id = "mic" });
        var level = await phone.EventAsync("audio.inputLevel");
        Assert.Equal(("mic", 0.25), (level.Str("id"), Math.Round(level.Num("value"), 3)));
        Assert.False(other.HasEvent("audio.inputLevel"));

        await phone.CallAsync("audio.unsubscribeInputLevel", new { id = "mic" });
        // The first pause lets levels already on their way arrive before the events are cleared;
        // the second checks that none follow.
        await Task.Delay(300);
        phone.ClearEvents();
        await Task.Delay(600);
        Assert.False(phone.HasEvent("audio.inputLevel"));
        Assert.Equal(-32001, await phone.ErrorAsync("audio.subscribeInputLevel", new { id = "nope" }));
    }

    [Fact]
    public async Task Presets_SaveApplyListAndDelete()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();

        // Waiting for mixersChanged with 0.2 makes sure the mixer change took hold before the
        // preset is saved.
        await phone.CallAsync("audio.setMasterVolume", new { value = 0.3 });
        await phone.CallAsync("audio.setMixerVolume", new { id = Pid, value = 0.2 });
        await phone.EventAsync("audio.mixersChanged", p => Math.Abs(p.Items("mixers")[0].Num("volume") - 0.2) < 0.001);
        await phone.CallAsync("audio.savePreset", new { name = "night" });
        Assert.Equal("night", Assert.Single((await phone.CallAsync("audio.listPresets")).Items("presets")).GetString());

        await phone.CallAsync("audio.setMasterVolume", new { value = 0.9 });
        await phone.CallAsync("audio.setMixerVolume", new { id = Pid, value = 0.8 });
        // Applying puts back both the master 0.3 and the mixer 0.2 over the later 0.9 and 0.8.
        await phone.CallAsync("audio.applyPreset", new { name = "night" });
        Assert.Equal(0.3, (await phone.CallAsync("audio.getMasterVolume")).Num("volume"), 3);
        Assert.Equal(0.2, (await Mixer(phone)).Num("volume"), 3);

        await phone.CallAsync("audio.deletePreset", new { name = "night" });
        Assert.Empty((await phone.CallAsync("audio.listPresets")).Items("presets"));
        // An unknown preset name is invalid params for apply and delete alike.
        Assert.Equal(-32602, await phone.ErrorAsync("audio.applyPreset", new { name = "night" }));
        Assert.Equal(-32602, await phone.ErrorAsync("audio.deletePreset", new { name = "night" }));

        // A preset of an earlier run routes an app before any routing call of this one.
        File.WriteAllText(Path.Combine(pc.Dir, "PhoneControl", "presets.json"),
            $$"""{ "day": { "Name": "day", "MasterValue": 0.5, "AppRouting": { "{{Pid}}": "hdmi" } } }""");
        // The preset written while the service runs is found at apply time, and its AppRouting
        // maps the pid, as text, to a device id.
        await phone.CallAsync("audio.applyPreset", new { name = "day" });
        Assert.Equal("hdmi", (await phone.CallAsync("audio.getAppDevice", new { pid = Pc.Pid })).Str("routedDeviceId"));
    }
}
