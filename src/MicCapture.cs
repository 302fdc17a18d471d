/*
 * Records from one waveIn device by polling instead of using a callback. Open picks a device by
 * name, sets 16 kHz mono 16-bit PCM, allocates eight unmanaged buffers, queues all of them and
 * starts recording. Read checks only the buffer at the ring index; when the driver has marked it
 * done, Read copies its bytes, requeues it, advances the index and updates Level. Call Open once,
 * then Read repeatedly from one thread, then Dispose to stop recording and free the buffers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Galdr;

/// <summary>
/// Records one microphone (Windows waveIn) as 16 kHz mono 16-bit PCM — the format Vosk
/// wants — through eight reusable buffers. Used instead of Unity's Microphone, which
/// delivers nothing on Wine/Proton.
/// </summary>
internal sealed class MicCapture : IDisposable
{
    /// <summary>
    /// The fields follow the native field order with sequential layout, so the struct marshals byte
    /// for byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEFORMATEX
    {
        public ushort wFormatTag, nChannels;
        public uint nSamplesPerSec, nAvgBytesPerSec;
        public ushort nBlockAlign, wBitsPerSample, cbSize;
    }

    /// <summary>
    /// Read rewrites this header in unmanaged memory through PtrToStructure and StructureToPtr, so
    /// the IntPtr-sized fields must match native pointer width.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEHDR
    {
        public IntPtr lpData;
        public uint dwBufferLength, dwBytesRecorded;
        public IntPtr dwUser;
        public uint dwFlags, dwLoops;
        public IntPtr lpNext, reserved;
    }

    [DllImport("winmm.dll")] private static extern int waveInOpen(out IntPtr hwi, IntPtr deviceId, ref WAVEFORMATEX fmt, IntPtr callback, IntPtr instance, uint flags);
    [DllImport("winmm.dll")] private static extern int waveInPrepareHeader(IntPtr hwi, IntPtr hdr, uint size);
    [DllImport("winmm.dll")] private static extern int waveInUnprepareHeader(IntPtr hwi, IntPtr hdr, uint size);
    [DllImport("winmm.dll")] private static extern int waveInAddBuffer(IntPtr hwi, IntPtr hdr, uint size);
    [DllImport("winmm.dll")] private static extern int waveInStart(IntPtr hwi);
    [DllImport("winmm.dll")] private static extern int waveInReset(IntPtr hwi);
    [DllImport("winmm.dll")] private static extern int waveInClose(IntPtr hwi);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WAVEINCAPS
    {
        public ushort wMid, wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;   // MAXPNAMELEN=32
        public uint dwFormats;
        public ushort wChannels, wReserved1;
    }

    [DllImport("winmm.dll")] private static extern uint waveInGetNumDevs();
    [DllImport("winmm.dll", EntryPoint = "waveInGetDevCapsW", CharSet = CharSet.Unicode)] private static extern int waveInGetDevCaps(IntPtr deviceId, ref WAVEINCAPS caps, uint size);

    /// <summary>
    /// A list index equals a waveIn device id, and Open relies on that; a failed caps query adds
    /// "?" so later indices still line up.
    /// </summary>
    public static System.Collections.Generic.List<string> ListDevices()
    {
        var list = new System.Collections.Generic.List<string>();
        uint n = waveInGetNumDevs();
        for (uint i = 0; i < n; i++)
        {
            var c = new WAVEINCAPS();
            list.Add(waveInGetDevCaps(new IntPtr(i), ref c,
                (uint)Marshal.SizeOf(typeof(WAVEINCAPS))) == 0 ? c.szPname : "?");
        }
        return list;
    }

    public const int SampleRate = 16000;
    /// <summary>
    /// 3200 bytes is 1600 samples of 2 bytes, which is 100 ms at 16000 Hz; eight buffers queue 800
    /// ms.
    /// </summary>
    private const int BufferCount = 8, BufferBytes = 3200;       // 100 ms chunks
    private const uint WHDR_DONE = 1, WAVE_MAPPED = 0x4;
    private const ushort WAVE_FORMAT_PCM = 1;

    private IntPtr _hwi = IntPtr.Zero;
    private readonly IntPtr[] _headers = new IntPtr[BufferCount];
    private readonly IntPtr[] _data = new IntPtr[BufferCount];
    private readonly uint _hdrSize = (uint)Marshal.SizeOf(typeof(WAVEHDR));
    /// <summary>
    /// Buffers complete in the order they were queued, so polling only this one keeps the chunks in
    /// sequence.
    /// </summary>
    private int _next;

    public volatile float Level;            // 0..1 mic input level (RMS of the last chunk), for the settings bar

    /// <summary>
    /// Returns null on success, otherwise a localized message carrying the error code. The first
    /// device whose name contains the text, ignoring case, wins. An empty name or no match keeps id
    /// -1 (the wave mapper) with flags 0.
    /// </summary>
    public string Open(string deviceNamePart)
    {
        IntPtr dev = new IntPtr(-1);
        uint flags = 0;
        if (!string.IsNullOrEmpty(deviceNamePart))
        {
            var devices = ListDevices();
            for (int i = 0; i < devices.Count; i++)
                if (devices[i].IndexOf(deviceNamePart, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    dev = new IntPtr(i); flags = WAVE_MAPPED;
                    Plugin.Log.LogInfo("Microphone: " + devices[i]);
                    break;
                }
            if (flags == 0) Plugin.Log.LogWarning("Microphone «" + deviceNamePart + "» not found, using the default microphone");
        }

        // Block align is 1 channel times 2 bytes; the average rate is 16000 times 2, which is
        // 32000 bytes per second.
        var fmt = new WAVEFORMATEX { wFormatTag = WAVE_FORMAT_PCM, nChannels = 1, nSamplesPerSec = SampleRate,
            wBitsPerSample = 16, nBlockAlign = 2, nAvgBytesPerSec = SampleRate * 2, cbSize = 0 };
        // No callback is given, so finished buffers are found only by Read polling the done flag.
        int rc = waveInOpen(out _hwi, dev, ref fmt, IntPtr.Zero, IntPtr.Zero, flags);
        // The handle is zeroed so that Read returns null and Dispose does nothing.
        if (rc != 0) { _hwi = IntPtr.Zero; return Lang.F("miccapture.open_failed", new object[] { rc }); }

        for (int i = 0; i < BufferCount; i++)
        {
            _data[i] = Marshal.AllocHGlobal(BufferBytes);
            _headers[i] = Marshal.AllocHGlobal((int)_hdrSize);
            var h = new WAVEHDR { lpData = _data[i], dwBufferLength = BufferBytes };
            Marshal.StructureToPtr(h, _headers[i], false);
            waveInPrepareHeader(_hwi, _headers[i], _hdrSize);
            waveInAddBuffer(_hwi, _headers[i], _hdrSize);
        }
        rc = waveInStart(_hwi);
        // The handle and buffers stay allocated here, so Dispose still has to be called after a
        // start failure.
        if (rc != 0) return Lang.F("miccapture.start_failed", new object[] { rc });
        return null;
    }

    /// <summary>Next finished chunk of mic audio, or null if none is ready yet.</summary>
    public byte[] Read()
    {
        if (_hwi == IntPtr.Zero) return null;
        IntPtr ptr = _headers[_next];
        var h = (WAVEHDR)Marshal.PtrToStructure(ptr, typeof(WAVEHDR));
        // While the driver is still filling this buffer, the caller simply polls again later.
        if ((h.dwFlags & WHDR_DONE) == 0) return null;
        int n = (int)h.dwBytesRecorded;
        var pcm = new byte[n];
        if (n > 0) Marshal.Copy(h.lpData, pcm, 0, n);
        // The done flag and byte count are cleared before requeueing, so a later poll does not
        // take the stale chunk as new.
        h.dwFlags &= ~WHDR_DONE;
        h.dwBytesRecorded = 0;
        Marshal.StructureToPtr(h, ptr, false);
        waveInAddBuffer(_hwi, ptr, _hdrSize);
        // Wraps from 7 back to 0.
        _next = (_next + 1) % BufferCount;
        Level = Rms(pcm);
        return pcm;
    }

    /// <summary>RMS of 16-bit PCM, scaled so normal speech lands around 0.5..1.</summary>
    public static float Rms(byte[] pcm)
    {
        // An odd trailing byte is ignored.
        int n = pcm.Length / 2;
        if (n == 0) return 0f;
        double sum = 0;
        for (int i = 0; i < n; i++)
        {
            // Samples are little-endian; bytes 0x10, 0xFF give 0xFF10, which is -240.
            short s = (short)(pcm[i * 2] | (pcm[i * 2 + 1] << 8));
            sum += (double)s * s;
        }
        // An RMS of 4000 gives 0.5, and anything from 8000 up is clamped to 1.
        return (float)System.Math.Min(1.0, System.Math.Sqrt(sum / n) / 8000.0);
    }

    public void Dispose()
    {
        // If no device is open, or Dispose already ran, this returns at once.
        if (_hwi == IntPtr.Zero) return;
        // The reset returns the queued buffers, so they can be unprepared before their memory is
        // freed.
        waveInReset(_hwi);
        for (int i = 0; i < BufferCount; i++)
        {
            if (_headers[i] != IntPtr.Zero) { waveInUnprepareHeader(_hwi, _headers[i], _hdrSize); Marshal.FreeHGlobal(_headers[i]); _headers[i] = IntPtr.Zero; }
            if (_data[i] != IntPtr.Zero) { Marshal.FreeHGlobal(_data[i]); _data[i] = IntPtr.Zero; }
        }
        waveInClose(_hwi);
        _hwi = IntPtr.Zero;
    }
}
