/*
 * Binds the libvosk C API through P/Invoke and prepares the process to load it. Load checks that
 * libvosk and its runtime DLLs exist in a given folder and loads them from there, after which the
 * DllImport calls resolve. PathBytes and Utf8 convert strings to and from the null-terminated byte
 * form those functions use.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;

namespace Galdr
{
    // P/Invoke bindings for libvosk.dll (Vosk speech recognition)
    internal static class VoskNative
    {
        /// <summary>
        /// Load has to succeed before any import below is called, so that this name resolves to the
        /// library already loaded from the plugin folder.
        /// </summary>
        private const string Lib = "libvosk";

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern void vosk_set_log_level(int level);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr vosk_model_new(byte[] path);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern void vosk_model_free(IntPtr model);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr vosk_recognizer_new(IntPtr model, float sampleRate);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern void vosk_recognizer_set_max_alternatives(IntPtr rec, int max);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int vosk_recognizer_accept_waveform(IntPtr rec, byte[] data, int length);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr vosk_recognizer_result(IntPtr rec);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr vosk_recognizer_partial_result(IntPtr rec);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr vosk_recognizer_final_result(IntPtr rec);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern void vosk_recognizer_reset(IntPtr rec);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern void vosk_recognizer_free(IntPtr rec);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool SetDllDirectoryW(string path);
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr LoadLibraryW(string path);

        private static bool _loaded;

        // Vosk dependencies must be loadable before libvosk. SetDllDirectory covers
        // libgcc/libwinpthread/libstdc++; load them explicitly to fail loud if one is missing.
        public static string Load(string dir)
        {
            // Once loaded, later calls return success at once without checking the files again.
            if (_loaded) return null;
            // Loaded in this order, ending with libvosk, so its dependencies are already in the
            // process when it loads.
            string[] deps = { "libwinpthread-1.dll", "libgcc_s_seh-1.dll", "libstdc++-6.dll", "libvosk.dll" };
            foreach (var d in deps)
                if (!File.Exists(Path.Combine(dir, d))) return Lang.T("Нет файла ", "Missing file ") + d + Lang.T(" в папке ", " in folder ") + dir;
            SetDllDirectoryW(dir);
            foreach (var d in deps)
            {
                // GetLastWin32Error gives the loader's code here because the import sets
                // SetLastError.
                if (LoadLibraryW(Path.Combine(dir, d)) == IntPtr.Zero)
                    return Lang.T("Не удалось загрузить ", "Couldn't load ") + d + Lang.T(" (код ", " (code ") + Marshal.GetLastWin32Error() + ")";
            }
            _loaded = true;
            return null;
        }

        public static byte[] PathBytes(string path)
        {
            // Null-terminated path in the system ANSI code page
            var b = Encoding.Default.GetBytes(path);
            // The array is one byte longer and starts zeroed, so its last byte is the terminator;
            // a 12-byte path gives a 13-byte array.
            var zero = new byte[b.Length + 1];
            Buffer.BlockCopy(b, 0, zero, 0, b.Length);
            return zero;
        }

        public static string Utf8(IntPtr p)
        {
            // A null pointer yields an empty string, which ParseTexts turns into no texts.
            if (p == IntPtr.Zero) return "";
            int len = 0;
            while (Marshal.ReadByte(p, len) != 0) len++;
            var buf = new byte[len];
            Marshal.Copy(p, buf, 0, len);
            return Encoding.UTF8.GetString(buf);
        }
    }
}
