/*
 * Spawns game effect prefabs as stripped, optionally scaled and tinted copies that fade away on
 * their own. Prefab looks names up in the game's prefab registry and caches the hits; Template
 * makes one stripped copy per name under a hidden inactive holder, and Spawn clones that copy for
 * each use. A template is only handed out from the frame after it was built, so the first Spawn of
 * a name returns null unless Prewarm or CleanTemplate built it earlier. Spawn attaches an
 * FxGameFade, which ends the effect and destroys any tinted material copies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Galdr
{
    // Real Valheim VFX prefabs, taken from the game rather than drawn by hand.
    // Spawn() works from a cleaned copy that keeps only the particles, lights
    // and audio.
    public static class GameFx
    {
        /// <summary>
        /// Prefab lookups by name; an entry whose object has since been destroyed compares equal to
        /// null and is fetched again.
        /// </summary>
        static readonly Dictionary<string, GameObject> Cache = new Dictionary<string, GameObject>();
        static readonly Dictionary<string, GameObject> Clean = new Dictionary<string, GameObject>();
        /// <summary>
        /// The frame on which each template was built, read by Template to hold the template back
        /// on that frame.
        /// </summary>
        static readonly Dictionary<string, int> CleanFrame = new Dictionary<string, int>();
        /// <summary>
        /// Inactive, kept across scene loads; templates and fresh clones sit under it, so they stay
        /// inactive in the hierarchy until they are moved out.
        /// </summary>
        static GameObject _hold;

        public static GameObject Prefab(string name)
        {
            GameObject pf;
            if (Cache.TryGetValue(name, out pf) && pf != null) return pf;
            // Without a prefab registry nothing is cached, so a later call tries again.
            pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (pf != null) Cache[name] = pf;
            return pf;
        }

        public static bool Has(string name) { return Prefab(name) != null; }

        // Components stripped from a game effect: physics (projectile prefabs
        // add a Rigidbody + collider) and every script except the light helpers.
        static bool Unwanted(Component c)
        {
            // A Transform can't be removed, so it is never marked.
            if (c == null || c is Transform) return false;
            if (c is Rigidbody || c is Collider) return true;
            var mb = c as MonoBehaviour;
            if (mb == null) return false;
            var name = mb.GetType().Name;
            // Scripts are matched by type name, so only LightFlicker and LightLod survive; other
            // components, such as particle systems, lights and audio, are kept.
            return name != "LightFlicker" && name != "LightLod";
        }

        /// <summary>
        /// Creates the holder if needed and builds or fetches the template for key; it returns null
        /// on the frame the template is built.
        /// </summary>
        public static GameObject CleanTemplate(string key, GameObject pf)
        {
            if (pf == null) return null;
            if (_hold == null)
            {
                _hold = new GameObject("GaldrFxHold");
                _hold.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_hold);
            }
            return Template(key, pf);
        }

        // A copy of the prefab with the unwanted components stripped, parked
        // under the inactive holder. Destroy only takes effect at the end of
        // the frame, so the template is not handed out on the frame it was
        // built.
        static GameObject Template(string name, GameObject pf)
        {
            GameObject t;
            if (Clean.TryGetValue(name, out t) && t != null)
            {
                // Still the building frame: the queued Destroy calls haven't run yet, so the copy
                // would still carry its physics and scripts.
                if (Time.frameCount <= CleanFrame[name])
                    return null;
                return t;
            }
            try
            {
                t = UnityEngine.Object.Instantiate(pf, _hold.transform);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Game effect " + name + ": " + ex.Message);
                return null;
            }
            t.name = "GaldrFxTemplate_" + name;
            foreach (var c in t.GetComponentsInChildren<Component>(true))
                if (Unwanted(c)) UnityEngine.Object.Destroy(c);
            Clean[name] = t;
            CleanFrame[name] = Time.frameCount;
            return null;
        }

        // Build the clean templates ahead of time, so the first cast during
        // play doesn't pay for the prefab instantiations in one frame.
        public static void Prewarm(IEnumerable<string> names)
        {
            if (ZNetScene.instance == null) return;
            if (_hold == null)
            {
                _hold = new GameObject("GaldrFxHold");
                _hold.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_hold);
            }
            foreach (var name in names)
            {
                var pf = Prefab(name);
                // Names already templated are skipped, so calling Prewarm again only adds
                // templates that are missing.
                if (pf != null && !Clean.ContainsKey(name)) Template(name, pf);
            }
        }

        // `scale` enlarges the effect; `tint` recolours it as it is built.
        public static GameObject Spawn(string name, Vector3 pos, Quaternion rot,
            float life, Transform follow = null, float scale = 1f) =>
            Spawn(name, pos, rot, life, follow, scale, null);

        /// <summary>
        /// Returns null if the name is unknown, its template isn't ready yet, or cloning fails;
        /// otherwise returns the live effect.
        /// </summary>
        public static GameObject Spawn(string name, Vector3 pos, Quaternion rot,
            float life, Transform follow, float scale, Color? tint)
        {
            var pf = Prefab(name);
            if (pf == null) return null;
            if (_hold == null)
            {
                _hold = new GameObject("GaldrFxHold");
                _hold.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_hold);
            }
            var template = Template(name, pf);
            if (template == null)
                return null;

            GameObject go;
            FxGameFade fade;
            try
            {
                go = UnityEngine.Object.Instantiate(template, _hold.transform);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Game effect " + name + ": " + ex.Message);
                return null;
            }
            // If the clone still carries a component Unwanted rejects, it is discarded rather than
            // shown.
            foreach (var c in go.GetComponentsInChildren<Component>(true))
            {
                if (Unwanted(c)) { UnityEngine.Object.Destroy(go); return null; }
            }
            go.name = "GaldrGameFx_" + name;
            if (follow != null)
            {
                // With a follow target, pos and rot are ignored and the effect sits at the
                // target's origin and turns with it.
                go.transform.SetParent(follow, false);
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
            }
            else
            {
                // Leaving the inactive holder makes the copy active in the hierarchy when its own
                // active flag is set.
                go.transform.SetParent(null, false);
                go.transform.position = pos;
                go.transform.rotation = rot;
            }
            // Scales within 0.01 of 1 are left alone; for scale 2, the transform, the particle
            // systems and the light ranges are all doubled.
            if (Mathf.Abs(scale - 1f) > 0.01f)
            {
                go.transform.localScale *= scale;
                // Particles follow the transform scale only in "Hierarchy" scaling mode.
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var pm = ps.main;
                    pm.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                foreach (var lt in go.GetComponentsInChildren<Light>(true))
                    lt.range *= scale;
            }
            fade = go.AddComponent<FxGameFade>();
            // Tinting goes before the fade timing, and the material copies it makes are handed to
            // the fade component to destroy.
            if (tint.HasValue) fade.Owned = Tint(go, tint.Value);
            // Lives shorter than 0.1 seconds, including zero or negative, become 0.1.
            fade.Life = Mathf.Max(0.1f, life);
            return go;
        }

        // Recolours every particle system, particle material and light of the
        // effect; returns the material copies so they can be destroyed later.
        public static List<Material> Tint(GameObject go, Color tint)
        {
            var made = new List<Material>();
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.startColor = new ParticleSystem.MinMaxGradient(
                    Recolour(main.startColor.colorMin, tint),
                    Recolour(main.startColor.colorMax.a > 0f ? main.startColor.colorMax : main.startColor.color, tint));
                var col = ps.colorOverLifetime;
                if (col.enabled)
                {
                    // The gradient is null unless the module uses a gradient, and then only the
                    // start colour is changed.
                    var g = col.color.gradient;
                    if (g != null)
                    {
                        var keys = g.colorKeys;
                        for (int i = 0; i < keys.Length; i++)
                            keys[i].color = Recolour(keys[i].color, tint);
                        var n = new Gradient();
                        n.SetKeys(keys, g.alphaKeys);
                        col.color = new ParticleSystem.MinMaxGradient(n);
                    }
                }
                var r = ps.GetComponent<ParticleSystemRenderer>();
                if (r == null) continue;
                foreach (var mat in r.materials)
                {
                    Tint(mat, tint);
                    made.Add(mat);
                }
            }
            foreach (var lt in go.GetComponentsInChildren<Light>(true))
            {
                lt.color = Recolour(lt.color, tint);
            }
            return made;
        }

        static void Tint(Material m, Color tint)
        {
            if (m == null) return;
            foreach (var prop in new[] { "_TintColor", "_Color", "_EmissionColor" })
            {
                if (!m.HasProperty(prop)) continue;
                m.SetColor(prop, Recolour(m.GetColor(prop), tint));
            }
        }

        /// <summary>
        /// Takes the hue from tint, keeps c's alpha, and mixes the rest: a white source (s 0, v 1)
        /// under pure red gives saturation max(0.85, 0) = 0.85 and value 0.95, a light red.
        /// </summary>
        static Color Recolour(Color c, Color tint)
        {
            float h, s, v, th, ts, tv;
            Color.RGBToHSV(c, out h, out s, out v);
            Color.RGBToHSV(tint, out th, out ts, out tv);
            var o = Color.HSVToRGB(th, Mathf.Max(ts * 0.85f, s * 0.5f), Mathf.Clamp01(v * 0.9f + 0.05f));
            o.a = c.a;
            return o;
        }

        /// <summary>
        /// Attaches the effect to the character so it moves with them; a null character gives null.
        /// </summary>
        public static GameObject On(string name, Character c, float life, float scale = 1f)
        {
            if (c == null) return null;
            return Spawn(name, c.transform.position, c.transform.rotation, life, c.transform, scale);
        }

        // First of several candidate prefabs that actually exists in this game build.
        public static GameObject First(string[] names, Vector3 pos, Quaternion rot,
            float life, Transform follow = null, float scale = 1f)
        {
            foreach (var n in names)
            {
                var go = Spawn(n, pos, rot, life, follow, scale);
                if (go != null) return go;
            }
            return null;
        }
    }
}
