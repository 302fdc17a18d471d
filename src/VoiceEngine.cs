using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Configuration;
using UnityEngine;
using static Galdr.UiKit;

namespace Galdr;

public class VoiceEvent
{
    /// <summary>
    /// Partial texts may still change; a committed event ends that piece of speech.
    /// </summary>
    public bool Partial;          // true: still believed, false: committed
    public string[] Texts;
}

/// <summary>
/// Speech recognition against the Vosk model of the chosen language, on a background thread.
///
/// Audio comes from our own waveIn capture (MicCapture); Unity's Microphone class gives
/// nothing on Wine/Proton. Capture runs continuously from Init() on, but listening is
/// only ON between StartListening()/StopListening() — so ambient talk is never
/// transcribed, and nothing spools into Vosk's buffers outside an utterance.
/// </summary>
public sealed class VoiceEngine
{
    public static VoiceEngine Instance;

    public volatile bool Ready;
    public volatile string Error;
    public volatile bool Loading;

    private IntPtr _model = IntPtr.Zero;
    private IntPtr _rec = IntPtr.Zero;
    private MicCapture _mic;
    private Thread _thread;

    /// <summary>Perf instrumentation (read by the statistics).</summary>
    public static long AudioMs, FeedUs, FinalMs, FinalN;
    public static int LoadMs = -1;                    // model + mic open at startup, ms (-1 = still loading)

    private volatile bool _run;
    /// <summary>
    /// Set from the game thread and consumed only on the voice thread in HandleCommands.
    /// _listening, _preroll and _rec are touched only there.
    /// </summary>
    private volatile bool _startReq, _stopReq, _resetReq;
    private bool _listening;
    private string _lastPartial = "";

    /// <summary>
    /// Counts a start the thread has not picked up yet, so callers see listening at once.
    /// </summary>
    public bool IsListening { get { return _listening || _startReq; } }
    public float MicLevel { get { return _mic == null ? 0f : _mic.Level; } }
    private readonly Queue<VoiceEvent> _events = new Queue<VoiceEvent>();
    private readonly Queue<byte[]> _preroll = new Queue<byte[]>();
    /// <summary>
    /// Four 100 ms chunks.
    /// </summary>
    private const int PrerollChunks = 4;              // keep a little audio from before the start (~400 ms)
    /// <summary>
    /// Pulls every "text" value from Vosk's JSON, which holds several when alternatives are on.
    /// Escaped quotes inside a value are allowed.
    /// </summary>
    private static readonly Regex TextRe = new Regex(@"""text""\s*:\s*""((?:[^""\\]|\\.)*)""");
    private static readonly Regex PartialRe = new Regex(@"""partial""\s*:\s*""((?:[^""\\]|\\.)*)""");
    private string _modelDir;
    private volatile bool _reopenReq;
    public volatile string MicError;                  // if no microphone could be opened at all

    public static void Create()
    {
        // A second call while an engine exists does nothing.
        if (Instance != null) return;
        Instance = new VoiceEngine();
        Instance.Start();
    }

    /// <summary>The language that was chosen at startup; a restart applies changes.</summary>
    public string LangCode { get; private set; }

    private void Start()
    {
        VoiceLang.Rescan();
        LangCode = VoiceLang.Choose();
        VoiceLang.Current = LangCode;
        _modelDir = VoiceLang.ModelDir(LangCode);
        _run = true;
        Loading = true;
        _thread = new Thread(ThreadMain) { IsBackground = true, Name = "Galdr.Voice" };
        _thread.Start();
    }

    public void Shutdown()
    {
        _run = false;
        // Waits at most one second. The thread is a background thread, so it cannot hold the
        // process open if it overruns.
        try { if (_thread != null) _thread.Join(1000); } catch { }
    }

    public void StartListening()
    {
        // Ignored until the model and microphone are up.
        if (!Ready) return;
        _stopReq = false;             // cancels a stop the thread has not consumed yet
        _startReq = true;
    }
    /// <summary>
    /// Also drops a pending start, so a press shorter than one loop pass never begins an utterance.
    /// </summary>
    public void StopListening() { _startReq = false; _stopReq = true; }
    public void ResetUtterance() { _resetReq = true; }
    /// <summary>Re-open the microphone (the device setting changed).</summary>
    public void ReopenMic() { _reopenReq = true; }

    /// <summary>Apply a change of the microphone setting: switch now if recognition is up,
    /// otherwise the engine is restarted (it re-opens the microphone at startup).</summary>
    public static void ApplyMic()
    {
        if (Instance == null)
        {
            // The microphone was unavailable at startup (or the engine failed): retry.
            Create();
            return;
        }
        if (Instance.Ready) { Instance.ReopenMic(); return; }
        // While loading, nothing is done here; Init reads the device setting only after the model
        // has loaded.
        if (!Instance.Loading) { Instance = null; Create(); }
    }

    /// <summary>Names of the microphones Windows sees.</summary>
    public static System.Collections.Generic.List<string> Devices() { return MicCapture.ListDevices(); }

    /// <summary>Tears down the running engine and starts a fresh one in the chosen
    /// language — recognition works without restarting the game.</summary>
    public static void ApplyLanguage()
    {
        if (Instance != null) { Instance.Shutdown(); Instance = null; }
        Create();
    }

    /// <summary>Next partial or committed word list, in the order it was spoken.</summary>
    public bool TryDequeue(out VoiceEvent e)
    {
        lock (_events)
        {
            if (_events.Count > 0) { e = _events.Dequeue(); return true; }
        }
        e = null;
        return false;
    }

    private void Push(VoiceEvent e)
    {
        lock (_events) _events.Enqueue(e);
    }

    private string Init()
    {
        string native = VoskNative.Load(System.IO.Path.Combine(Plugin.PluginDir, "native"));
        if (native != null) return native;
        VoskNative.vosk_set_log_level(-1);

        string model = _modelDir;
        if (string.IsNullOrEmpty(model)) return VoiceLang.Missing(LangCode);
        if (!Directory.Exists(model) || !Directory.Exists(Path.Combine(model, "am")))
            return Lang.F("voiceengine.no_model_in", new object[] { model });              // still unpacking, or damaged install

        _model = VoskNative.vosk_model_new(VoskNative.PathBytes(model));
        if (_model == IntPtr.Zero) return Lang.F("voiceengine.cant_open", new object[] { model });
        _rec = VoskNative.vosk_recognizer_new(_model, MicCapture.SampleRate);
        if (_rec == IntPtr.Zero) return Lang.T("voiceengine.couldn_t_create_the_recognizer");
        // The results then list up to three texts; ParseTexts removes duplicates.
        VoskNative.vosk_recognizer_set_max_alternatives(_rec, 3);

        var devices = MicCapture.ListDevices();
        Plugin.Log.LogInfo("Microphones: " + (devices.Count == 0 ? "none" : string.Join(" | ", devices.ToArray())));
        _mic = new MicCapture();
        string micError = _mic.Open(GaldrConfig.MicDevice.Value);
        if (micError != null) return micError;
        return null;
    }

    private void ThreadMain()
    {
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            string err = Init();
            // Clamped so a very long load cannot overflow the int.
            LoadMs = (int)Math.Min(int.MaxValue, sw.ElapsedMilliseconds);
            Loading = false;
            if (err != null)
            {
                Error = err;
                Plugin.Log.LogError("Voice: " + err);
                return;
            }
            Ready = true;
            Plugin.Log.LogInfo("Speech recognition ready (" + LangCode + ": " + _modelDir + ")");

            while (_run)
            {
                HandleCommands();

                byte[] chunk = _mic.Read();
                // The 10 ms sleep is well under the 100 ms chunk length, so chunks are picked up
                // promptly.
                if (chunk == null) { Thread.Sleep(10); continue; }

                if (!_listening)
                {
                    // Keep a short preroll so the start of an utterance is not clipped.
                    _preroll.Enqueue(chunk);
                    while (_preroll.Count > PrerollChunks) _preroll.Dequeue();
                    continue;
                }

                Feed(chunk);
            }
        }
        catch (Exception e)
        {
            Error = Lang.F("voiceengine.failed_n", new object[] { e.Message });
            Plugin.Log.LogError(e);
        }
        finally
        {
            // Runs on success, error and shutdown alike, so StartListening stops accepting once
            // the thread is gone.
            Ready = false;
            Loading = false;
            Cleanup();
        }
    }

    private void HandleCommands()
    {
        if (_reopenReq)
        {
            _reopenReq = false;
            try { if (_mic != null) _mic.Dispose(); } catch { }
            _mic = new MicCapture();
            MicError = _mic.Open(GaldrConfig.MicDevice.Value);
            if (MicError != null) Plugin.Log.LogWarning("Microphone: " + MicError);
            // Preroll from the old device is dropped so it never reaches an utterance on the new
            // one.
            _preroll.Clear();
        }
        if (_startReq)
        {
            _startReq = false;
            // The reset comes before the preroll is fed, so the utterance starts with up to 400 ms
            // of earlier audio and nothing older.
            VoskNative.vosk_recognizer_reset(_rec);
            _lastPartial = "";
            _listening = true;
            while (_preroll.Count > 0) Feed(_preroll.Dequeue());
        }

        if (_resetReq)
        {
            _resetReq = false;
            // Outside an utterance there is nothing to discard.
            if (_listening) { VoskNative.vosk_recognizer_reset(_rec); _lastPartial = ""; }
        }

        if (_stopReq)
        {
            _stopReq = false;
            if (_listening)
            {
                _listening = false;
                var swF = System.Diagnostics.Stopwatch.StartNew();
                string json = VoskNative.Utf8(VoskNative.vosk_recognizer_final_result(_rec));
                System.Threading.Interlocked.Add(ref FinalMs, swF.ElapsedMilliseconds); System.Threading.Interlocked.Increment(ref FinalN);
                // Pushed even when empty, so every stop of an active utterance yields exactly one
                // committed event.
                var final = ParseTexts(json);
                Push(new VoiceEvent { Partial = false, Texts = final });
                _lastPartial = "";
            }
        }
    }

    private void Feed(byte[] chunk)
    {
        if (chunk.Length == 0) return;
        float gate = GaldrConfig.NoiseGate != null ? GaldrConfig.NoiseGate.Value : 0f;
        // Zeroed rather than skipped, so the recognizer still receives that time as silence
        // instead of a gap.
        if (gate > 0f && MicCapture.Rms(chunk) < gate) chunk = new byte[chunk.Length];   // silence
        var swF = System.Diagnostics.Stopwatch.StartNew();
        int rc = VoskNative.vosk_recognizer_accept_waveform(_rec, chunk, chunk.Length);
        // Stopwatch ticks converted to microseconds.
        System.Threading.Interlocked.Add(ref FeedUs, swF.ElapsedTicks * 1000000L / System.Diagnostics.Stopwatch.Frequency);
        // 32000 bytes per second, so 3200 bytes adds 100 ms.
        System.Threading.Interlocked.Add(ref AudioMs, chunk.Length * 1000L / (MicCapture.SampleRate * 2));

        // 1 means Vosk closed an utterance, 0 means it is still going; other values produce no
        // event.
        if (rc == 1)
        {
            string json = VoskNative.Utf8(VoskNative.vosk_recognizer_result(_rec));
            var final = ParseTexts(json);
            // Empty results are dropped here, unlike the final result pushed on stop.
            if (final.Length > 0 && final[0].Length > 0)
                Push(new VoiceEvent { Partial = false, Texts = final });
            _lastPartial = "";
            return;
        }

        if (rc == 0)
        {
            string json = VoskNative.Utf8(VoskNative.vosk_recognizer_partial_result(_rec));
            var m = PartialRe.Match(json);
            string p = m.Success ? Unescape(m.Groups[1].Value).Trim() : "";
            // An unchanged partial is not queued again.
            if (p.Length > 0 && p != _lastPartial)
            {
                _lastPartial = p;
                Push(new VoiceEvent { Partial = true, Texts = new[] { p } });
            }
        }
    }

    private static string[] ParseTexts(string json)
    {
        var list = new List<string>();
        foreach (Match m in TextRe.Matches(json))
        {
            string t = Unescape(m.Groups[1].Value).Trim();
            // Duplicates across alternatives are dropped, keeping first-seen order.
            if (t.Length > 0 && !list.Contains(t)) list.Add(t);
        }
        return list.ToArray();
    }

    private static string Unescape(string s)
    {
        // Regex.Unescape throws on an invalid escape; the raw text is returned in that case.
        if (s.IndexOf('\\') < 0) return s;
        try { return Regex.Unescape(s); } catch { return s; }
    }

    private void Cleanup()
    {
        try
        {
            // Capture stops first. The recognizer is freed before the model it was created from.
            if (_mic != null) { _mic.Dispose(); _mic = null; }
            if (_rec != IntPtr.Zero) { VoskNative.vosk_recognizer_free(_rec); _rec = IntPtr.Zero; }
            if (_model != IntPtr.Zero) { VoskNative.vosk_model_free(_model); _model = IntPtr.Zero; }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Voice cleanup: " + e.Message); }
    }
}
