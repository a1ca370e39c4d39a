/*
 * Runs proximity voice chat over winmm. A capture thread records 16 kHz mono 16-bit frames and
 * measures each frame's peak to drive a level meter, a smoothed gain and a voice-activity flag; it
 * then encodes the frame as mu-law and sends it through the client. Incoming mu-law frames are
 * filtered by per-player mutes, faded by distance, decoded to PCM and queued for a playback thread
 * that feeds waveOut buffers. UI calls flip volatile flags that both threads read on each pass,
 * and device switches only set reopen flags that the owning thread acts on. Initialize must run
 * first. Device choice, volume, activation mode and muted names persist in a key=value ini file.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace RF4MultiplayerMod;

/// <summary>
/// Проксимити-чат: перехват микрофона через waveIn + VAD + AGC + Лимит входящей очереди
/// </summary>
internal static class FeatureVoiceChat
{
    private const int SampleRate = 16000;
    /// <summary>
    /// 640 samples at 16000 Hz is 40 ms of audio, and each capture buffer holds exactly one such
    /// frame.
    /// </summary>
    private const int FrameSamples = 640;
    /// <summary>
    /// Two bytes per 16-bit mono sample gives 1280 bytes per capture buffer.
    /// </summary>
    private const int FrameBytes = FrameSamples * 2;
    /// <summary>
    /// Several capture buffers stay queued with the driver, so recording continues while the loop
    /// drains the finished ones.
    /// </summary>
    private const int InBufferCount = 6;
    /// <summary>
    /// Each playback buffer is a fixed 4096-byte block that PlaybackLoop reuses for the whole life
    /// of the thread.
    /// </summary>
    private const int OutBufferCount = 10;
    internal const int WAVE_MAPPER = -1;
    /// <summary>
    /// Passed to waveInOpen and waveOutOpen so the driver signals the loop's AutoResetEvent when a
    /// buffer completes, letting the loops wait on that event instead of using a callback.
    /// </summary>
    private const int CALLBACK_EVENT = 0x0005_0000;
    /// <summary>
    /// The driver sets this bit in WAVEHDR.dwFlags when a buffer is finished; both loops test it
    /// before touching a buffer, and the capture loop clears it before re-queuing.
    /// </summary>
    internal const uint WHDR_DONE = 0x0000_0001;

    /// <summary>
    /// Stays null until Initialize assigns it, so code that runs before Initialize must not use it.
    /// </summary>
    private static MultiplayerClient _client = null!;
    private static bool _enabled;
    /// <summary>
    /// Written by the UI thread and read by the capture thread and the incoming-voice handler,
    /// hence volatile.
    /// </summary>
    private static volatile bool _muted;

    private static string _voiceIniPath = "";
    private static int _volumePct = 95;
    private static int _inDeviceId = -1; // -1 по умолчанию!
    private static int _outDeviceId = -1; // -1 по умолчанию!
    
    private static List<string> _inDevices = new();
    private static List<string> _outDevices = new();
    
    /// <summary>
    /// Smoothed microphone gain, written only by the capture thread and carried across frames; it
    /// starts at 2x until a loud enough frame updates it.
    /// </summary>
    private static float _agcGain = 2.0f;

    private static volatile bool _pttHeld;
    private static volatile bool _voiceActivationMode;
    private static volatile bool _echoTestMode;
    /// <summary>
    /// The Cycle methods set these and the owning audio thread clears them when it closes the
    /// device and opens it again.
    /// </summary>
    private static volatile bool _reopenInput;
    private static volatile bool _reopenOutput;
    /// <summary>
    /// 0..100 meter value that the capture thread publishes; it is reset to 0 whenever capture
    /// closes.
    /// </summary>
    private static volatile int _micLevelPct;
    private static volatile bool _vadSpeaking;
    
    /// <summary>
    /// Counts silent-mic warnings shown so far; at most two are shown, and CycleInputDevice resets
    /// it so a new device can warn again.
    /// </summary>
    private static int _silentFramesWarned;

    /// <summary>
    /// PCM frames waiting for playback, filled by both echo test and incoming voice;
    /// EnqueueDecodedPlayback drops the oldest entries to keep it near 16.
    /// </summary>
    private static readonly ConcurrentQueue<byte[]> _playQueue = new();
    /// <summary>
    /// Keyed by sender id, holding the last distance and UTC time a frame was heard;
    /// GetActiveSpeakers prunes entries older than 800 ms.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (float DistMeters, DateTime Ts)> _activeSpeakers = new();

    /// <summary>
    /// Names are matched case-insensitively and are the only mutes written to the ini file; id
    /// mutes below use exact matching and last only for the session.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> _mutedPlayerNames = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, byte> _mutedPlayerIds = new(StringComparer.Ordinal);
    
    private static long _txPacketCount;
    private static long _rxPacketCount;

    public static bool IsEnabled => _enabled;
    public static bool IsMuted => _muted;
    /// <summary>
    /// Counts only name mutes, so a player muted by id alone is not included.
    /// </summary>
    public static int MutedPlayerCount => _mutedPlayerNames.Count;
    
    public static bool IsVoiceActivation => _voiceActivationMode;
    public static bool IsEchoTest => _echoTestMode;
    
    /// <summary>
    /// Mirrors the shouldSend condition in CaptureLoop; echo test counts as talking even though
    /// echo alone is never sent to the network.
    /// </summary>
    public static bool IsTalking => _enabled && !_muted && (_pttHeld || _echoTestMode || (_voiceActivationMode && _vadSpeaking));
    public static int VolumePct => _volumePct;
    public static int MicLevelPct => _micLevelPct;
    
    /// <summary>
    /// Any index outside the current list, including -1 or an index left over after the list
    /// shrank, shows the default-device label.
    /// </summary>
    public static string CurrentInputDeviceName => _inDeviceId >= 0 && _inDeviceId < _inDevices.Count ? _inDevices[_inDeviceId] : "По умолчанию (Windows)";
    public static string CurrentOutputDeviceName => _outDeviceId >= 0 && _outDeviceId < _outDevices.Count ? _outDevices[_outDeviceId] : "По умолчанию (Windows)";

    public static void Initialize(ModConfig cfg, MultiplayerClient client, string baseDir)
    {
        // The volume from config is clamped first; LoadVoiceSettings may then overwrite it with
        // the saved value.
        _enabled = cfg.EnableVoiceChat;
        _volumePct = Math.Clamp(cfg.VoiceVolume, 10, 100);
        _client = client;
        _voiceIniPath = Path.Combine(baseDir, "rf4_mp_voice.ini");

        // A disabled feature starts no threads and no event subscription, so every other method
        // then works only on in-memory state.
        if (!_enabled)
            return;

        // Devices must be listed before loading settings, because LoadVoiceSettings accepts a
        // saved device index only if it falls inside the freshly built lists.
        RefreshDevices();
        LoadVoiceSettings();

        _client.OnVoiceReceived += HandleIncomingVoice;

        // Both loops run forever; background threads do not keep the process alive when it exits.
        new Thread(CaptureLoop) { IsBackground = true, Name = "RF4MP_VoiceCapture" }.Start();
        new Thread(PlaybackLoop) { IsBackground = true, Name = "RF4MP_VoicePlay" }.Start();

        ModLog.Info($"[Voice] v31 Wideband 16kHz ready | In='{CurrentInputDeviceName}' ({_inDevices.Count} devs) | Out='{CurrentOutputDeviceName}' ({_outDevices.Count} devs)");
    }

    /// <summary>
    /// Rebuilds both name lists from winmm. A device index from these lists is what gets passed to
    /// waveInOpen and waveOutOpen, with -1 meaning the Windows default.
    /// </summary>
    public static void RefreshDevices()
    {
        _inDevices = new List<string>();
        uint inCount = waveInGetNumDevs();
        int capsInSize = Marshal.SizeOf<WAVEINCAPSW>();
        for (uint i = 0; i < inCount; i++)
        {
            // A zero return means the caps query succeeded; the name comes from the fixed
            // 32-character szPname field, trimmed of padding.
            if (waveInGetDevCapsW(i, out WAVEINCAPSW caps, (uint)capsInSize) == 0)
                _inDevices.Add(caps.szPname.Trim());
        }

        _outDevices = new List<string>();
        uint outCount = waveOutGetNumDevs();
        int capsOutSize = Marshal.SizeOf<WAVEOUTCAPSW>();
        for (uint i = 0; i < outCount; i++)
        {
            if (waveOutGetDevCapsW(i, out WAVEOUTCAPSW caps, (uint)capsOutSize) == 0)
                _outDevices.Add(caps.szPname.Trim());
        }
    }

    public static void CycleInputDevice()
    {
        RefreshDevices();
        if (_inDevices.Count == 0) return;

        // Цикл: -1 (Defolt) -> 0 -> 1 -> ... -> -1
        _inDeviceId = _inDeviceId < 0 ? 0 : (_inDeviceId + 1 >= _inDevices.Count ? -1 : _inDeviceId + 1);

        // If capture is closed at this moment, the flag stays set: the next open already uses the
        // new id, and the pass after that closes and reopens the device once more.
        _reopenInput = true;
        // Lets the silent-mic warning fire again for the newly chosen device.
        _silentFramesWarned = 0;
        SaveVoiceSettings();

        FeatureOverlayUI.ShowToast("Микрофон: " + CurrentInputDeviceName, 4);
        ModLog.Info($"[Voice] Switched input device -> {_inDeviceId}: {CurrentInputDeviceName}");
    }

    public static void CycleOutputDevice()
    {
        RefreshDevices();
        if (_outDevices.Count == 0) return;

        _outDeviceId = _outDeviceId < 0 ? 0 : (_outDeviceId + 1 >= _outDevices.Count ? -1 : _outDeviceId + 1);

        // The playback device stays open all the time, so PlaybackLoop picks up this flag on its
        // very next pass.
        _reopenOutput = true;
        SaveVoiceSettings();

        FeatureOverlayUI.ShowToast("Динамики: " + CurrentOutputDeviceName, 4);
        ModLog.Info($"[Voice] Switched output device -> {_outDeviceId}: {CurrentOutputDeviceName}");
    }

    public static void ToggleEchoTest()
    {
        // Not persisted. While it is on, captured frames are played back locally at gain 1.0, and
        // they reach the network only if push-to-talk or voice activation also applies.
        _echoTestMode = !_echoTestMode;
        FeatureOverlayUI.ShowToast(_echoTestMode ? "Тест микрофона ВКЛ — скажите что-нибудь, вы услышите себя!" : "Тест микрофона ВЫКЛ", 4);
    }

    public static void ToggleVoiceActivation()
    {
        // Saved as the vad key, so the mode survives restarts, unlike echo test and mute.
        _voiceActivationMode = !_voiceActivationMode;
        SaveVoiceSettings();
        FeatureOverlayUI.ShowToast(_voiceActivationMode ? "Голос: активация по голосу (без кнопки!)" : "Голос: по кнопке (N / CapsLock / Mouse4)", 4);
    }

    public static void SetPushToTalk(bool held)
    {
        // Ignored when the feature is disabled, so IsTalking and the capture thread never see a
        // held key in that case.
        if (!_enabled) return;
        _pttHeld = held;
    }

    public static void ToggleMute()
    {
        if (!_enabled) return;
        // Global mute also makes the capture loop close the microphone on its next pass, since
        // wantOpen requires !_muted, and makes HandleIncomingVoice drop every frame.
        _muted = !_muted;
        FeatureOverlayUI.ShowToast(_muted ? "Голосовой чат: ЗАГЛУШЕН" : "Голосовой чат: ВКЛЮЧЁН", 4);
    }

    public static void AdjustVolume(int delta)
    {
        // Stays within 10..100. For example, 95 + 10 gives 100, and 10 - 10 gives 10.
        _volumePct = Math.Clamp(_volumePct + delta, 10, 100);
        SaveVoiceSettings();
        FeatureOverlayUI.ShowToast($"Громкость голоса: {_volumePct}%", 4);
    }

    // -- ЗАГЛУШЕНИЕ ДРУГИХ ИГРОКОВ --
    public static bool IsPlayerMuted(string playerId, string playerName)
    {
        // The id is checked first, then the trimmed name, so a match on either one counts as
        // muted.
        if (!string.IsNullOrEmpty(playerId) && _mutedPlayerIds.ContainsKey(playerId)) return true;
        if (!string.IsNullOrWhiteSpace(playerName) && _mutedPlayerNames.ContainsKey(playerName.Trim())) return true;
        return false;
    }

    public static void ToggleMutePlayer(string playerId, string playerName)
    {
        // A null name becomes empty; the call does nothing only when both the name and the id are
        // empty.
        string safeName = (playerName ?? "").Trim();
        if (string.IsNullOrEmpty(safeName) && string.IsNullOrEmpty(playerId)) return;

        // Toggling on either match means unmuting removes both keys, while muting adds every key
        // that is present.
        bool currentlyMuted = IsPlayerMuted(playerId, safeName);
        
        if (currentlyMuted)
        {
            // Включаем обратно
            if (!string.IsNullOrEmpty(safeName)) _mutedPlayerNames.TryRemove(safeName, out _);
            if (!string.IsNullOrEmpty(playerId)) _mutedPlayerIds.TryRemove(playerId, out _);
            FeatureOverlayUI.ShowToast($"Голос игрока {(safeName != "" ? safeName : playerId)}: ВКЛЮЧЁН", 4);
        }
        else
        {
            // Заглушаем
            if (!string.IsNullOrEmpty(safeName)) _mutedPlayerNames[safeName] = 1;
            if (!string.IsNullOrEmpty(playerId)) _mutedPlayerIds[playerId] = 1;
            
            // Removes the speaker at once so the overlay stops listing them; active speakers are
            // keyed by id, so a name-only mute cannot clear them here.
            if (!string.IsNullOrEmpty(playerId)) _activeSpeakers.TryRemove(playerId, out _);
            FeatureOverlayUI.ShowToast($"Голос игрока {(safeName != "" ? safeName : playerId)}: ЗАГЛУШЕН", 4);
        }
        // Only names are written to disk, so a mute given by id alone does not survive a restart.
        SaveVoiceSettings();
        ModLog.Info($"[Voice] Per-player mute toggled: name='{safeName}', id='{playerId}', muted={!currentlyMuted}");
    }

    public static void UnmuteAllPlayers()
    {
        // The total is taken before clearing, so the toast can tell whether anything was actually
        // muted.
        int count = _mutedPlayerNames.Count + _mutedPlayerIds.Count;
        _mutedPlayerNames.Clear();
        _mutedPlayerIds.Clear();
        SaveVoiceSettings();
        FeatureOverlayUI.ShowToast(count > 0 ? "Голос всех игроков снова включён!" : "Заглушённых игроков нет", 4);
    }

    public static List<string> GetMutedPlayerNames()
    {
        // Returns a sorted copy, so callers cannot change the mute set through it.
        return _mutedPlayerNames.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static List<(string Name, float DistMeters)> GetActiveSpeakers()
    {
        // Speakers not heard within the last 800 ms are removed while iterating;
        // ConcurrentDictionary allows removal during enumeration.
        var cutoff = DateTime.UtcNow.AddMilliseconds(-800);
        var result = new List<(string Name, float DistMeters)>();
        foreach (var kv in _activeSpeakers)
        {
            if (kv.Value.Ts < cutoff)
            {
                _activeSpeakers.TryRemove(kv.Key, out _);
                continue;
            }
            result.Add((kv.Key, kv.Value.DistMeters));
        }
        return result;
    }

    /// <summary>
    /// Reads key=value lines with keys matched case-insensitively. Lines without '=', lines
    /// starting with '=', unknown keys and unparsable values are skipped, and any I/O error leaves
    /// the current values in place.
    /// </summary>
    private static void LoadVoiceSettings()
    {
        try
        {
            if (!File.Exists(_voiceIniPath)) return;
            foreach (var line in File.ReadAllLines(_voiceIniPath, System.Text.Encoding.UTF8))
            {
                int splitIdx = line.IndexOf('=');
                if (splitIdx <= 0) continue;
                string key = line[..splitIdx].Trim().ToLowerInvariant();
                string val = line[(splitIdx + 1)..].Trim();
                
                if (key == "in_device" && int.TryParse(val, out int inD))
                {
                    // A saved index must lie between -1 and the current device count minus one;
                    // otherwise the default of -1 is kept.
                    if (inD >= -1 && inD < _inDevices.Count) _inDeviceId = inD;
                }
                else if (key == "out_device" && int.TryParse(val, out int outD))
                {
                    if (outD >= -1 && outD < _outDevices.Count) _outDeviceId = outD;
                }
                else if (key == "volume" && int.TryParse(val, out int v))
                {
                    _volumePct = Math.Clamp(v, 10, 100);
                }
                else if (key == "vad" && bool.TryParse(val, out bool vad))
                {
                    _voiceActivationMode = vad;
                }
                else if (key == "muted_players" && !string.IsNullOrWhiteSpace(val))
                {
                    // Muted names are '|'-separated; blank entries are dropped and the rest are
                    // trimmed before being added.
                    foreach (var p in val.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        _mutedPlayerNames[p] = 1;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Rewrites the whole file on every change; the muted_players line is written only when some
    /// name is muted, and write failures are silently ignored.
    /// </summary>
    private static void SaveVoiceSettings()
    {
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"in_device={_inDeviceId}");
            sb.AppendLine($"out_device={_outDeviceId}");
            sb.AppendLine($"volume={_volumePct}");
            sb.AppendLine($"vad={(_voiceActivationMode ? "true" : "false")}");
            if (_mutedPlayerNames.Count > 0)
            {
                sb.AppendLine($"muted_players={string.Join("|", _mutedPlayerNames.Keys)}");
            }
            File.WriteAllText(_voiceIniPath, sb.ToString(), System.Text.Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Owns the input device completely: on each pass it decides whether the mic should be open,
    /// opens or closes it, then drains finished buffers, analyses each frame, sends or echoes it,
    /// and re-queues the buffer.
    /// </summary>
    private static void CaptureLoop()
    {
        nint inHandle = IntPtr.Zero;
        nint[] inHeaders = new nint[InBufferCount];
        nint[] inBuffers = new nint[InBufferCount];
        bool inOpen = false;
        int hdrSize = Marshal.SizeOf<WAVEHDR>();
        int silentConsecutiveFrames = 0;

        // The driver signals this event through CALLBACK_EVENT whenever a capture buffer fills.
        using var evt = new AutoResetEvent(false);

        while (true)
        {
            try
            {
                // The mic stays closed unless some way of talking is active; in voice-activation
                // mode it stays open all the time so the detector can hear speech.
                bool wantOpen = _enabled && !_muted && (_pttHeld || _echoTestMode || _voiceActivationMode);

                if (inOpen)
                {
                    // Closing follows a fixed order: stop, then reset so the driver hands back
                    // pending buffers, then unprepare each header before freeing its memory, then
                    // close the handle.
                    if (!wantOpen || _reopenInput)
                    {
                        _reopenInput = false;
                        waveInStop(inHandle);
                        waveInReset(inHandle);
                        for (int i = 0; i < InBufferCount; i++)
                        {
                            if (inHeaders[i] != IntPtr.Zero) { waveInUnprepareHeader(inHandle, inHeaders[i], hdrSize); Marshal.FreeHGlobal(inHeaders[i]); inHeaders[i] = IntPtr.Zero; }
                            if (inBuffers[i] != IntPtr.Zero) { Marshal.FreeHGlobal(inBuffers[i]); inBuffers[i] = IntPtr.Zero; }
                        }
                        waveInClose(inHandle);
                        inHandle = IntPtr.Zero;
                        inOpen = false;
                        _micLevelPct = 0;
                        // Clears the meter and the speaking flag so the overlay does not keep
                        // showing stale values after the mic closes.
                        _vadSpeaking = false;
                    }
                }

                if (wantOpen && !inOpen)
                {
                    var fmt = MakeFormat();
                    IntPtr evtHandle = evt.SafeWaitHandle.DangerousGetHandle();
                    // Takes a copy of the device id so the failure log reports the same id that
                    // was tried.
                    int selectedDevice = _inDeviceId;
                    int rc = waveInOpen(out inHandle, selectedDevice, ref fmt, evtHandle, IntPtr.Zero, CALLBACK_EVENT);
                    if (rc != 0 || inHandle == IntPtr.Zero)
                    {
                        ModLog.Info($"[Voice] waveInOpen(dev={selectedDevice}) failed rc={rc}");
                        // On failure the loop retries every 500 ms with whatever device is
                        // selected by then.
                        Thread.Sleep(500);
                        continue;
                    }

                    // Buffers and headers live in unmanaged memory so their addresses stay fixed
                    // while the driver uses them; each header is copied in, prepared and queued
                    // before recording starts.
                    for (int i = 0; i < InBufferCount; i++)
                    {
                        inBuffers[i] = Marshal.AllocHGlobal(FrameBytes);
                        var h = new WAVEHDR { lpData = inBuffers[i], dwBufferLength = (uint)FrameBytes };
                        inHeaders[i] = Marshal.AllocHGlobal(hdrSize);
                        Marshal.StructureToPtr(h, inHeaders[i], false);
                        waveInPrepareHeader(inHandle, inHeaders[i], hdrSize);
                        waveInAddBuffer(inHandle, inHeaders[i], hdrSize);
                    }
                    waveInStart(inHandle);
                    inOpen = true;
                    
                    silentConsecutiveFrames = 0;
                    ModLog.Info($"[Voice] Mic capture active on '{CurrentInputDeviceName}' (16kHz).");
                }

                // When the mic is not wanted, the loop polls every 15 ms for a change of flags.
                if (!inOpen)
                {
                    Thread.Sleep(15);
                    continue;
                }

                // Waits at most 35 ms, shorter than one 40 ms frame, then scans every buffer
                // whether or not the event fired.
                evt.WaitOne(35);

                for (int i = 0; i < InBufferCount; i++)
                {
                    if (inHeaders[i] == IntPtr.Zero) continue;
                    // The header is copied out of unmanaged memory to read the flags and byte
                    // count that the driver set.
                    var h = Marshal.PtrToStructure<WAVEHDR>(inHeaders[i]);
                    if ((h.dwFlags & WHDR_DONE) == 0) continue;

                    int bytesRecorded = (int)h.dwBytesRecorded;
                    // Uses the wantOpen value from the start of this pass; buffers that are empty
                    // or no longer wanted are still re-queued below, just without processing.
                    if (bytesRecorded >= 2 && wantOpen)
                    {
                        int nSamples = bytesRecorded / 2;

                        int rawPeak = 0;
                        short[] rawSamples = new short[nSamples];
                        for (int s = 0; s < nSamples; s++)
                        {
                            short sample = Marshal.ReadInt16(h.lpData, s * 2);
                            rawSamples[s] = sample;
                            // Math.Abs(short.MinValue) would overflow, so that one sample counts
                            // as short.MaxValue.
                            int abs = sample == short.MinValue ? short.MaxValue : Math.Abs(sample);
                            if (abs > rawPeak) rawPeak = abs;
                        }

                        // A raw peak below 15 counts as silence; 30 such frames in a row is about
                        // 1.2 s at 40 ms per frame, and that triggers one warning.
                        if (rawPeak < 15)
                        {
                            silentConsecutiveFrames++;
                            if (silentConsecutiveFrames == 30 && _silentFramesWarned < 2)
                            {
                                _silentFramesWarned++;
                                FeatureOverlayUI.ShowToast($"Микрофон «{CurrentInputDeviceName}» молчит! Смените микрофон в F11 -> Радио и Гаджеты", 4);
                                ModLog.Info($"[Voice] Input device '{CurrentInputDeviceName}' has 0 signal — suggest switching device in F11.");
                            }
                        }
                        else
                        {
                            silentConsecutiveFrames = 0;
                        }

                        // Gain changes only on frames with a raw peak above 180, so silence keeps
                        // the previous gain. For example, a peak of 2000 gives a target of 7,
                        // clamped to 6, and gain 2.0 becomes 2.0*0.85 + 6*0.15 = 2.6.
                        if (rawPeak > 180)
                        {
                            float targetGain = Math.Clamp(14000.0f / rawPeak, 1.0f, 6.0f);
                            _agcGain = (_agcGain * 0.85f) + (targetGain * 0.15f);
                        }
                        
                        float gain = _agcGain;
                        // The boosted peak is capped at 32767 and scaled so that 18000 reads as
                        // 100%. For example, a raw peak of 3000 at gain 2.6 gives 7800, which
                        // shows as 43%.
                        int normalPeak = (int)(Math.Min(32767, (int)(rawPeak * gain)) * 100.0 / 18000.0);
                        _micLevelPct = Math.Clamp(normalPeak, 0, 100);

                        // Voice activity is judged per frame on the raw peak before gain, with no
                        // hold time, so each frame above 380 counts as speech on its own.
                        _vadSpeaking = rawPeak > 380;

                        bool shouldSend = _pttHeld || _echoTestMode || (_voiceActivationMode && _vadSpeaking);
                        if (shouldSend)
                        {
                            // Mu-law uses one byte per sample, so a 640-sample frame becomes 640
                            // bytes after gain and clamping.
                            byte[] ulaw = new byte[nSamples];
                            for (int s = 0; s < nSamples; s++)
                            {
                                int boosted = (int)(rawSamples[s] * gain);
                                int val = Math.Clamp(boosted, short.MinValue, short.MaxValue);
                                ulaw[s] = LinearToMuLaw((short)val);
                            }

                            // Echo plays at a fixed gain of 1.0, ignoring the volume setting and
                            // distance fade.
                            if (_echoTestMode)
                                EnqueueDecodedPlayback(ulaw, 1.0f);

                            if (_client != null)
                            {
                                // Echo test alone never transmits; only push-to-talk or voice
                                // activation with detected speech does.
                                if (_pttHeld || (_voiceActivationMode && _vadSpeaking))
                                {
                                    _client.SendVoiceFrame(ulaw, nSamples);
                                    long count = Interlocked.Increment(ref _txPacketCount);
                                    // Logs the first packet and every 200th packet after it, which
                                    // is every 8 s of continuous speech.
                                    if (count == 1 || count % 200 == 0)
                                        ModLog.Info($"[Voice] TX={count} (rawPeak={rawPeak}, gain={gain:F1}x, level={_micLevelPct}%)");
                                }
                            }
                        }
                    }

                    // Clears the done bit and the recorded count and writes the header back; it
                    // stays prepared, so it can go straight back into the queue.
                    h.dwFlags &= ~WHDR_DONE;
                    h.dwBytesRecorded = 0;
                    Marshal.StructureToPtr(h, inHeaders[i], false);
                    waveInAddBuffer(inHandle, inHeaders[i], hdrSize);
                }
            }
            catch (Exception ex)
            {
                ModLog.Error("[Voice] CaptureLoop error", ex);
                Thread.Sleep(250);
            }
        }
    }

    /// <summary>
    /// Runs on whichever thread raises OnVoiceReceived; it may run at the same time as the capture
    /// thread's echo enqueue.
    /// </summary>
    private static void HandleIncomingVoice(string senderId, float distMeters, byte[] mulaw)
    {
        if (!_enabled || _muted || mulaw.Length == 0) return;

        string senderName = "";
        // When _client is null, senderName stays empty, so only id mutes can block the sender.
        _client?.TryGetRemotePlayerName(senderId, out senderName);
        if (IsPlayerMuted(senderId, senderName))
            return;

        // Marks the sender as active before playback; muted senders returned earlier and are never
        // listed.
        _activeSpeakers[senderId] = (distMeters, DateTime.UtcNow);

        // Fades linearly to a floor of 0.18: 0 m gives 1.0, 27.5 m gives 0.5, and 45 m or more
        // gives 0.18. At 20 m and 95% volume, gain = 0.636 * 0.95 * 1.35 ≈ 0.82.
        float distFade = Math.Clamp(1.0f - (distMeters / 55.0f), 0.18f, 1.0f);
        float gain = distFade * (_volumePct / 100.0f) * 1.35f;

        int maxAmp = EnqueueDecodedPlayback(mulaw, gain);
        long rxCount = Interlocked.Increment(ref _rxPacketCount);
        if (rxCount == 1 || rxCount % 200 == 0)
        {
            ModLog.Info($"[Voice] RX={rxCount} from={senderId} dist={distMeters:F0}m bytes={mulaw.Length} rxPeak={maxAmp}");
        }
    }

    /// <summary>
    /// Decodes each mu-law byte, applies the gain, clamps to 16-bit, stores the result as
    /// little-endian PCM, and returns the highest absolute sample value for logging.
    /// </summary>
    private static int EnqueueDecodedPlayback(byte[] mulaw, float gain)
    {
        byte[] pcm = new byte[mulaw.Length * 2];
        int maxAmp = 0;

        for (int i = 0; i < mulaw.Length; i++)
        {
            short linear = MuLawToLinear(mulaw[i]);
            int boosted = (int)(linear * gain);
            int val = Math.Clamp(boosted, short.MinValue, short.MaxValue);
            
            int abs = val == short.MinValue ? short.MaxValue : Math.Abs(val);
            if (abs > maxAmp) maxAmp = abs;

            // 16-bit PCM for waveOut is little-endian, so the low byte is written first.
            pcm[i * 2] = (byte)(val & 0xFF);
            pcm[i * 2 + 1] = (byte)((val >> 8) & 0xFF);
        }

        // Drops the oldest frames until fewer than 16 remain, capping queued audio at about 0.64 s
        // of 640-sample frames, so latency stays low at the cost of lost audio.
        while (_playQueue.Count >= 16)
            _playQueue.TryDequeue(out _);

        _playQueue.Enqueue(pcm);
        return maxAmp;
    }

    /// <summary>
    /// Owns the output device: it allocates its buffers once, opens or reopens the device when
    /// needed, reclaims finished buffers, and fills free ones from the play queue.
    /// </summary>
    private static void PlaybackLoop()
    {
        nint outHandle = IntPtr.Zero;
        using var evt = new AutoResetEvent(false);
        int hdrSize = Marshal.SizeOf<WAVEHDR>();

        nint[] outHeaders = new nint[OutBufferCount];
        nint[] outBuffers = new nint[OutBufferCount];
        bool[] outBusy = new bool[OutBufferCount];
        for (int i = 0; i < OutBufferCount; i++)
        {
            // 4096 bytes is 2048 samples; a normal 640-sample frame needs only 1280 bytes of it.
            outBuffers[i] = Marshal.AllocHGlobal(4096);
            outHeaders[i] = Marshal.AllocHGlobal(hdrSize);
        }

        while (true)
        {
            try
            {
                if (outHandle == IntPtr.Zero || _reopenOutput)
                {
                    _reopenOutput = false;
                    if (outHandle != IntPtr.Zero)
                    {
                        // Reset returns every queued buffer so each busy header can be unprepared
                        // before the handle is closed; the memory itself is kept for reuse.
                        waveOutReset(outHandle);
                        for (int i = 0; i < OutBufferCount; i++)
                        {
                            if (outBusy[i]) { waveOutUnprepareHeader(outHandle, outHeaders[i], hdrSize); outBusy[i] = false; }
                        }
                        waveOutClose(outHandle);
                        outHandle = IntPtr.Zero;
                    }

                    var fmt = MakeFormat();
                    IntPtr evtHandle = evt.SafeWaitHandle.DangerousGetHandle();
                    int selectedDevice = _outDeviceId;
                    int rc = waveOutOpen(out outHandle, selectedDevice, ref fmt, evtHandle, IntPtr.Zero, CALLBACK_EVENT);
                    if (rc != 0 || outHandle == IntPtr.Zero)
                    {
                        ModLog.Info($"[Voice] waveOutOpen(dev={selectedDevice}) failed rc={rc}");
                        Thread.Sleep(500);
                        continue;
                    }
                    // Sets device volume to full on both channels; the user's volume is applied to
                    // the samples in HandleIncomingVoice instead.
                    waveOutSetVolume(outHandle, 0xFFFFFFFF);
                    ModLog.Info($"[Voice] Speaker playback active on '{CurrentOutputDeviceName}' (16kHz).");
                }

                for (int i = 0; i < OutBufferCount; i++)
                {
                    if (outBusy[i])
                    {
                        var h = Marshal.PtrToStructure<WAVEHDR>(outHeaders[i]);
                        // Buffers the driver has not finished with are left alone; a finished one
                        // is unprepared and becomes free again.
                        if ((h.dwFlags & WHDR_DONE) == 0) continue;
                        waveOutUnprepareHeader(outHandle, outHeaders[i], hdrSize);
                        outBusy[i] = false;
                    }
                }

                bool wroteAny = false;
                for (int i = 0; i < OutBufferCount; i++)
                {
                    if (outBusy[i]) continue;
                    // Stops filling as soon as the queue is empty, so frames are written in the
                    // order they arrived.
                    if (!_playQueue.TryDequeue(out var pcm)) break;

                    // Anything longer than 4096 bytes is truncated to fit the fixed buffer.
                    int len = Math.Min(pcm.Length, 4096);
                    Marshal.Copy(pcm, 0, outBuffers[i], len);
                    var h = new WAVEHDR { lpData = outBuffers[i], dwBufferLength = (uint)len };
                    Marshal.StructureToPtr(h, outHeaders[i], false);
                    int rc1 = waveOutPrepareHeader(outHandle, outHeaders[i], hdrSize);
                    int rc2 = waveOutWrite(outHandle, outHeaders[i], hdrSize);
                    // On a prepare or write error the buffer is not marked busy, so the frame is
                    // lost and the buffer is reused on the next pass.
                    if (rc1 != 0 || rc2 != 0)
                    {
                        ModLog.Info($"[Voice] waveOut error prepare={rc1} write={rc2}");
                    }
                    else
                    {
                        outBusy[i] = true;
                    }
                    wroteAny = true;
                }

                // Sleeps only when nothing was written, for at most 12 ms or until the driver
                // signals that a buffer has finished.
                if (!wroteAny)
                    evt.WaitOne(12);
            }
            catch (Exception ex)
            {
                ModLog.Error("[Voice] PlaybackLoop error", ex);
                Thread.Sleep(250);
            }
        }
    }

    /// <summary>
    /// PCM tag 1, mono, 16 kHz, 16-bit: block align 2 and 32000 bytes/s. Capture and playback share
    /// this format, so every mu-law byte maps to one sample in either direction.
    /// </summary>
    private static WAVEFORMATEX MakeFormat() => new()
    {
        wFormatTag = 1, nChannels = 1, nSamplesPerSec = (uint)SampleRate,
        wBitsPerSample = 16, nBlockAlign = 2, nAvgBytesPerSec = (uint)(SampleRate * 2), cbSize = 0
    };

    /// <summary>
    /// G.711 mu-law encoder: takes the sign bit, clips to 32635, adds bias 132, finds the exponent
    /// from the highest set bit, keeps the next four bits as mantissa, and inverts the result. For
    /// example, 1000 gives 1132, exponent 3, mantissa 1, then ~0x31 = 0xCE.
    /// </summary>
    private static byte LinearToMuLaw(short sample)
    {
        int s = sample;
        int sign = s < 0 ? 0x80 : 0;
        if (s < 0) s = -s;
        if (s > 32635) s = 32635;
        s += 132;
        int exponent = 7;
        for (int mask = 0x4000; (s & mask) == 0 && exponent > 0; exponent--, mask >>= 1) { }
        int mantissa = (s >> (exponent + 3)) & 0x0F;
        return (byte)~(sign | (exponent << 4) | mantissa);
    }

    /// <summary>
    /// Reverses LinearToMuLaw, using the same bias of 132. For example, 0xCE decodes to
    /// (8+132)&lt;&lt;3 - 132 = 988, close to the original 1000.
    /// </summary>
    private static short MuLawToLinear(byte u)
    {
        u = (byte)~u;
        int t = ((u & 0x0F) << 3) + 132;
        t <<= (u & 0x70) >> 4;
        return (short)((u & 0x80) != 0 ? 132 - t : t - 132);
    }

    /// <summary>
    /// Pack = 1 keeps this struct at 18 bytes with no padding after cbSize, matching the layout
    /// winmm expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct WAVEFORMATEX
    {
        public ushort wFormatTag; public ushort nChannels; public uint nSamplesPerSec;
        public uint nAvgBytesPerSec; public ushort nBlockAlign; public ushort wBitsPerSample; public ushort cbSize;
    }

    /// <summary>
    /// Default sequential layout. The loops copy this struct into unmanaged memory and back each
    /// time they read or update fields the driver sets.
    /// </summary>
    internal struct WAVEHDR
    {
        public nint lpData; public uint dwBufferLength; public uint dwBytesRecorded;
        public nint dwUser; public uint dwFlags; public uint dwLoops; public nint lpNext; public nint reserved;
    }

    /// <summary>
    /// Unicode capability struct with the device name held inline as 32 UTF-16 characters, matching
    /// the W variant of the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WAVEINCAPSW
    {
        public ushort wMid; public ushort wPid; public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
        public uint dwFormats; public ushort wChannels; public ushort wReserved1;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WAVEOUTCAPSW
    {
        public ushort wMid; public ushort wPid; public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
        public uint dwFormats; public ushort wChannels; public ushort wReserved1; public uint dwSupport;
    }

    /// <summary>
    /// Each winmm call returns 0 on success; the code checks that value for the open, caps, prepare
    /// and write calls.
    /// </summary>
    [DllImport("winmm.dll")] private static extern uint waveInGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern int waveInGetDevCapsW(nuint id, out WAVEINCAPSW caps, uint size);
    [DllImport("winmm.dll")] private static extern int waveInOpen(out nint hWaveIn, int uDeviceID, ref WAVEFORMATEX lpFormat, nint dwCallback, nint dwInstance, int dwFlags);
    [DllImport("winmm.dll")] private static extern int waveInPrepareHeader(nint hWaveIn, nint lpWaveInHdr, int uSize);
    [DllImport("winmm.dll")] private static extern int waveInUnprepareHeader(nint hWaveIn, nint lpWaveInHdr, int uSize);
    [DllImport("winmm.dll")] private static extern int waveInAddBuffer(nint hWaveIn, nint lpWaveInHdr, int uSize);
    [DllImport("winmm.dll")] private static extern int waveInStart(nint hWaveIn);
    [DllImport("winmm.dll")] private static extern int waveInStop(nint hWaveIn);
    [DllImport("winmm.dll")] private static extern int waveInReset(nint hWaveIn);
    [DllImport("winmm.dll")] private static extern int waveInClose(nint hWaveIn);

    [DllImport("winmm.dll")] private static extern uint waveOutGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern int waveOutGetDevCapsW(nuint id, out WAVEOUTCAPSW caps, uint size);
    [DllImport("winmm.dll")] internal static extern int waveOutOpen(out nint hWaveOut, int uDeviceID, ref WAVEFORMATEX lpFormat, nint dwCallback, nint dwInstance, int dwFlags);
    [DllImport("winmm.dll")] private static extern int waveOutSetVolume(nint hWaveOut, uint dwVolume);
    [DllImport("winmm.dll")] internal static extern int waveOutPrepareHeader(nint hWaveOut, nint lpWaveOutHdr, int uSize);
    [DllImport("winmm.dll")] internal static extern int waveOutUnprepareHeader(nint hWaveOut, nint lpWaveOutHdr, int uSize);
    [DllImport("winmm.dll")] internal static extern int waveOutWrite(nint hWaveOut, nint lpWaveOutHdr, int uSize);
    [DllImport("winmm.dll")] internal static extern int waveOutReset(nint hWaveOut);
    [DllImport("winmm.dll")] internal static extern int waveOutClose(nint hWaveOut);
}
