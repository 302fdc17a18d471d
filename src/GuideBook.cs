using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Galdr
{
    /// <summary>
    /// Galdrabök — the guide book prefab, its model, its use/read flow and the
    /// persistence of its id.
    /// </summary>
    public static class GuideBook
    {
        public const string PrefabName = "GaldrBook";
        public const string IdKey = "galdr_book";    // persistent id (item + world object)
        public const string ReadKey = "galdr_book_read";

        public static string ItemName { get { return Lang.T("treewindow.galdrab_k"); } }
        /// <summary>
        /// A stable hash, unlike string.GetHashCode, which can differ between runs.
        /// </summary>
        public static int Hash { get { return PrefabName.GetStableHashCode(); } }

        public static bool IsBook(ItemDrop.ItemData it)
        {
            if (it == null) return false;
            if (it.m_dropPrefab != null && it.m_dropPrefab.name == PrefabName) return true;
            // The fallback compares with the current translation of the name.
            return it.m_shared != null && it.m_shared.m_name == ItemName; // defensive
        }

        public static string IdOf(ItemDrop.ItemData it)
        {
            string v;
            return it != null && it.m_customData != null && it.m_customData.TryGetValue(IdKey, out v) ? v : null;
        }

        public static string NewId()
        {
            // The first 12 of the 32 hex digits: a 48-bit id.
            return Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        public static void SetupPrefab(GameObject go, ItemDrop drop, ItemDrop.ItemData.SharedData sh)
        {
            sh.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            // One book per slot, so each keeps its own id in its custom data.
            sh.m_maxStackSize = 1;
            sh.m_weight = 1f;
            sh.m_value = 0;
            sh.m_teleportable = true;
            sh.m_food = 0f;
            sh.m_foodStamina = 0f;
            sh.m_foodEitr = 0f;
            sh.m_consumeStatusEffect = null;
            sh.m_icons = new[] { BookArt.Icon() };
            drop.m_autoDestroy = false;
            // A free-standing model so the book shows in hand and when dropped;
            // the source prefab's own renderers and colliders are disabled.
            try { BuildModel(go); }
            catch (Exception e) { Plugin.Log.LogWarning("Galdrabok: model: " + e.Message); }
        }

        /// <summary>
        /// The book model: a tome built from plain box parts — a dark cover,
        /// a cream pages block with strips of text trim, gold squares on the
        /// cover corners and a gold ribbon marker. Flat-coloured: the shader's
        /// Metallic and Emission inputs are zeroed so the cover stays matte.
        /// </summary>
        private static void BuildModel(GameObject go)
        {
            // The first non-particle mesh material is taken as the base to clone, but every
            // renderer is disabled, including those after it.
            Material baseMat = null;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (baseMat == null && (r is MeshRenderer || r is SkinnedMeshRenderer)
                    && r.sharedMaterial != null && r.sharedMaterial.shader != null
                    && !r.sharedMaterial.shader.name.Contains("Particle"))
                    baseMat = r.sharedMaterial;
                r.enabled = false;
            }
            // The source colliders are disabled so only the model's own box collider is hit.
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) c.enabled = false;

            var model = new GameObject("GaldrBookModel");
            model.transform.SetParent(go.transform, false);
            model.transform.localPosition = new Vector3(0f, 0.04f, 0f);
            // parent scale varies per item; keep the book's real proportions
            var ps = go.transform.localScale;
            // Near-zero parent scales are skipped to avoid dividing by zero; a parent scale of 0.5
            // gives a model scale of 2, so the book renders at size 1.
            if (ps.x > 0.01f && ps.y > 0.01f && ps.z > 0.01f)
                model.transform.localScale = new Vector3(1f / ps.x, 1f / ps.y, 1f / ps.z);
            model.layer = go.layer;
            var col = model.AddComponent<BoxCollider>();
            // Matches the assembled book: 0.34 by 0.46 cover, and about 0.077 from the lower
            // cover's underside (-0.038) to the upper cover's top (0.039).
            col.size = new Vector3(0.34f, 0.08f, 0.46f);

            var cover = new Color(0.36f, 0.2f, 0.1f);       // dark leather, no gold
            var pages = new Color(0.88f, 0.8f, 0.62f);      // cream pages block
            var rim   = new Color(0.85f, 0.64f, 0.28f);     // gold trim
            // lower cover, pages, upper cover, spine
            Part(model, baseMat, true,  cover * 0.9f, new Vector3(0f, -0.03f, 0f),  new Vector3(0.34f, 0.016f, 0.46f), 0);
            // Shifted 0.008 toward the fore edge, away from the spine.
            Part(model, baseMat, false, pages,        new Vector3(0.008f, 0f, 0f),  new Vector3(0.31f, 0.046f, 0.43f), 0);
            Part(model, baseMat, true,  cover,        new Vector3(0f, 0.031f, 0f),  new Vector3(0.34f, 0.016f, 0.46f), 0);
            // The cover's left edge is at -0.17, so the 0.03-wide spine spans -0.18 to -0.15.
            Part(model, baseMat, true,  cover * 0.75f,new Vector3(-0.165f, 0f, 0f), new Vector3(0.03f, 0.078f, 0.46f), 0);
            // gold squares on the cover's four corners
            foreach (float side in new[] { -1f, 1f })
                foreach (float end in new[] { -1f, 1f })
                    Part(model, baseMat, false, rim, new Vector3(side * 0.15f, 0.041f, end * 0.205f), new Vector3(0.05f, 0.006f, 0.05f), 45);
            // text trim: three strips on the cover
            Part(model, baseMat, false, rim, new Vector3(-0.02f, 0.041f, 0f),    new Vector3(0.012f, 0.005f, 0.20f), 0);
            Part(model, baseMat, false, rim, new Vector3(0.025f,  0.041f, 0.065f), new Vector3(0.012f, 0.005f, 0.10f), -55);
            Part(model, baseMat, false, rim, new Vector3(0.025f,  0.041f, 0.005f), new Vector3(0.012f, 0.005f, 0.10f), -55);
            // ribbon marker hanging out the fore edge
            Part(model, baseMat, false, rim * 0.9f, new Vector3(0.172f, 0f, 0f), new Vector3(0.012f, 0.06f, 0.06f), 0);

            // a faint magic glow above the book
            var lightGo = new GameObject("GaldrBookLight");
            lightGo.transform.SetParent(model.transform, false);
            lightGo.transform.localPosition = new Vector3(0f, 0.30f, 0f);
            var l = lightGo.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, 0.68f, 0.32f);
            l.range = 1.8f;
            l.intensity = 0.45f;
            l.shadows = LightShadows.None;
        }

        /// <summary>One flat-coloured box part of the book model. keepTexture parts
        /// keep the source material's texture; the others are plain colour.</summary>
        private static void Part(GameObject parent, Material baseMat, bool keepTexture,
                                 Color color, Vector3 pos, Vector3 size, float yaw)
        {
            var p = GameObject.CreatePrimitive(PrimitiveType.Cube);
            var c = p.GetComponent<Collider>();
            // The cube's own collider is removed so the parts never collide on their own.
            if (c != null) UnityEngine.Object.DestroyImmediate(c);
            p.name = "part";
            p.layer = parent.layer;
            p.transform.SetParent(parent.transform, false);
            p.transform.localPosition = pos;
            p.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            p.transform.localScale = size;
            var mr = p.GetComponent<MeshRenderer>();
            // A fallback shader is looked up only when no base material was found.
            var shader = baseMat != null ? null
                : Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Sprites/Default");
            if (baseMat == null && shader == null) throw new InvalidOperationException("no shader for the book model");
            // Each part gets its own material copy, so setting its colour leaves the source
            // material and the other parts unchanged.
            var m = baseMat != null ? new Material(baseMat) : new Material(shader);
            // Plain-colour parts drop the texture so the colour shows as is.
            if (!keepTexture && m.HasProperty("_MainTex")) m.mainTexture = null;
            if (m.HasProperty("_Color")) m.color = color;
            m.DisableKeyword("_EMISSION");
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", null);
            // keep it matte: no metallic sheen, little gloss
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.15f);
            // The shader and texture are logged once per session, not for every part.
            if (!_shaderLogged)
            {
                _shaderLogged = true;
                Plugin.Log.LogInfo("Galdrabok model: shader " + m.shader.name + ", texture "
                    + (m.HasProperty("_MainTex") && m.mainTexture != null ? m.mainTexture.name : "-"));
            }
            mr.sharedMaterial = m;
        }

        private static bool _shaderLogged;

        // --- persistence & flow via drop hooks ---

        private static ZDO Zdo(ItemDrop d)
        {
            ZNetView nv = d != null ? d.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid() ? nv.GetZDO() : null;
        }

        private static bool IsBookDrop(ItemDrop d)
        {
            return d != null && d.m_itemData != null && IsBook(d.m_itemData);
        }

        public static void OnLoad(ItemDrop __instance)
        {
            try
            {
                if (!IsBookDrop(__instance)) return;
                ZDO z = Zdo(__instance);
                if (z == null) return;
                string id = z.GetString(IdKey);
                // An empty stored id leaves the item's id untouched.
                if (!string.IsNullOrEmpty(id)) __instance.m_itemData.m_customData[IdKey] = id;
            }
            catch (Exception) { }
        }

        public static void OnSave(ItemDrop __instance)
        {
            try
            {
                if (!IsBookDrop(__instance)) return;
                ZDO z = Zdo(__instance);
                string id = IdOf(__instance.m_itemData);
                // The write is skipped when the stored id already matches.
                if (z != null && !string.IsNullOrEmpty(id) && z.GetString(IdKey) != id) z.Set(IdKey, id);
            }
            catch (Exception) { }
        }

        /// <summary>On the owner: gets the id from the item or the world object, or
        /// makes a new one, and stores it on both.</summary>
        public static void OnStart(ItemDrop __instance)
        {
            try
            {
                if (!IsBookDrop(__instance)) return;
                ZNetView nv = __instance.GetComponent<ZNetView>();
                // Only the owner writes the world object, so two clients never assign different
                // ids.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                string id = IdOf(__instance.m_itemData);
                // Precedence is the item's own id, then the world object's id, then a fresh one,
                // so a known id is never replaced.
                if (string.IsNullOrEmpty(id)) id = nv.GetZDO().GetString(IdKey);
                if (string.IsNullOrEmpty(id)) id = NewId();
                __instance.m_itemData.m_customData[IdKey] = id;
                nv.GetZDO().Set(IdKey, id);
            }
            catch (Exception) { }
        }

        // --- read flow ---

        public static bool HasRead(Player p)
        {
            string v;
            // Only the value "1" counts as read.
            return p != null && p.m_customData != null && p.m_customData.TryGetValue(ReadKey, out v) && v == "1";
        }

        public static bool Carries(Player p)
        {
            if (p == null || p.GetInventory() == null) return false;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems()) if (IsBook(it)) return true;
            return false;
        }

        public static void Open(Player p)
        {
            // The read flag is set before the window opens.
            if (p != null && p.m_customData != null) p.m_customData[ReadKey] = "1";
            BookWindow.Open();
        }

        /// <summary>Use the book: the local player reads it; any book use is handled.</summary>
        public static bool TryUse(Player p, ItemDrop.ItemData item)
        {
            if (!IsBook(item)) return false;
            // Other players' uses still count as handled but open nothing and get no id.
            if (p == Player.m_localPlayer)
            {
                // Books that never passed through the owner start hook get their id on first read.
                if (string.IsNullOrEmpty(IdOf(item))) item.m_customData[IdKey] = NewId();
                Open(p);
            }
            return true;
        }
    }

    /// <summary>
    /// Book-page sound: page_*.wav clips embedded in the DLL, played through a
    /// dedicated AudioSource with pitch variation and never the same clip twice
    /// in a row.
    /// </summary>
    public static class PaperSound
    {
        private static AudioClip[] _clips;
        private static AudioSource _src;

        private static AudioClip[] Load()
        {
            var clips = new List<AudioClip>();
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            var names = new List<string>();
            foreach (var n in asm.GetManifestResourceNames())
                if (n.StartsWith("Galdr.page_", StringComparison.Ordinal) && n.EndsWith(".wav", StringComparison.Ordinal))
                    names.Add(n);
            // Ordinal sorting keeps the clip order the same on every run, whatever order the
            // resources are listed in.
            names.Sort(StringComparer.Ordinal);
            foreach (var n in names)
            {
                try
                {
                    AudioClip clip = FromWav(ArtPack.Bytes(n), n);
                    if (clip != null) clips.Add(clip);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Book page sound " + n + ": " + e.Message); }
            }
            if (clips.Count == 0) Plugin.Log.LogWarning("Book page sound: no clips — pages turn silently");
            return clips.ToArray();
        }

        /// <summary>Decode a PCM 16-bit WAV into an AudioClip.</summary>
        internal static AudioClip FromWav(byte[] b, string name)
        {
            // 44 bytes is the smallest header holding RIFF, WAVE and a fmt chunk; anything shorter
            // or mislabelled is refused before parsing.
            if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F'
                || b[8] != 'W' || b[9] != 'A' || b[10] != 'V' || b[11] != 'E')
                throw new System.IO.InvalidDataException("not a WAV file");
            int channels = 0, rate = 0, bits = 0, dataStart = -1, dataLen = 0;
            int p = 12;
            while (p + 8 <= b.Length)
            {
                string tag = new string(new[] { (char)b[p], (char)b[p + 1], (char)b[p + 2], (char)b[p + 3] });
                int len = BitConverter.ToInt32(b, p + 4);
                int body = p + 8;
                // A negative or overrunning chunk length is clamped to the bytes left, so a
                // truncated file still decodes what it holds.
                if (len < 0 || body + len > b.Length) len = b.Length - body;
                if (tag == "fmt ")
                {
                    // In the fmt chunk the format tag is at offset 0, channels at 2, sample rate
                    // at 4 and bits per sample at 14; format 1 is plain PCM.
                    int fmt = BitConverter.ToInt16(b, body);
                    channels = BitConverter.ToInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToInt16(b, body + 14);
                    if (fmt != 1) throw new System.IO.InvalidDataException("WAV is not PCM (format " + fmt + ")");
                }
                else if (tag == "data")
                {
                    dataStart = body;
                    dataLen = len;
                    break;
                }
                // Chunks are padded to an even length, so an odd length skips one extra byte: a
                // 7-byte chunk puts the next header at body + 8.
                p = body + len + (len & 1);
            }
            if (dataStart < 0 || bits != 16 || channels < 1 || channels > 2 || rate <= 0)
                throw new System.IO.InvalidDataException("unsupported WAV (" + bits + " bit, " + channels + " ch, " + rate + " Hz)");
            // Each frame is one 16-bit sample per channel: 88200 data bytes in stereo give 22050
            // frames.
            int frames = dataLen / (2 * channels);
            var samples = new float[frames * channels];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = BitConverter.ToInt16(b, dataStart + i * 2) / 32768f;
            var clip = AudioClip.Create(name, frames, channels, rate, false);
            // AudioClip.SetData(float[], int), resolved by reflection
            var m = typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });
            if (m == null) throw new InvalidOperationException("AudioClip.SetData not found");
            m.Invoke(clip, new object[] { samples, 0 });
            return clip;
        }

        private static int _last = -1;

        public static void Play(float volume)
        {
            // A null array means not loaded yet; an empty one means loading found nothing or
            // failed, and is never retried.
            if (_clips != null && _clips.Length == 0) return;
            try
            {
                if (_clips == null) _clips = Load();
                if (_clips.Length == 0) return;
                if (_src == null)
                {
                    var o = new GameObject("GaldrPaperSound");
                    UnityEngine.Object.DontDestroyOnLoad(o);
                    _src = o.AddComponent<AudioSource>();
                    _src.spatialBlend = 0f;                    // it's the player's own click
                    _src.playOnAwake = false;
                    // Keeps page sounds audible while the game is paused.
                    _src.ignoreListenerPause = true;
                }
                // Retried on every play until the audio manager exists, then set once.
                if (_src.outputAudioMixerGroup == null && AudioMan.instance != null && AudioMan.instance.m_guiMixer != null)
                    _src.outputAudioMixerGroup = AudioMan.instance.m_guiMixer;
                int i = UnityEngine.Random.Range(0, _clips.Length);
                // With a single clip the repeat is allowed; otherwise the next index is taken,
                // wrapping from the last clip to 0.
                if (_clips.Length > 1 && i == _last) i = (i + 1) % _clips.Length;  // never the same sample twice
                _last = i;
                _src.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
                _src.PlayOneShot(_clips[i], volume);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Book page sound: " + e.Message); _clips = Array.Empty<AudioClip>(); }
        }
    }

    /// <summary>
    /// The Aiming spell's visible ring: a glowing polyline on the ground around
    /// the aim point, following the terrain. Pure client visual.
    /// </summary>
    public class AimMarker
    {
        private GameObject _go;
        private LineRenderer _lr;
        private const int Segments = 48;
        private const float Radius = 1.6f;
        private const float Range = 40f;

        private void Create()
        {
            _go = new GameObject("GaldrAimMarker");
            UnityEngine.Object.DontDestroyOnLoad(_go);
            _lr = _go.AddComponent<LineRenderer>();
            _lr.positionCount = Segments;
            _lr.loop = true;
            _lr.useWorldSpace = true;
            _lr.startWidth = _lr.endWidth = 0.07f;
            var mat = Visuals.NewMat(new Color(1f, 0.8f, 0.35f, 0.85f));
            if (mat != null) _lr.material = mat;
            _lr.startColor = _lr.endColor = new Color(1f, 0.8f, 0.35f, 0.85f);
            _lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _lr.receiveShadows = false;
        }

        // Per-segment cached ground heights: re-raycast only when the ring
        // actually moved, so the ring follows the terrain without paying 48
        // raycasts per frame.
        private readonly float[] _height = new float[Segments];

        /// <summary>
        /// Starting far away forces the ground heights to be sampled on the first shown frame.
        /// </summary>
        private Vector3 _last = new Vector3(float.MaxValue, 0f, 0f);

        /// <summary>Draw the ring at the aim point every frame while shown; hide it otherwise.</summary>
        public void Tick(Player p, bool show)
        {
            if (!show || p == null)
            {
                if (_go != null && _go.activeSelf) _go.SetActive(false);
                return;
            }
            if (_go == null) Create();
            if (!_go.activeSelf) _go.SetActive(true);

            Character unused;
            Vector3 c = Combat.Aim(p, Range, out unused);
            // drop the centre onto the ground below the aim point
            RaycastHit ground;
            // Mask -5 hits every layer except layer 2, the Ignore Raycast layer. If nothing is hit
            // the centre stays at the aim point.
            if (Physics.Raycast(c + Vector3.up * 2f, Vector3.down, out ground, Range, -5, QueryTriggerInteraction.Ignore))
                c = ground.point;

            // The radius breathes by 6% either way, about once a second: 1.504 m to 1.696 m.
            float pulse = 1f + 0.06f * Mathf.Sin(Time.time * 6f);
            // Cheap fast path: the ring only rebuilds heights when the centre has
            // moved — otherwise reuse the cached vertex altitudes.
            bool needsHeights = (c - _last).sqrMagnitude > 0.01f;
            if (needsHeights) _last = c;
            for (int i = 0; i < Segments; i++)
            {
                // 48 segments give one point every 7.5 degrees.
                float a = i * Mathf.PI * 2f / Segments;
                Vector3 v = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (Radius * pulse);
                if (needsHeights)
                {
                    RaycastHit rh;
                    _height[i] = Physics.Raycast(v + Vector3.up * 1.5f, Vector3.down, out rh,
                        4f, -5, QueryTriggerInteraction.Ignore) ? rh.point.y - c.y : 0f;
                }
                v.y = c.y + _height[i];
                // Lifted 8 cm so the line is not hidden inside the ground it follows.
                _lr.SetPosition(i, v + Vector3.up * 0.08f);
            }
        }
    }
}
