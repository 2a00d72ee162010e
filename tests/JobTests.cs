/*
 * Checks the app's sound jobs against a running sound server. Each test calls Start to run Main's
 * start steps in a fresh config folder, sends page messages through Send as the window would, and
 * then reads pactl listings to see what the server holds. The tests expect a source named mic and
 * a sink named speakers. Loopbacks are matched by the start of their argument string, so the
 * constants must follow the argument order Program uses. Playback checks poll with Eventually,
 * because paplay streams appear and end after Send returns; volume and loopback checks read at
 * once.
 */
using Xunit;
using static SoundMod.Tests.App;

namespace SoundMod.Tests;

// Program's state is static, so these run one at a time, in this one class.
public class JobTests
{
    /// <summary>
    /// Loopbacks matches this text followed by a space. A loopback with "source=mic sink=SoundMod
    /// latency_msec=40" therefore counts too, which is why the first test compares module ids.
    /// </summary>
    private const string MicToCable = "source=mic sink=SoundMod";
    /// <summary>
    /// The hear-self loopback is found by this literal text, not by the sink it resolves to; the
    /// check on streams shows where its sound goes.
    /// </summary>
    private const string MicToSpeakers = "source=mic sink=@DEFAULT_SINK@";

    [Fact]
    public void StartMakesOneCableAndOneMicLoopback()
    {
        // These leftovers of an earlier run are loaded before Start. load-module prints the new
        // module id, and trimming it lets it compare with the id column that Loopbacks returns.
        var stale = new[]
        {
            Pactl("load-module", "module-loopback", "source=SoundMod.monitor", "sink=speakers").Trim(),
            Pactl("load-module", "module-loopback", "source=mic", "sink=SoundMod", "latency_msec=40").Trim(),
        };

        // A second Start must not add a second SoundMod sink or a second mic loopback.
        Start();
        Start();

        Assert.Single(Rows("sinks"), r => r[1] == "SoundMod");
        Assert.DoesNotContain(Rows("modules"), r => r[2].Contains("source=SoundMod.monitor"));
        var loop = Assert.Single(Loopbacks(MicToCable));
        // stale[1] matches MicToCable by prefix, so the one loopback left must have a new id.
        Assert.DoesNotContain(loop, stale);
    }

    [Fact]
    public void PlayReplacesOrAddsUpAndStopEndsAll()
    {
        Start();
        // With spam mode off, each play replaces the sound before it.
        Send("""{"cmd":"sm_set_param","key":"spamMode","value":"false"}""");
        // One sound plays as two streams, one on the cable and one on the speakers. They are
        // listed in the sorted order that Streams gives.
        var both = new List<string> { "SoundMod", "speakers" };

        Send("""{"cmd":"sm_play_sound","id":"s0"}""");
        Assert.True(Eventually(() => Streams("protocol-native.c").SequenceEqual(both)));
        // These are the ids of s0's streams, so the next check can see that s1 replaced them
        // instead of adding to them.
        var first = Rows("sink-inputs").Select(r => r[0]).ToList();
        Send("""{"cmd":"sm_play_sound","id":"s1"}""");
        Assert.True(Eventually(() => Streams("protocol-native.c").SequenceEqual(both)
                                     && !Rows("sink-inputs").Any(r => r[3] == "protocol-native.c" && first.Contains(r[0]))));

        Send("""{"cmd":"sm_set_param","key":"spamMode","value":"true"}""");
        Send("""{"cmd":"sm_play_sound","id":"s2"}""");
        // With spam mode on, s2 adds to s1: two streams plus two gives four.
        Assert.True(Eventually(() => Streams("protocol-native.c").Count == 4));

        Send("""{"cmd":"sm_stop"}""");
        Assert.True(Eventually(() => Streams("protocol-native.c").Count == 0));

        // An unknown id should start nothing. Eventually cannot prove that nothing appears, so the
        // test waits a fixed time and then looks.
        Send("""{"cmd":"sm_play_sound","id":"nope"}""");
        Thread.Sleep(500);
        Assert.Empty(Streams("protocol-native.c"));
    }

    [Fact]
    public void VolumesAreSetAndClamped()
    {
        Start();
        Send("""{"cmd":"sm_set_param","key":"vbVolume","value":"55"}""");
        Assert.Equal(new[] { 55 }, Percents(Pactl("get-sink-volume", "SoundMod")));
        Send("""{"cmd":"sm_set_param","key":"vbVolume","value":"200"}""");
        // 200 is clamped to 150. The text "loud" after it is refused, so the volume stays at 150.
        Assert.Equal(new[] { 150 }, Percents(Pactl("get-sink-volume", "SoundMod")));
        Send("""{"cmd":"sm_set_param","key":"vbVolume","value":"loud"}""");
        Assert.Equal(new[] { 150 }, Percents(Pactl("get-sink-volume", "SoundMod")));

        Send("""{"cmd":"sm_set_param","key":"micVolume","value":"40"}""");
        Assert.Equal(new[] { 40 }, Percents(Pactl("get-source-volume", "mic")));
    }

    [Fact]
    public void MuteAndHearSelfSwitchTheirLoopbacks()
    {
        Start();
        Send("""{"cmd":"sm_set_param","key":"micMuted","value":"true"}""");
        Assert.Empty(Loopbacks(MicToCable));
        Send("""{"cmd":"sm_set_param","key":"micMuted","value":"false"}""");
        Assert.Single(Loopbacks(MicToCable));

        Send("""{"cmd":"sm_set_param","key":"hearSelf","value":"true"}""");
        Assert.Single(Loopbacks(MicToSpeakers));
        // The mic-to-cable loopback plays into SoundMod. The stream that remains belongs to
        // hear-self, and it is on speakers only if that sink is the default.
        Assert.Equal(new[] { "speakers" }, Streams("module-loopback.c").Where(s => s != "SoundMod"));
        Send("""{"cmd":"sm_set_param","key":"hearSelf","value":"false"}""");
        Assert.Empty(Loopbacks(MicToSpeakers));
    }

    [Fact]
    public void SettingsAreSavedAndAppliedAtTheNextStart()
    {
        Start();
        // With nothing saved, the volumes fall back to the page's defaults.
        Assert.Equal(new[] { 80 }, Percents(Pactl("get-sink-volume", "SoundMod")));
        Assert.Equal(new[] { 70 }, Percents(Pactl("get-source-volume", "mic")));

        Send("""{"cmd":"sm_set_param","key":"vbVolume","value":"60"}""");
        Send("""{"cmd":"sm_set_param","key":"micMuted","value":"true"}""");
        Send("""{"cmd":"sm_set_setting","key":"notifications","value":"true"}""");
        // The file is read right after the sends, so each save must be written before Send
        // returns.
        var saved = Settings();
        Assert.Equal("60", saved["vbVolume"]);
        Assert.Equal("true", saved["micMuted"]);
        // Keys set through sm_set_setting are stored with an s_ prefix and never under the bare
        // key.
        Assert.Equal("true", saved["s_notifications"]);
        Assert.False(saved.ContainsKey("notifications"));

        // Start writes this text into a new config folder, so the 60 saved above is not carried
        // over.
        Start("""{"vbVolume":"33","micVolume":"25","micMuted":"true"}""");
        Assert.Equal(new[] { 33 }, Percents(Pactl("get-sink-volume", "SoundMod")));
        Assert.Equal(new[] { 25 }, Percents(Pactl("get-source-volume", "mic")));
        Assert.Empty(Loopbacks(MicToCable));
    }

    [Fact]
    public void AValueThatIsNotTextIsRefused()
    {
        Start();
        // The value is a JSON number, not a string. The volume keeps its default of 80, and
        // settings.json stays empty.
        Send("""{"cmd":"sm_set_param","key":"vbVolume","value":55}""");
        Assert.Equal(new[] { 80 }, Percents(Pactl("get-sink-volume", "SoundMod")));
        Assert.Empty(Settings());
    }
}
