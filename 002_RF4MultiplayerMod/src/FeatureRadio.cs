/*
 * Plays internet radio streams through a COM player object that lives on its own STA background
 * thread. Public methods run on any caller thread. They update shared state (station list, index,
 * playing flag and volume), show a toast and add a closure to a blocking command queue. The STA
 * thread creates the player once, then drains the queue, so every COM call runs on that one thread
 * in the order it was queued. Initialize must start the thread first; until then queued commands
 * wait.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace RF4MultiplayerMod;

internal static class FeatureRadio
{
    /// <summary>
    /// Guards _stations and the index writes made under it; readers clamp _index so a replaced,
    /// shorter list cannot be indexed past its end.
    /// </summary>
    private static readonly object _lock = new();
    private static List<ExtraRadioStation> _stations = new()
    {
        new ExtraRadioStation { Name = "Европа Плюс", Genre = "Поп / Хиты", Url = "https://ep128.hostingradio.ru:8030/ep128" },
        new ExtraRadioStation { Name = "Ретро FM", Genre = "Ретро 70-90х", Url = "https://retroserver.streamr.ru:8043/retro128" },
        new ExtraRadioStation { Name = "Дорожное Радио", Genre = "В дорогу / Шансон", Url = "https://dorognoe.hostingradio.ru/radio" },
        new ExtraRadioStation { Name = "Наше Радио", Genre = "Русский рок", Url = "https://nashe1.hostingradio.ru/nashe-128.mp3" },
        new ExtraRadioStation { Name = "Radio Record", Genre = "Электроника", Url = "https://radiorecord.hostingradio.ru/rr_main96.aacp" },
        new ExtraRadioStation { Name = "Релакс FM", Genre = "Спокойная", Url = "https://pub0101.101.ru:8443/stream/air/aac/64/200" },
        new ExtraRadioStation { Name = "Радио Шансон", Genre = "Шансон", Url = "https://chanson.hostingradio.ru:8041/chanson128.mp3" },
        new ExtraRadioStation { Name = "Авторадио", Genre = "Хиты", Url = "https://pub0302.101.ru:8443/stream/air/aac/64/100" },
    };

    public static bool IsPlaying => _playing;
    public static int Volume => _volume;
    public static int CurrentIndex => _index;
    public static string CurrentStationName
    {
        get
        {
            lock (_lock)
            {
                if (_stations.Count == 0) return "Нет станций";
                return _stations[Math.Clamp(_index, 0, _stations.Count - 1)].Name;
            }
        }
    }

    public static List<ExtraRadioStation> GetStationsSnapshot()
    {
        // Returns a copy, so callers can enumerate it without holding the lock while SetStations
        // swaps the list.
        lock (_lock) return new List<ExtraRadioStation>(_stations);
    }

    public static void SetStations(List<ExtraRadioStation> stations)
    {
        // Null or empty input is ignored and the current list is kept, so _stations is never
        // replaced by an empty list.
        if (stations == null || stations.Count == 0) return;
        lock (_lock)
        {
            _stations = new List<ExtraRadioStation>(stations);
            // An index past the new end falls back to the first station, and playback is not
            // restarted here.
            if (_index >= _stations.Count) _index = 0;
        }
    }

    private static int _index;
    private static bool _playing;
    private static bool _started;
    private static int _volume = 45;
    private static bool _featureEnabled = true;
    private static object? _wmp;
    /// <summary>
    /// Unbounded queue of COM work; the public methods add to it and StaLoop is its only consumer.
    /// </summary>
    private static readonly BlockingCollection<Action> _cmdQueue = new(new ConcurrentQueue<Action>());

    public static void Initialize(ModConfig cfg)
    {
        _featureEnabled = cfg.EnableRadio;
        _volume = Math.Clamp(cfg.RadioVolume, 0, 100);
        // _started lets the thread start at most once, while the enable flag and volume are
        // refreshed on every call.
        if (!_featureEnabled || _started) return;
        _started = true;
        var t = new Thread(StaLoop) { IsBackground = true, Name = "RF4MP_RadioSTA" };
        // The COM player object is used only from this single-threaded apartment thread;
        // IsBackground stops it from keeping the process alive.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    public static void Toggle()
    {
        if (!_featureEnabled) return;
        if (_playing) Stop(); else PlayCurrent();
    }

    public static void SelectStation(int index)
    {
        if (!_featureEnabled) return;
        lock (_lock)
        {
            if (_stations.Count == 0) return;
            // Wraps any int into range, negatives included: with 8 stations, -1 gives (-1 % 8 + 8)
            // % 8 = 7, and 9 gives 1.
            _index = (index % _stations.Count + _stations.Count) % _stations.Count;
        }
        PlayCurrent();
    }

    public static void NextStation() => SelectStation(_index + 1);
    public static void PrevStation() => SelectStation(_index - 1);

    public static void AdjustVolume(int delta)
    {
        if (!_featureEnabled) return;
        _volume = Math.Clamp(_volume + delta, 0, 100);
        // The local copy makes the closure carry this value rather than whatever _volume holds
        // when the STA thread runs it; for example, 98 + 5 is clamped to 100.
        int vol = _volume;
        _cmdQueue.Add(() => SetComVolume(vol));
        FeatureOverlayUI.ShowToast($"Радио громкость: {_volume}%", 4);
    }

    public static void PlayCurrent()
    {
        if (!_featureEnabled) return;
        ExtraRadioStation st;
        lock (_lock)
        {
            if (_stations.Count == 0) return;
            st = _stations[Math.Clamp(_index, 0, _stations.Count - 1)];
        }
        // The flag flips at once, before the stream starts, so Toggle follows the requested state.
        _playing = true;
        int vol = _volume;
        _cmdQueue.Add(() => StartComStream(st.Url, vol));
        FeatureOverlayUI.ShowToast($"Радио ВКЛ: {st.Name} ({_volume}%)", 4);
        ModLog.Info($"[Radio] Playing '{st.Name}' ({st.Url}) vol={_volume}%");
    }

    public static void Stop()
    {
        _playing = false;
        _cmdQueue.Add(StopComStream);
        FeatureOverlayUI.ShowToast("Радио ВЫКЛ", 4);
    }

    private static void StaLoop()
    {
        try
        {
            // Tries the versioned ProgID, then the generic one; if neither resolves, _wmp stays
            // null and every queued command does nothing.
            var wmpType = Type.GetTypeFromProgID("WMPlayer.OCX.7")
                       ?? Type.GetTypeFromProgID("WMPlayer.OCX");
            if (wmpType != null)
            {
                _wmp = Activator.CreateInstance(wmpType);
                dynamic wmp = _wmp;
                if (_wmp != null)
                {
                    // Each setting is tried separately, so one failure does not discard the
                    // player.
                    try { wmp.settings.autoStart = true; } catch { }
                    try { wmp.settings.volume = _volume; } catch { }
                }
            }
        }
        catch (Exception ex) { ModLog.Error("[Radio] WMPlayer COM init failed", ex); }

        // Blocks until a command arrives; the queue is never completed, so this loop keeps
        // running, and a throwing command is logged without ending it.
        foreach (var cmd in _cmdQueue.GetConsumingEnumerable())
        {
            try { cmd(); }
            catch (Exception ex) { ModLog.Error("[Radio] command failed", ex); }
        }
    }

    private static void StartComStream(string url, int vol)
    {
        if (_wmp == null) return;
        dynamic wmp = _wmp;
        // Volume is applied before the URL is set and play is called, so the stream starts at the
        // queued level.
        wmp.settings.volume = vol;
        wmp.URL = url;
        wmp.controls.play();
    }

    private static void StopComStream()
    {
        if (_wmp == null) return;
        dynamic wmp = _wmp;
        wmp.controls.stop();
        wmp.URL = "";
    }

    private static void SetComVolume(int vol)
    {
        if (_wmp == null) return;
        dynamic wmp = _wmp;
        wmp.settings.volume = vol;
    }
}
