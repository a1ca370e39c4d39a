using System.Runtime.InteropServices;

namespace RF4MultiplayerMod;

/// <summary>
/// Beep of a remote player's bite alarm: a short sine burst played through winmm waveOut with the
/// imports FeatureVoiceChat already declares. It fades out with distance and repeats faster for a
/// strong bite.
/// </summary>
internal static class FeatureBiteAlarmAudio
{
    private const int SampleRate = 16000;
    private const float ToneHz = 2400f;
    private const int BeepMs = 90;
    /// <summary>
    /// Beyond this distance an alarm is silent. Volume falls linearly to zero at this range.
    /// </summary>
    private const float MaxHearDistance = 60f;
    private const float NormalIntervalSeconds = 0.6f;
    private const float StrongIntervalSeconds = 0.25f;

    /// <summary>
    /// Last beep time per player id. Only the game thread calls TryBeep.
    /// </summary>
    private static readonly Dictionary<string, float> _lastBeepAt = new();

    public static bool TryBeep(string playerId, float distance, bool strongBite, float now)
    {
        float gain = 1f - distance / MaxHearDistance;
        if (string.IsNullOrEmpty(playerId) || !(gain > 0.02f)) return false;
        float interval = strongBite ? StrongIntervalSeconds : NormalIntervalSeconds;
        if (_lastBeepAt.TryGetValue(playerId, out float last) && now - last < interval) return false;
        _lastBeepAt[playerId] = now;

        short[] pcm = MakeBeep(MathF.Min(gain, 1f));
        // waveOut is opened, fed and closed on a pool thread, so the game thread never waits on
        // the audio device.
        Task.Run(() => Play(pcm));
        return true;
    }

    /// <summary>
    /// 16-bit mono sine at half scale times gain, with 5 ms fades at both ends against clicks.
    /// </summary>
    private static short[] MakeBeep(float gain)
    {
        int count = SampleRate * BeepMs / 1000;
        int fade = SampleRate * 5 / 1000;
        var pcm = new short[count];
        for (int i = 0; i < count; i++)
        {
            float env = MathF.Min(1f, MathF.Min(i, count - 1 - i) / (float)fade);
            float s = MathF.Sin(2f * MathF.PI * ToneHz * i / SampleRate);
            pcm[i] = (short)(s * env * gain * 0.5f * short.MaxValue);
        }
        return pcm;
    }

    private static void Play(short[] pcm)
    {
        try
        {
            var fmt = new FeatureVoiceChat.WAVEFORMATEX
            {
                wFormatTag = 1, nChannels = 1, nSamplesPerSec = SampleRate,
                wBitsPerSample = 16, nBlockAlign = 2, nAvgBytesPerSec = SampleRate * 2, cbSize = 0
            };
            if (FeatureVoiceChat.waveOutOpen(out nint handle, FeatureVoiceChat.WAVE_MAPPER, ref fmt, 0, 0, 0) != 0 || handle == 0)
                return;

            int bytes = pcm.Length * 2;
            int hdrSize = Marshal.SizeOf<FeatureVoiceChat.WAVEHDR>();
            nint buffer = Marshal.AllocHGlobal(bytes);
            nint header = Marshal.AllocHGlobal(hdrSize);
            try
            {
                Marshal.Copy(pcm, 0, buffer, pcm.Length);
                Marshal.StructureToPtr(new FeatureVoiceChat.WAVEHDR { lpData = buffer, dwBufferLength = (uint)bytes }, header, false);
                if (FeatureVoiceChat.waveOutPrepareHeader(handle, header, hdrSize) != 0) return;
                if (FeatureVoiceChat.waveOutWrite(handle, header, hdrSize) == 0)
                {
                    // The header and buffer belong to the driver until it sets the done flag. After
                    // the beep's length plus a second, a reset stops it and marks it done.
                    long deadline = Environment.TickCount64 + BeepMs + 1000;
                    while ((Marshal.PtrToStructure<FeatureVoiceChat.WAVEHDR>(header).dwFlags & FeatureVoiceChat.WHDR_DONE) == 0)
                    {
                        if (Environment.TickCount64 > deadline)
                        {
                            FeatureVoiceChat.waveOutReset(handle);
                            break;
                        }
                        Thread.Sleep(10);
                    }
                }
                FeatureVoiceChat.waveOutUnprepareHeader(handle, header, hdrSize);
            }
            finally
            {
                FeatureVoiceChat.waveOutClose(handle);
                Marshal.FreeHGlobal(header);
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch (Exception ex)
        {
            ModLog.Error("[BiteAlarm] Beep playback failed", ex);
        }
    }
}
