using System.Diagnostics;

namespace SoundMod;

/// <summary>PipeWire: every effect and the mic go to the "SoundMod" virtual sink. Discord mic = SoundMod.monitor</summary>
internal sealed class AudioEngine
{
    private readonly object _lock = new();
    private readonly List<Process> _playing = new();
    private string _mic = "@DEFAULT_SOURCE@";
    private int _micLoopId = -1;
    private int _hearSelfId = -1;
    public bool SpamMode { get; set; }

    public const string Cable = "SoundMod";

    public void EnsureRouting()
    {
        // The check is a substring match on the short sink list, so the sink is created only when
        // no listed line contains "SoundMod".
        if (!Pactl("list", "short", "sinks").Contains(Cable))
            Pactl("load-module", "module-null-sink",
                $"sink_name={Cable}",
                "sink_properties=device.description=SoundMod-Cable");

        // do not loop SoundMod monitor back to mic — only physical mic into SoundMod
        UnloadLoopbacksMatching($"source={Cable}.monitor");

        // Pactl returns an empty string on any failure, so this falls back to the
        // "@DEFAULT_SOURCE@" placeholder.
        _mic = Pactl("get-default-source").Trim();
        if (string.IsNullOrWhiteSpace(_mic))
            _mic = "@DEFAULT_SOURCE@";

        // Loopbacks stay loaded when the program exits, so those from the mic that an earlier run
        // (or call) left are unloaded and their ids forgotten before this run loads its own.
        UnloadLoopbacksMatching($"source={_mic} ");
        _micLoopId = _hearSelfId = -1;
        StartMicToCable();
    }

    private void StartMicToCable()
    {
        // If parsing fails, TryParse writes 0, and the "> 0" checks treat 0 as not loaded, so the
        // next call tries again.
        if (_micLoopId > 0)
            return;
        // load-module prints the new module index, which is kept so the loopback can be unloaded
        // later.
        _ = int.TryParse(
            Pactl("load-module", "module-loopback",
                $"source={_mic}", $"sink={Cable}", "latency_msec=40").Trim(),
            out _micLoopId);
    }

    private void StopMicToCable()
    {
        if (_micLoopId > 0)
        {
            Pactl("unload-module", _micLoopId.ToString());
            _micLoopId = -1;
        }
    }

    public void SetMicMuted(bool muted)
    {
        if (muted) StopMicToCable();
        else StartMicToCable();
    }

    public void SetHearSelf(bool on)
    {
        if (on && _hearSelfId <= 0)
        {
            _ = int.TryParse(
                Pactl("load-module", "module-loopback",
                    $"source={_mic}", "sink=@DEFAULT_SINK@", "latency_msec=40").Trim(),
                out _hearSelfId);
        }
        else if (!on && _hearSelfId > 0)
        {
            Pactl("unload-module", _hearSelfId.ToString());
            _hearSelfId = -1;
        }
    }

    /// <summary>
    /// Out-of-range input is clamped, so 200 is sent as "150%".
    /// </summary>
    public void SetCableVolume(int pct) =>
        Pactl("set-sink-volume", Cable, $"{Math.Clamp(pct, 0, 150)}%");

    public void SetMicVolume(int pct) =>
        Pactl("set-source-volume", _mic, $"{Math.Clamp(pct, 0, 150)}%");

    /// <summary>Each sound gets its own paplay (mixed by PipeWire), on the cable and locally. Unless SpamMode is on, earlier sounds are stopped first.</summary>
    public bool PlaySound(string file)
    {
        if (!File.Exists(file))
            return false;

        // _playing is only touched while holding _lock: here, in Stop, and through Spawn and
        // StopAllNoLock.
        lock (_lock)
        {
            if (!SpamMode)
                StopAllNoLock();
            // Spam mode stops no player, so those that have ended are disposed and dropped here.
            _playing.RemoveAll(p => { if (!p.HasExited) return false; p.Dispose(); return true; });

            // The non-short-circuit "|" always starts both players, and the result is true if
            // either one started.
            return Spawn("--device=" + Cable, file) | Spawn(file);
        }
    }

    private bool Spawn(params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo("/usr/bin/paplay")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            foreach (var a in args)
                psi.ArgumentList.Add(a);

            if (Process.Start(psi) is { } p)
            {
                _playing.Add(p);
                return true;
            }
        }
        catch { /* ignore */ }

        return false;
    }

    public void Stop()
    {
        lock (_lock)
            StopAllNoLock();
    }

    /// <summary>
    /// The caller must hold _lock.
    /// </summary>
    private void StopAllNoLock()
    {
        foreach (var p in _playing)
        {
            // Errors are swallowed per process, so one failing Kill does not stop the others from
            // being killed.
            try { if (!p.HasExited) p.Kill(entireProcessTree: true); }
            catch { /* ignore */ }
            p.Dispose();
        }

        _playing.Clear();
    }

    private void UnloadLoopbacksMatching(string needle)
    {
        foreach (var line in Pactl("list", "short", "modules").Split('\n'))
        {
            if (!line.Contains("module-loopback")) continue;
            if (!line.Contains(needle)) continue;
            // Each short module line is tab-separated with the module index first, and lines
            // without a numeric index are skipped.
            var id = line.Split('\t')[0];
            if (int.TryParse(id, out _))
                Pactl("unload-module", id);
        }
    }

    private static string Pactl(params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo("/usr/bin/pactl")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var a in args)
                psi.ArgumentList.Add(a);

            using var p = Process.Start(psi)!;
            // Stdout is read to the end before waiting, and the wait is capped at 4 seconds.
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(4000);
            return output;
        }
        catch
        {
            return "";
        }
    }
}
