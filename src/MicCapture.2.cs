/*
 * Records 16 kHz 16-bit mono PCM from a Windows input device through winmm, with no callback. Open
 * picks a device by name fragment, opens it and queues a ring of unmanaged buffers. Read is then
 * polled to take finished buffers in queue order, copy them out, hand them back to the driver and
 * update Level. Dispose stops capture and frees the buffers. ListDevices returns names in
 * device-id order, which Open relies on when it turns a list index into a device id, and Read and
 * Dispose do nothing unless waveInOpen succeeded, as shown by a non-zero handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Galdr
{
    // Mic capture via winmm.dll - no NAudio etc., the DLL ships with Windows
    internal sealed class MicCapture : IDisposable
    {
        public const int SampleRate = 16000;
        /// <summary>
        /// Eight 100 ms buffers give up to 800 ms of queued capture between Read calls.
        /// </summary>
        private const int BufferCount = 8;
        private const int BufferBytes = 3200; // 100 ms at 16 kHz 16-bit mono
        /// <summary>
        /// Bit the driver sets in a header's dwFlags once it has filled that buffer; Read polls it.
        /// </summary>
        private const uint WHDR_DONE = 1;
        private const uint WAVE_MAPPED = 4;
        private const ushort WAVE_FORMAT_PCM = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct WAVEFORMATEX
        {
            public ushort wFormatTag, nChannels;
            public uint nSamplesPerSec, nAvgBytesPerSec;
            public ushort nBlockAlign, wBitsPerSample, cbSize;
        }

        /// <summary>
        /// Mirrors the native wave header; the IntPtr fields are pointer-sized, so the layout
        /// matches in both 32- and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WAVEHDR
        {
            public IntPtr lpData;
            public uint dwBufferLength;
            public uint dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags;
            public uint dwLoops;
            public IntPtr lpNext;
            public IntPtr reserved;
        }

        /// <summary>
        /// Unicode layout for waveInGetDevCapsW, with the device name as an inline 32-character
        /// buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WAVEINCAPS
        {
            public ushort wMid, wPid;
            public uint vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;
            public uint dwFormats;
            public ushort wChannels, wReserved1;
        }

        [DllImport("winmm.dll")] private static extern int waveInOpen(out IntPtr hwi, IntPtr deviceId, ref WAVEFORMATEX fmt, IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll")] private static extern int waveInPrepareHeader(IntPtr hwi, IntPtr hdr, uint size);
        [DllImport("winmm.dll")] private static extern int waveInUnprepareHeader(IntPtr hwi, IntPtr hdr, uint size);
        [DllImport("winmm.dll")] private static extern int waveInAddBuffer(IntPtr hwi, IntPtr hdr, uint size);
        [DllImport("winmm.dll")] private static extern int waveInStart(IntPtr hwi);
        [DllImport("winmm.dll")] private static extern int waveInReset(IntPtr hwi);
        [DllImport("winmm.dll")] private static extern int waveInClose(IntPtr hwi);
        [DllImport("winmm.dll")] private static extern uint waveInGetNumDevs();
        [DllImport("winmm.dll", EntryPoint = "waveInGetDevCapsW", CharSet = CharSet.Unicode)] private static extern int waveInGetDevCaps(IntPtr deviceId, ref WAVEINCAPS caps, uint size);

        /// <summary>
        /// Each list index equals the device id, so a failed query adds "?" instead of skipping,
        /// which keeps later names at their ids.
        /// </summary>
        public static List<string> ListDevices()
        {
            var list = new List<string>();
            uint n = waveInGetNumDevs();
            for (uint i = 0; i < n; i++)
            {
                var caps = new WAVEINCAPS();
                if (waveInGetDevCaps((IntPtr)i, ref caps, (uint)Marshal.SizeOf(typeof(WAVEINCAPS))) == 0) list.Add(caps.szPname);
                else list.Add("?");
            }
            return list;
        }

        private IntPtr _hwi = IntPtr.Zero;
        private readonly IntPtr[] _headers = new IntPtr[BufferCount];
        private readonly IntPtr[] _data = new IntPtr[BufferCount];
        /// <summary>
        /// Computed once and passed to every prepare, add and unprepare call.
        /// </summary>
        private readonly uint _hdrSize = (uint)Marshal.SizeOf(typeof(WAVEHDR));
        /// <summary>
        /// Index of the buffer Read expects to complete next; counts 0 to 7 and wraps.
        /// </summary>
        private int _next;
        /// <summary>
        /// Written on the thread that calls Read and volatile so other threads can read the meter
        /// value.
        /// </summary>
        public volatile float Level;

        // deviceNamePart: part of the microphone name, or empty = default device
        public string Open(string deviceNamePart)
        {
            // With no name match, id -1 (WAVE_MAPPER) opens the default device.
            IntPtr devId = new IntPtr(-1);
            uint flags = 0;
            if (!string.IsNullOrEmpty(deviceNamePart))
            {
                var devs = ListDevices();
                // The first case-insensitive substring match wins, e.g. "usb" picks the first
                // device whose name contains "USB".
                for (int i = 0; i < devs.Count; i++)
                    if (devs[i].IndexOf(deviceNamePart, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        devId = new IntPtr(i); flags = WAVE_MAPPED;
                        Plugin.Log.LogInfo("Микрофон: " + devs[i]);
                        break;
                    }
                // flags stays 0 only when no name matched, so it doubles as the not-found test.
                if (flags == 0) Plugin.Log.LogWarning("Микрофон «" + deviceNamePart + "» не найден, беру микрофон по умолчанию");
            }
            // nBlockAlign 2 and nAvgBytesPerSec 32000 follow from one channel of 2-byte samples at
            // 16000 Hz.
            var fmt = new WAVEFORMATEX
            {
                wFormatTag = WAVE_FORMAT_PCM, nChannels = 1, nSamplesPerSec = SampleRate,
                wBitsPerSample = 16, nBlockAlign = 2, nAvgBytesPerSec = SampleRate * 2, cbSize = 0
            };
            // No callback is registered, so completion is learned only by polling WHDR_DONE in
            // Read. The method returns null on success or a localized error text.
            int r = waveInOpen(out _hwi, devId, ref fmt, IntPtr.Zero, IntPtr.Zero, flags);
            // Zeroing the handle makes Read return null and Dispose do nothing; no buffers have
            // been allocated yet.
            if (r != 0) { _hwi = IntPtr.Zero; return Lang.T("Не удалось открыть микрофон (код ", "Couldn't open the microphone (code ") + r + ")"; }

            // Each buffer gets its own unmanaged data block and header, so their addresses stay
            // fixed while the driver writes into them.
            for (int i = 0; i < BufferCount; i++)
            {
                _data[i] = Marshal.AllocHGlobal(BufferBytes);
                _headers[i] = Marshal.AllocHGlobal((int)_hdrSize);
                var h = new WAVEHDR { lpData = _data[i], dwBufferLength = BufferBytes };
                Marshal.StructureToPtr(h, _headers[i], false);
                waveInPrepareHeader(_hwi, _headers[i], _hdrSize);
                waveInAddBuffer(_hwi, _headers[i], _hdrSize);
            }
            r = waveInStart(_hwi);
            if (r != 0) return Lang.T("Не удалось запустить запись (код ", "Couldn't start recording (code ") + r + ")";
            return null;
        }

        // Returns the next ready PCM chunk or null. Must be called on one thread.
        public byte[] Read()
        {
            if (_hwi == IntPtr.Zero) return null;
            // Only the header at _next is checked, so buffers are taken strictly in the order they
            // were queued.
            IntPtr hp = _headers[_next];
            var h = (WAVEHDR)Marshal.PtrToStructure(hp, typeof(WAVEHDR));
            if ((h.dwFlags & WHDR_DONE) == 0) return null;
            int n = (int)h.dwBytesRecorded;
            var pcm = new byte[n];
            if (n > 0) Marshal.Copy(h.lpData, pcm, 0, n);
            // Clearing the done flag and the count before re-adding stops the next poll from
            // reading this buffer again until the driver refills it.
            h.dwFlags &= ~WHDR_DONE;
            h.dwBytesRecorded = 0;
            Marshal.StructureToPtr(h, hp, false);
            // The header stays prepared, so it goes straight back to the driver.
            waveInAddBuffer(_hwi, hp, _hdrSize);
            _next = (_next + 1) % BufferCount;

            // Level for the mic meter in settings
            Level = Rms(pcm);
            return pcm;
        }

        private static float Rms(byte[] pcm)
        {
            // Samples are little-endian 16-bit; an odd trailing byte is ignored.
            int samples = pcm.Length / 2;
            if (samples == 0) return 0;
            double acc = 0;
            for (int i = 0; i < samples; i++)
            {
                // The cast to short restores the sign, e.g. bytes 0x18, 0xFC give -1000.
                short s = (short)(pcm[i * 2] | (pcm[i * 2 + 1] << 8));
                acc += (double)s * s;
            }
            // The RMS is scaled so 8000 maps to 1 and louder input is clamped; a constant sample
            // of 4000 gives 0.5.
            return (float)Math.Min(1, Math.Sqrt(acc / samples) / 8000);
        }

        public void Dispose()
        {
            if (_hwi == IntPtr.Zero) return;
            // Reset makes the driver return all queued buffers, which has to happen before they
            // can be unprepared and freed.
            waveInReset(_hwi);
            for (int i = 0; i < BufferCount; i++)
            {
                if (_headers[i] != IntPtr.Zero) { waveInUnprepareHeader(_hwi, _headers[i], _hdrSize); Marshal.FreeHGlobal(_headers[i]); _headers[i] = IntPtr.Zero; }
                if (_data[i] != IntPtr.Zero) { Marshal.FreeHGlobal(_data[i]); _data[i] = IntPtr.Zero; }
            }
            waveInClose(_hwi);
            // With the handle zeroed, a second Dispose and any later Read do nothing.
            _hwi = IntPtr.Zero;
        }
    }
}
