/*
 * Runs offline speech recognition on a background thread. Create starts that thread, which loads
 * the native Vosk library, model and recognizer, opens the microphone and then polls it for audio
 * chunks. Other threads only set volatile request flags (start, stop, reset, reopen), and the
 * recognizer thread applies them in HandleCommands at the top of each loop pass, so the native
 * handles and the mic are used by that thread alone. While not listening, the most recent chunks
 * are kept as a preroll and fed in when listening starts. Recognized text comes back as
 * VoiceEvents through a locked queue that callers drain with TryDequeue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace Galdr
{
    // What the recognizer thread produces: a partial hypothesis or final phrases
    public class VoiceEvent
    {
        public bool Partial;          // partial = still being spoken
        public string[] Texts;        // candidate phrases, best first
    }

    // Offline speech recognition: winmm microphone + libvosk in a background thread
    public sealed class VoiceEngine
    {
        /// <summary>
        /// Set by Create; ApplyMic can replace it with a new engine.
        /// </summary>
        public static VoiceEngine Instance;

        /// <summary>
        /// Ready is true only between a successful Init and the thread's exit; Loading spans from
        /// Start until Init returns.
        /// </summary>
        public volatile bool Ready;           // model loaded, mic opened
        public volatile string Error;         // load/startup error
        public volatile bool Loading;

        // Listening state is driven by the hotkey
        public bool IsListening { get { return _listening || _startReq; } }
        public volatile string MicError;      // set if the mic couldn't be opened
        /// <summary>
        /// Reads the meter value the mic updates on the recognizer thread for each chunk; 0 when no
        /// mic object exists.
        /// </summary>
        public float MicLevel => _mic == null ? 0 : _mic.Level;

        private MicCapture _mic;
        private System.IntPtr _model = System.IntPtr.Zero;
        private System.IntPtr _rec = System.IntPtr.Zero;

        private System.Threading.Thread _thread;
        private volatile bool _run;
        /// <summary>
        /// Set by callers and cleared by the recognizer thread once handled.
        /// </summary>
        private volatile bool _startReq, _stopReq, _resetReq;
        /// <summary>
        /// _listening and _lastPartial are written only on the recognizer thread.
        /// </summary>
        private bool _listening;
        private string _lastPartial = "";

        private readonly Queue<VoiceEvent> _events = new Queue<VoiceEvent>();
        /// <summary>
        /// Recent chunks kept while not listening; filled and drained only on the recognizer
        /// thread.
        /// </summary>
        private readonly Queue<byte[]> _preroll = new Queue<byte[]>();
        private const int PrerollChunks = 4; // 400 ms before the hotkey press is also fed in

        public static void Create()
        {
            // Further calls do nothing while an instance exists.
            if (Instance != null) return;
            Instance = new VoiceEngine();
            Instance.Start();
        }

        private void Start()
        {
            _run = true;
            Loading = true;
            // A background thread, so it does not keep the process alive on exit.
            _thread = new System.Threading.Thread(ThreadMain) { IsBackground = true, Name = "Galdr.Voice" };
            _thread.Start();
        }

        public void Shutdown()
        {
            // The loop exits at its next check of _run, and the finally block frees native
            // resources. Join waits at most one second, so a thread still inside Init finishes its
            // own cleanup later.
            _run = false;
            try { if (_thread != null) _thread.Join(1000); } catch { }
        }

        public void StartListening()
        {
            // Ignored until initialization has succeeded, so a press during loading is dropped.
            if (!Ready) return;
            // Each request clears the opposite one, so when a start and a stop both arrive before
            // the thread polls, only the later one takes effect.
            _stopReq = false;
            _startReq = true;
        }

        public void StopListening()
        {
            _startReq = false;
            _stopReq = true;
        }

        public void ResetUtterance()
        {
            // Acted on only if the engine is listening when the thread handles it; otherwise it is
            // dropped.
            _resetReq = true;
        }

        // Mic changed in settings or device plugged in: reopen on the recognizer thread
        private volatile bool _reopenReq;

        public void ReopenMic()
        {
            _reopenReq = true;
        }

        // Apply the microphone setting right away while the game runs
        public static void ApplyMic()
        {
            // With no engine one is created; a ready engine reopens its mic on its own thread; an
            // engine that is still loading is left alone.
            if (Instance == null) { Create(); return; }
            if (Instance.Ready) { Instance.ReopenMic(); return; }
            // Not loading and not ready - recreate so the engine picks up the new mic
            if (!Instance.Loading) { Instance = null; Create(); }
        }

        public static List<string> Devices()
        {
            return MicCapture.ListDevices();
        }

        public bool TryDequeue(out VoiceEvent e)
        {
            lock (_events)
            {
                // The lock pairs with Push, which runs on the recognizer thread.
                if (_events.Count > 0) { e = _events.Dequeue(); return true; }
            }
            e = null;
            return false;
        }

        private void Push(VoiceEvent e)
        {
            lock (_events) _events.Enqueue(e);
        }

        // -------------------------------------------------------------------------
        // Recognizer thread
        // -------------------------------------------------------------------------

        private string ModelDir()
        {
            var cfg = GaldrConfig.ModelPath.Value;
            // An empty setting falls back to a "model" folder under the plugin directory.
            return string.IsNullOrEmpty(cfg) ? Path.Combine(Plugin.PluginDir, "model") : cfg;
        }

        /// <summary>
        /// Returns null on success or a localized message. Steps run in order: native library,
        /// model, recognizer, microphone. Each handle is stored in a field as soon as it exists, so
        /// Cleanup also frees a setup that stopped partway.
        /// </summary>
        private string Init()
        {
            string nativeDir = Path.Combine(Plugin.PluginDir, "native");
            string libErr = VoskNative.Load(nativeDir);
            if (libErr != null) return libErr;
            VoskNative.vosk_set_log_level(-1);

            string modelDir = ModelDir();
            // Only the folder and its am subfolder are checked here; other problems surface as a
            // failed model open below.
            if (!Directory.Exists(modelDir) || !Directory.Exists(Path.Combine(modelDir, "am")))
                return Lang.T("Модель не найдена в «", "Speech model not found in «") + modelDir + Lang.T("». Внутри папки должны лежать am, conf, graph.", "». The folder must contain am, conf, graph.");

            // The path reaches Vosk as the ANSI bytes built by PathBytes.
            _model = VoskNative.vosk_model_new(VoskNative.PathBytes(modelDir));
            if (_model == System.IntPtr.Zero)
                return Lang.T("Vosk не смог открыть модель «", "Vosk couldn't open the model «") + modelDir + Lang.T("». Попробуйте путь без кириллицы, например C:\\Galdr\\model.", "». Try a path without non-Latin letters, e.g. C:\\Galdr\\model.");

            // The rate has to match the 16 kHz the mic records.
            _rec = VoskNative.vosk_recognizer_new(_model, MicCapture.SampleRate);
            if (_rec == System.IntPtr.Zero) return Lang.T("Не удалось создать распознаватель", "Couldn't create the recognizer");
            // With alternatives enabled, a result JSON can hold several "text" fields, which
            // ParseTexts collects in order.
            VoskNative.vosk_recognizer_set_max_alternatives(_rec, 3);

            // Log available microphones so users can copy the exact name
            var names = MicCapture.ListDevices();
            Plugin.Log.LogInfo("Микрофоны в системе: " + (names.Count == 0 ? "нет" : string.Join(" | ", names.ToArray())));

            _mic = new MicCapture();
            // Unlike a later reopen, a mic failure here fails the whole startup and leaves Ready
            // false.
            string micErr = _mic.Open(GaldrConfig.MicDevice.Value);
            if (micErr != null) return micErr;
            return null;
        }

        private void ThreadMain()
        {
            try
            {
                string initErr = Init();
                // Cleared before the error check, so a failure shows up as Error being set with
                // Loading false.
                Loading = false;
                if (initErr != null)
                {
                    Error = initErr;
                    Plugin.Log.LogError("Голос: " + initErr);
                    return;
                }
                Ready = true;
                Plugin.Log.LogInfo("Распознавание речи готово");

                while (_run)
                {
                    HandleCommands();
                    var chunk = _mic.Read();
                    if (chunk == null)
                    {
                        // No buffer has finished yet; a 10 ms pause keeps the loop from spinning
                        // and is well under the 100 ms chunk length.
                        System.Threading.Thread.Sleep(10);
                        continue;
                    }
                    if (_listening)
                        Feed(chunk);
                    else
                    {
                        // Anything beyond four chunks is dropped, so the preroll holds only the
                        // most recent audio.
                        _preroll.Enqueue(chunk);
                        while (_preroll.Count > PrerollChunks) _preroll.Dequeue();
                    }
                }
            }
            catch (Exception e)
            {
                Error = Lang.T("Сбой распознавания: ", "Recognition failed: ") + e.Message;
                Plugin.Log.LogError(e.ToString());
            }
            finally
            {
                // Runs after a normal stop, an init failure or a crash alike, so native resources
                // are freed on every exit from the try block.
                Ready = false;
                Loading = false;
                Cleanup();
            }
        }

        // Pick up a microphone changed in settings or a newly plugged-in device
        private void HandleCommands()
        {
            // Handled first, so a start in the same pass already uses the new device; the preroll
            // is cleared because it came from the previous one.
            if (_reopenReq)
            {
                _reopenReq = false;
                try { if (_mic != null) _mic.Dispose(); } catch { }
                _mic = new MicCapture();
                MicError = _mic.Open(GaldrConfig.MicDevice.Value);
                if (MicError != null) Plugin.Log.LogWarning("Микрофон: " + MicError);
                _preroll.Clear();
            }
            if (_startReq)
            {
                _startReq = false;
                // Resetting drops any state left from the previous utterance before the preroll
                // and new audio go in.
                VoskNative.vosk_recognizer_reset(_rec);
                _lastPartial = "";
                _listening = true;
                // Feed preroll first so the first syllable isn't cut off
                while (_preroll.Count > 0) Feed(_preroll.Dequeue());
            }
            // Restarts recognition in the middle of an utterance without leaving listening mode.
            if (_resetReq)
            {
                _resetReq = false;
                if (_listening)
                {
                    VoskNative.vosk_recognizer_reset(_rec);
                    _lastPartial = "";
                }
            }
            // Handled after start, so if both flags are seen in one pass the utterance opens,
            // takes the preroll and is finalized at once.
            if (_stopReq)
            {
                _stopReq = false;
                if (_listening)
                {
                    _listening = false;
                    // The final result flushes whatever audio Vosk still holds. The event is
                    // pushed even with no text, so each stop while listening produces one final
                    // event here.
                    string json = VoskNative.Utf8(VoskNative.vosk_recognizer_final_result(_rec));
                    var texts = ParseTexts(json);
                    Push(new VoiceEvent { Partial = false, Texts = texts });
                    _lastPartial = "";
                }
            }
        }

        /// <summary>
        /// A return of 1 means Vosk closed an utterance and a full result is ready, and 0 means a
        /// partial hypothesis; other values are ignored.
        /// </summary>
        private void Feed(byte[] chunk)
        {
            if (chunk.Length == 0) return;
            int silence = VoskNative.vosk_recognizer_accept_waveform(_rec, chunk, chunk.Length);
            if (silence == 1)
            {
                string json = VoskNative.Utf8(VoskNative.vosk_recognizer_result(_rec));
                var texts = ParseTexts(json);
                // Empty endpoint results are dropped, unlike the one produced at stop.
                if (texts.Length > 0 && texts[0].Length > 0)
                    Push(new VoiceEvent { Partial = false, Texts = texts });
                // Clearing _lastPartial lets the next utterance push a partial even if it repeats
                // the previous text.
                _lastPartial = "";
                return;
            }
            if (silence == 0)
            {
                string json = VoskNative.Utf8(VoskNative.vosk_recognizer_partial_result(_rec));
                var m = PartialRe.Match(json);
                string t = m.Success ? Unescape(m.Groups[1].Value).Trim() : "";
                // Partials are pushed only when the text changes, so an unchanged hypothesis
                // across several 100 ms chunks gives one event.
                if (t.Length > 0 && t != _lastPartial)
                {
                    _lastPartial = t;
                    Push(new VoiceEvent { Partial = true, Texts = new[] { t } });
                }
            }
        }

        /// <summary>
        /// Captures a JSON string value that may contain backslash escapes, e.g. "text" : "a \"b\""
        /// captures a \"b\".
        /// </summary>
        private static readonly Regex TextRe = new Regex("\"text\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        private static readonly Regex PartialRe = new Regex("\"partial\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");

        /// <summary>
        /// Collects every text value in order, trimmed, skipping empty and duplicate ones, so
        /// identical alternatives collapse into one entry.
        /// </summary>
        private static string[] ParseTexts(string json)
        {
            var list = new List<string>();
            foreach (Match m in TextRe.Matches(json))
            {
                string t = Unescape(m.Groups[1].Value).Trim();
                if (t.Length > 0 && !list.Contains(t)) list.Add(t);
            }
            return list.ToArray();
        }

        private static string Unescape(string s)
        {
            // Strings without a backslash skip Regex.Unescape, and if unescaping throws the raw
            // text is kept.
            if (s.IndexOf('\\') < 0) return s;
            try { return Regex.Unescape(s); } catch { return s; }
        }

        private void Cleanup()
        {
            try
            {
                if (_mic != null) { _mic.Dispose(); _mic = null; }
                // The recognizer is freed before the model it was created from.
                if (_rec != System.IntPtr.Zero) { VoskNative.vosk_recognizer_free(_rec); _rec = System.IntPtr.Zero; }
                if (_model != System.IntPtr.Zero) { VoskNative.vosk_model_free(_model); _model = System.IntPtr.Zero; }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Очистка голоса: " + e.Message); }
        }
    }
}
