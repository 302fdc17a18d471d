/*
 * Binds the speech recogniser's C functions and the Windows loader calls needed to reach them.
 * Load has to succeed first, bringing the library and its runtime DLLs into the process from one
 * folder so the extern declarations can resolve. PathBytes prepares the zero-terminated path that
 * vosk_model_new expects, and Utf8 turns the result pointers the recogniser returns into strings.
 * The only shared state is the flag that makes Load run once.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Galdr
{
    // libvosk, the speech recogniser, called directly.
    internal static class VoskNative
    {
        const string Lib = "libvosk";

        // ---- vosk.h ----
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern void vosk_set_log_level(int level);
        /// <summary>
        /// A byte array rather than a string, so the marshaller passes the encoded path as it is;
        /// it must end in a zero byte, as PathBytes provides.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr vosk_model_new(byte[] path);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern void vosk_model_free(IntPtr model);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr vosk_recognizer_new(IntPtr model, float sampleRate);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern void vosk_recognizer_set_max_alternatives(IntPtr rec, int max);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int vosk_recognizer_accept_waveform(IntPtr rec, byte[] data, int length);
        /// <summary>
        /// Results come back as raw pointers rather than strings, so the marshaller neither takes
        /// ownership of the native text nor frees it; read them with Utf8.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr vosk_recognizer_result(IntPtr rec);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr vosk_recognizer_partial_result(IntPtr rec);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr vosk_recognizer_final_result(IntPtr rec);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern void vosk_recognizer_reset(IntPtr rec);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern void vosk_recognizer_free(IntPtr rec);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool SetDllDirectoryW(string path);
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr LoadLibraryW(string path);
        static bool _loaded;

        // libvosk needs the MinGW runtime DLLs beside it; all of them are loaded from the
        // given folder, which is also added to the DLL search path. Returns an error message,
        // or null on success.
        public static string Load(string dir)
        {
            // Once loaded, any later call returns success at once, whatever folder it names.
            if (_loaded) return null;
            // The runtime dependencies come before libvosk.dll so that its imports are already in
            // the process when it loads.
            var deps = new[] { "libwinpthread-1.dll", "libgcc_s_seh-1.dll", "libstdc++-6.dll", "libvosk.dll" };
            foreach (var d in deps)
                if (!File.Exists(Path.Combine(dir, d))) return Lang.F("vosknative.missing_n", d, dir);
            SetDllDirectoryW(dir);
            foreach (var d in deps)
                if (LoadLibraryW(Path.Combine(dir, d)) == IntPtr.Zero)
                    return Lang.F("vosknative.load_failed", d, Marshal.GetLastWin32Error());
            _loaded = true;
            return null;
        }

        public static byte[] PathBytes(string path)
        {
            // vosk_model_new takes the path as ANSI (CP1251 on a Russian build).
            var body = Encoding.Default.GetBytes(path);
            // The new array starts zeroed, so the extra last byte is the terminator: a 4-byte path
            // yields 5 bytes ending in 0.
            var b = new byte[body.Length + 1];
            System.Buffer.BlockCopy(body, 0, b, 0, body.Length);
            return b;
        }

        public static string Utf8(IntPtr p)
        {
            if (p == IntPtr.Zero) return "";
            int n = 0;
            while (Marshal.ReadByte(p, n) != 0) n++;
            var buf = new byte[n];
            Marshal.Copy(p, buf, 0, n);
            return Encoding.UTF8.GetString(buf);
        }
    }
}
