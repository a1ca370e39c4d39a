// Stands in for the Windows devices the mod reaches through user32.dll and winmm.dll: the keyboard
// (GetAsyncKeyState driven by the frame script), the game window's focus, one microphone (waveIn,
// a generated tone or a WAV file's samples at real-time pace) and one speaker (waveOut; several
// streams may be open at once, as the system mixer allows, and each finished buffer is appended to
// a WAV file). The exports reach this file through native/user32.c and native/winmm.c.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace RF4GameStub;

internal static unsafe class Devices
{
    private static readonly bool[] _down = new bool[256];
    private const nint GameWindow = 0x10010;

    /// <summary>Virtual-key code of a key name (F1-F24, a letter or digit, a few named keys) or
    /// of a decimal or 0x number.</summary>
    public static int KeyCode(string name)
    {
        string n = name.ToUpperInvariant();
        if (n.StartsWith("0X")) return Convert.ToInt32(n[2..], 16);
        if (n.Length == 1) return n[0];
        if (int.TryParse(n, out int code)) return code;
        if (n.Length > 1 && n[0] == 'F' && int.TryParse(n[1..], out int f)) return 0x6F + f;
        return n switch
        {
            "XBUTTON1" => 0x05, "SHIFT" => 0x10, "CONTROL" or "CTRL" => 0x11, "MENU" or "ALT" => 0x12,
            "CAPITAL" or "CAPSLOCK" => 0x14, "HOME" => 0x24, "LEFT" => 0x25, "UP" => 0x26, "RIGHT" => 0x27,
            "DOWN" => 0x28, "INSERT" => 0x2D, "BACK" => 0x08, "RETURN" or "ENTER" => 0x0D, "ESCAPE" or "ESC" => 0x1B, "SPACE" => 0x20,
            _ => throw new ArgumentException("Unknown key name: " + name),
        };
    }

    public static void SetKey(int vk, bool down) => _down[vk & 0xFF] = down;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static short GetAsyncKeyState(int vk) => _down[vk & 0xFF] ? unchecked((short)0x8000) : (short)0;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint GetForegroundWindow() => GameWindow;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint GetWindowThreadProcessId(nint hwnd, uint* pid)
    {
        if (pid != null) *pid = hwnd == GameWindow ? (uint)Environment.ProcessId : 0;
        return hwnd == GameWindow ? 1u : 0u;
    }

    // ---- sound ----

    private const uint WhdrDone = 1, WhdrPrepared = 2, WhdrInQueue = 0x10;
    private const int FlagsOffset = 24, BytesRecordedOffset = 12, LengthOffset = 8;

    /// <summary>The waveIn device or one waveOut stream: its format and the queued WAVEHDRs, the
    /// head one finishing at <see cref="Due"/> seconds.</summary>
    private sealed class Wave
    {
        public nint Handle;
        public bool Open, Started;
        public int Rate, Channels, AvgBytesPerSec;
        public readonly Queue<nint> Queue = new();
        public double Due;
    }

    private static readonly Wave _in = new() { Handle = 0x1001 };
    /// <summary>The speaker's open streams by handle.</summary>
    private static readonly Dictionary<nint, Wave> _outs = new();
    private static nint _nextOut = 0x2001;
    private static readonly Stopwatch _clock = Stopwatch.StartNew();
    private static short[] _micSamples = [];
    private static int _micPos;
    private static double _phase;
    private static string _speakerPath = "";
    private static FileStream? _speaker;

    public static void Start(nint user32, nint winmm, string? micWav, string speakerWav)
    {
        if (micWav != null) _micSamples = ReadWav(micWav);
        _speakerPath = speakerWav;
        Native.Register(user32, new()
        {
            ["GetAsyncKeyState"] = (nint)(delegate* unmanaged[Cdecl]<int, short>)&GetAsyncKeyState,
            ["GetForegroundWindow"] = (nint)(delegate* unmanaged[Cdecl]<nint>)&GetForegroundWindow,
            ["GetWindowThreadProcessId"] = (nint)(delegate* unmanaged[Cdecl]<nint, uint*, uint>)&GetWindowThreadProcessId,
        });
        Native.Register(winmm, new()
        {
            ["waveInGetNumDevs"] = (nint)(delegate* unmanaged[Cdecl]<uint>)&NumDevs,
            ["waveOutGetNumDevs"] = (nint)(delegate* unmanaged[Cdecl]<uint>)&NumDevs,
            ["waveInGetDevCapsW"] = (nint)(delegate* unmanaged[Cdecl]<nuint, byte*, uint, uint>)&InCaps,
            ["waveOutGetDevCapsW"] = (nint)(delegate* unmanaged[Cdecl]<nuint, byte*, uint, uint>)&OutCaps,
            ["waveInOpen"] = (nint)(delegate* unmanaged[Cdecl]<nint*, int, byte*, nuint, nuint, uint, uint>)&InOpen,
            ["waveOutOpen"] = (nint)(delegate* unmanaged[Cdecl]<nint*, int, byte*, nuint, nuint, uint, uint>)&OutOpen,
            ["waveInPrepareHeader"] = (nint)(delegate* unmanaged[Cdecl]<nint, nint, uint, uint>)&Prepare,
            ["waveOutPrepareHeader"] = (nint)(delegate* unmanaged[Cdecl]<nint, nint, uint, uint>)&Prepare,
            ["waveInUnprepareHeader"] = (nint)(delegate* unmanaged[Cdecl]<nint, nint, uint, uint>)&Unprepare,
            ["waveOutUnprepareHeader"] = (nint)(delegate* unmanaged[Cdecl]<nint, nint, uint, uint>)&Unprepare,
            ["waveInAddBuffer"] = (nint)(delegate* unmanaged[Cdecl]<nint, nint, uint, uint>)&Enqueue,
            ["waveOutWrite"] = (nint)(delegate* unmanaged[Cdecl]<nint, nint, uint, uint>)&Enqueue,
            ["waveInStart"] = (nint)(delegate* unmanaged[Cdecl]<nint, uint>)&InStart,
            ["waveInStop"] = (nint)(delegate* unmanaged[Cdecl]<nint, uint>)&InStop,
            ["waveInReset"] = (nint)(delegate* unmanaged[Cdecl]<nint, uint>)&Reset,
            ["waveOutReset"] = (nint)(delegate* unmanaged[Cdecl]<nint, uint>)&Reset,
            ["waveInClose"] = (nint)(delegate* unmanaged[Cdecl]<nint, uint>)&Close,
            ["waveOutClose"] = (nint)(delegate* unmanaged[Cdecl]<nint, uint>)&Close,
            ["waveOutSetVolume"] = (nint)(delegate* unmanaged[Cdecl]<nint, uint, uint>)&SetVolume,
        });
        new Thread(Pump) { IsBackground = true, Name = "RF4GameStub_Sound" }.Start();
    }

    private static double Now => _clock.Elapsed.TotalSeconds;
    private static Wave? Dev(nint h)
    {
        if (h == _in.Handle) return _in.Open ? _in : null;
        lock (_outs) return _outs.GetValueOrDefault(h);
    }
    private static ref uint Flags(nint hdr) => ref *(uint*)(hdr + FlagsOffset);
    private static uint Length(nint hdr) => *(uint*)(hdr + LengthOffset);
    private static double Duration(Wave w, nint hdr) => (double)Length(hdr) / Math.Max(1, w.AvgBytesPerSec);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint NumDevs() => 1;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint InCaps(nuint id, byte* caps, uint size) => Caps(id, caps, size, "Stand-in microphone");

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint OutCaps(nuint id, byte* caps, uint size) => Caps(id, caps, size, "Stand-in speakers");

    /// <summary>WAVEINCAPSW / WAVEOUTCAPSW: wMid, wPid, vDriverVersion, then szPname[32] at 8,
    /// then formats and channels (80 and 84 bytes).</summary>
    private static uint Caps(nuint id, byte* caps, uint size, string name)
    {
        if (id != 0) return 2; // MMSYSERR_BADDEVICEID
        if (size < 72) return 11; // MMSYSERR_INVALPARAM
        new Span<byte>(caps, (int)size).Clear();
        name.AsSpan().CopyTo(new Span<char>(caps + 8, 31));
        *(ushort*)(caps + 76) = 1; // wChannels
        return 0;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint InOpen(nint* handle, int device, byte* format, nuint callback, nuint instance, uint flags) => OpenDev(_in, handle, device, format);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint OutOpen(nint* handle, int device, byte* format, nuint callback, nuint instance, uint flags)
    {
        Wave w;
        lock (_outs) w = new Wave { Handle = _nextOut++ };
        uint rc = OpenDev(w, handle, device, format);
        if (rc == 0) lock (_outs) _outs[w.Handle] = w;
        return rc;
    }

    /// <summary>Opens device 0 or the mapper (-1). The CALLBACK_EVENT handle is not signalled: on
    /// Linux a .NET wait handle is no OS handle, and the mod's timed waits poll WHDR_DONE.</summary>
    private static uint OpenDev(Wave w, nint* handle, int device, byte* format)
    {
        lock (w)
        {
            if (device != 0 && device != -1) return 2; // MMSYSERR_BADDEVICEID
            if (w.Open) return 4; // MMSYSERR_ALLOCATED
            // WAVEFORMATEX: wFormatTag, nChannels, nSamplesPerSec, nAvgBytesPerSec, ...
            w.Channels = *(ushort*)(format + 2);
            w.Rate = *(int*)(format + 4);
            w.AvgBytesPerSec = *(int*)(format + 8);
            w.Open = true;
            w.Started = false;
            w.Queue.Clear();
            *handle = w.Handle;
            return 0;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint Prepare(nint h, nint hdr, uint size)
    {
        if (Dev(h) == null) return 5; // MMSYSERR_INVALHANDLE
        Flags(hdr) = (Flags(hdr) | WhdrPrepared) & ~WhdrDone;
        return 0;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint Unprepare(nint h, nint hdr, uint size)
    {
        if (Dev(h) == null) return 5;
        if ((Flags(hdr) & WhdrInQueue) != 0) return 33; // WAVERR_STILLPLAYING
        Flags(hdr) &= ~WhdrPrepared;
        return 0;
    }

    /// <summary>waveInAddBuffer and waveOutWrite: the header joins the device's queue.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint Enqueue(nint h, nint hdr, uint size)
    {
        var w = Dev(h);
        if (w == null) return 5;
        lock (w)
        {
            if ((Flags(hdr) & WhdrPrepared) == 0) return 34; // WAVERR_UNPREPARED
            Flags(hdr) = (Flags(hdr) | WhdrInQueue) & ~WhdrDone;
            if (w.Queue.Count == 0 && (w != _in || w.Started)) w.Due = Now + Duration(w, hdr);
            w.Queue.Enqueue(hdr);
            return 0;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint InStart(nint h)
    {
        if (Dev(h) != _in) return 5;
        lock (_in)
        {
            _in.Started = true;
            if (_in.Queue.Count > 0) _in.Due = Now + Duration(_in, _in.Queue.Peek());
            return 0;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint InStop(nint h)
    {
        if (Dev(h) != _in) return 5;
        lock (_in) _in.Started = false;
        return 0;
    }

    /// <summary>Returns every queued buffer to the caller marked done.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint Reset(nint h)
    {
        var w = Dev(h);
        if (w == null) return 5;
        lock (w)
        {
            w.Started = false;
            while (w.Queue.TryDequeue(out var hdr)) Flags(hdr) = (Flags(hdr) | WhdrDone) & ~WhdrInQueue;
            return 0;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint Close(nint h)
    {
        var w = Dev(h);
        if (w == null) return 5;
        lock (w)
        {
            if (w.Queue.Count > 0) return 33; // WAVERR_STILLPLAYING
            w.Open = false;
            lock (_outs) _outs.Remove(h);
            return 0;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint SetVolume(nint h, uint volume) => Dev(h) is { } w && w != _in ? 0u : 5u;

    /// <summary>Finishes the head buffer of each device when its time has come: the microphone
    /// fills it with samples, the speaker appends it to the WAV file.</summary>
    private static void Pump()
    {
        while (true)
        {
            Thread.Sleep(5);
            Wave[] all;
            lock (_outs) all = [_in, .. _outs.Values];
            foreach (var w in all)
            {
                lock (w)
                {
                    if (!w.Open || (w == _in && !w.Started) || w.Queue.Count == 0 || Now < w.Due) continue;
                    nint hdr = w.Queue.Dequeue();
                    int len = (int)Length(hdr);
                    var data = new Span<byte>((void*)*(nint*)hdr, len);
                    if (w == _in)
                    {
                        FillMic(MemoryMarshal.Cast<byte, short>(data), w.Rate, w.Channels);
                        *(uint*)(hdr + BytesRecordedOffset) = (uint)len;
                    }
                    else
                    {
                        AppendSpeaker(data, w);
                    }
                    Flags(hdr) = (Flags(hdr) | WhdrDone) & ~WhdrInQueue;
                    // After a stall the pace restarts from now instead of catching up in a burst.
                    if (w.Queue.Count > 0) w.Due = Math.Max(w.Due, Now - 0.1) + Duration(w, w.Queue.Peek());
                }
            }
        }
    }

    /// <summary>16-bit samples: the WAV file's samples in a loop, or a 440 Hz tone.</summary>
    private static void FillMic(Span<short> samples, int rate, int channels)
    {
        for (int i = 0; i < samples.Length; i++)
        {
            if (_micSamples.Length > 0)
            {
                samples[i] = _micSamples[_micPos++ % _micSamples.Length];
                continue;
            }
            if (i % Math.Max(1, channels) == 0) _phase += 2 * Math.PI * 440 / Math.Max(1, rate);
            samples[i] = (short)(6000 * Math.Sin(_phase));
        }
    }

    private static void AppendSpeaker(ReadOnlySpan<byte> data, Wave w)
    {
        if (_speaker == null)
        {
            _speaker = new FileStream(_speakerPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            using var header = new BinaryWriter(_speaker, Encoding.ASCII, leaveOpen: true);
            header.Write("RIFF"u8); header.Write(36); header.Write("WAVEfmt "u8); header.Write(16);
            header.Write((short)1); header.Write((short)w.Channels); header.Write(w.Rate); header.Write(w.AvgBytesPerSec);
            header.Write((short)(2 * w.Channels)); header.Write((short)16); header.Write("data"u8); header.Write(0);
        }
        _speaker.Seek(0, SeekOrigin.End);
        _speaker.Write(data);
        // The RIFF and data sizes are kept current so the file is readable at any time.
        int dataBytes = (int)_speaker.Length - 44;
        _speaker.Seek(4, SeekOrigin.Begin);
        _speaker.Write(BitConverter.GetBytes(36 + dataBytes));
        _speaker.Seek(40, SeekOrigin.Begin);
        _speaker.Write(BitConverter.GetBytes(dataBytes));
        _speaker.Flush();
    }

    /// <summary>The 16-bit PCM samples of a WAV file's data chunk.</summary>
    private static short[] ReadWav(string path)
    {
        byte[] b = File.ReadAllBytes(path);
        for (int p = 12; p + 8 <= b.Length; p += 8 + BitConverter.ToInt32(b, p + 4))
        {
            if (Encoding.ASCII.GetString(b, p, 4) == "data")
                return MemoryMarshal.Cast<byte, short>(b.AsSpan(p + 8, Math.Min(BitConverter.ToInt32(b, p + 4), b.Length - p - 8) & ~1)).ToArray();
        }
        throw new InvalidDataException("No data chunk in " + path);
    }
}
