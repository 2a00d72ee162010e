/*
 * Runs a desktop window whose web page sends JSON commands, hands each command to the audio
 * engine, and reports state back by sending JavaScript calls on an SMCallback object. At startup
 * it reads saved settings, sets up audio routing, applies the saved values to the engine and
 * collects sample sounds before loading the page. The initial state is sent only once: after a
 * fixed delay or on the first incoming message, whichever comes first. Parameters and
 * settings-panel toggles share one string dictionary, and the whole dictionary is rewritten to the
 * settings file after each change.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Photino.NET;

namespace SoundMod;

internal static class Program
{
    private static PhotinoWindow? _window;
    private static readonly AudioEngine Engine = new();
    /// <summary>
    /// Keys are "s0", "s1" and so on, assigned by LoadSampleSounds; each value holds the display
    /// name and the file path.
    /// </summary>
    private static readonly Dictionary<string, (string Name, string Path)> Sounds = new();
    /// <summary>
    /// Plain parameters are stored under their own names, while settings-panel toggles get an "s_"
    /// prefix.
    /// </summary>
    private static Dictionary<string, string> _settings = new();
    private static bool _initPushed;

    private static string SettingsDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoundMod");
    private static string SettingsFile => Path.Combine(SettingsDir, "settings.json");

    [STAThread]
    private static void Main(string[] args)
    {
        LoadSettings();
        // Routing runs before the saved values are applied, so volumes and loopbacks act on the
        // sink and mic that EnsureRouting chose.
        Engine.EnsureRouting();
        ApplySavedToEngine();
        LoadSampleSounds();

        _window = new PhotinoWindow()
            .SetTitle("SoundMod")
            .SetUseOsDefaultSize(false)
            .SetSize(1180, 760)
            .Center()
            .SetResizable(true)
            .RegisterWebMessageReceivedHandler(OnMessage)
            .Load("wwwroot/index.html");

        _ = Task.Run(async () =>
        {
            // After 900 ms the initial state is sent, unless a message from the page has already
            // sent it.
            await Task.Delay(900);
            PushInitialState();
        });

        // Blocks Main until the window closes.
        _window.WaitForClose();
    }

    private static void OnMessage(object? sender, string raw)
    {
        // A message proves the page is running, so the initial state is sent before the message is
        // handled.
        if (!_initPushed)
            PushInitialState();

        try
        {
            var msg = JsonNode.Parse(raw);
            // A missing "cmd" becomes "" and falls to the default case. Malformed JSON or a
            // non-string value throws and is only logged by the catch below.
            var cmd = msg?["cmd"]?.GetValue<string>() ?? "";

            switch (cmd)
            {
                case "sm_play_sound":
                {
                    var id = msg?["id"]?.GetValue<string>() ?? "";
                    // An unknown id is dropped without a reply to the page.
                    if (!Sounds.TryGetValue(id, out var snd))
                        break;
                    // True if at least one of the two paplay processes started.
                    var ok = Engine.PlaySound(snd.Path);
                    // JsonString turns text into a quoted, escaped JSON string literal so it can
                    // be embedded in the script.
                    Push($"SMCallback.setNowPlaying({JsonString(snd.Name)},{JsonString(ok ? "Playing via cable" : "Failed")},0,'','')");
                    break;
                }
                case "sm_stop":
                    Engine.Stop();
                    Push("SMCallback.onSoundStopped && SMCallback.onSoundStopped()");
                    break;

                case "sm_set_param":
                {
                    var key = msg?["key"]?.GetValue<string>() ?? "";
                    var val = msg?["value"]?.GetValue<string>() ?? "";
                    ApplyParam(key, val);
                    SaveSettings();
                    break;
                }

                case "sm_set_setting":
                {
                    // settings panel toggles
                    var key = msg?["key"]?.GetValue<string>() ?? "";
                    _settings["s_" + key] = msg?["value"]?.GetValue<string>() ?? "";
                    SaveSettings();
                    break;
                }

                default:
                    Console.WriteLine($"[msg] {cmd}");
                    break;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[msg-error] {ex.Message}");
        }
    }

    private static void ApplyParam(string key, string val)
    {
        switch (key)
        {
            // Non-numeric values skip the engine call, but they are still stored below.
            case "vbVolume":
                if (int.TryParse(val, out var vb))
                    Engine.SetCableVolume(vb);
                break;
            case "micVolume":
                if (int.TryParse(val, out var mv))
                    Engine.SetMicVolume(mv);
                break;
            case "micMuted":
                Engine.SetMicMuted(val == "true");
                break;
            case "hearSelf":
                Engine.SetHearSelf(val == "true");
                break;
            case "spamMode":
                Engine.SpamMode = val == "true";
                break;
        }

        // Stored even for unknown keys or unparsable values, so they persist and are sent back
        // unchanged on the next start.
        _settings[key] = val;
    }

    private static void ApplySavedToEngine()
    {
        // Volumes fall back to 80 and 70. Toggles are applied only when saved, so otherwise the
        // mic loopback from EnsureRouting stays on and hear-self stays off.
        if (_settings.TryGetValue("vbVolume", out var vb) && int.TryParse(vb, out var vbv))
            Engine.SetCableVolume(vbv);
        else
            Engine.SetCableVolume(80);

        if (_settings.TryGetValue("micVolume", out var mv) && int.TryParse(mv, out var mvv))
            Engine.SetMicVolume(mvv);
        else
            Engine.SetMicVolume(70);

        if (_settings.TryGetValue("micMuted", out var mm))
            Engine.SetMicMuted(mm == "true");

        if (_settings.TryGetValue("hearSelf", out var hs))
            Engine.SetHearSelf(hs == "true");

        if (_settings.TryGetValue("spamMode", out var sp))
            Engine.SpamMode = sp == "true";
    }

    private static void PushInitialState()
    {
        // The delayed task and the first message can get here at once, so the flag is swapped
        // atomically.
        if (Interlocked.Exchange(ref _initPushed, true))
            return;

        Push("SMCallback.setVersion('4.20.1 (linux preview)')");
        Push("SMCallback.setUser({name:'Linux Preview', initials:'L', hasNova:false, isLoggedIn:true})");

        // Durations are fixed values, not read from the files.
        var soundJson = string.Join(",", Sounds.Select(kv =>
            $"{{id:{JsonString(kv.Key)},name:{JsonString(kv.Value.Name)},duration:'0:01',durationSec:1}}"));
        Push($"SMCallback.setSounds([{soundJson}])");

        string Get(string key, string def) =>
            _settings.TryGetValue(key, out var v) ? v : def;

        // Each boolean becomes a literal true or false, and any stored string other than "true"
        // gives false.
        Push($"SMCallback.applyParams({{" +
             $"vbVolume:{Get("vbVolume", "80")}," +
             $"micVolume:{Get("micVolume", "70")}," +
             $"hearSelf:{(Get("hearSelf", "false") == "true" ? "true" : "false")}," +
             $"spamMode:{(Get("spamMode", "false") == "true" ? "true" : "false")}," +
             $"micMuted:{(Get("micMuted", "false") == "true" ? "true" : "false")}" +
             $"}})");
    }

    private static void LoadSampleSounds()
    {
        var samples = new[] { "Front_Center", "Front_Left", "Front_Right", "Rear_Center", "Side_Left", "Side_Right" };
        foreach (var name in samples)
        {
            var path = Path.Combine("/usr/share/sounds/alsa", name + ".wav");
            if (File.Exists(path))
                Sounds["s" + Sounds.Count] = (name.Replace('_', ' '), path);
        }
    }

    private static void LoadSettings()
    {
        try
        {
            // A missing file keeps the empty dictionary. A JSON null gives a new one, and
            // unreadable or non-string content resets it in the catch.
            if (File.Exists(SettingsFile))
                _settings = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsFile)) ?? new();
        }
        catch
        {
            _settings = new();
        }
    }

    private static void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(SettingsDir);
            // Errors are swallowed, so a failed write loses only the unsaved changes.
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(_settings));
        }
        catch { /* ignore */ }
    }

    private static string JsonString(string s) => JsonSerializer.Serialize(s);

    private static void Push(string js)
    {
        try
        {
            // Nothing is sent before the window exists, and send errors are ignored.
            _window?.SendWebMessage(js);
        }
        catch { /* ignore */ }
    }
}
