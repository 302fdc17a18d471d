/*
 * Draws a pulsing ring on the ground where the player is aiming. The LineRenderer is built lazily
 * on the first visible Tick and kept across scene loads. On each call, Tick either hides the ring,
 * or shows it and rebuilds its points. It takes the aim point from Combat.Aim and drops it to the
 * ground with a ray, then places each point of the ring and presses it onto the terrain. Tick must
 * run every frame for the pulse to animate.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// Кольцо на земле в точке прицела.
    /// </summary>
    public class AimMarker
    {
        /// <summary>
        /// Null until the ring is first shown. A hide request before then creates nothing.
        /// </summary>
        private GameObject _go;
        private LineRenderer _lr;
        private const int Segments = 48;
        private const float Radius = 1.6f;
        /// <summary>
        /// Serves both as the aim distance and as the length of the ground ray.
        /// </summary>
        private const float Range = 40f;

        private void Create()
        {
            _go = new GameObject("GaldrAimMarker");
            UnityEngine.Object.DontDestroyOnLoad(_go);
            _lr = _go.AddComponent<LineRenderer>();
            _lr.positionCount = Segments;
            // Loop closes the last point back to the first, so 48 points make a full circle.
            _lr.loop = true;
            _lr.useWorldSpace = true;
            _lr.startWidth = _lr.endWidth = 0.07f;
            var mat = Visuals.NewMat(new Color(1f, 0.8f, 0.35f, 0.85f));
            if (mat != null) _lr.material = mat;
            _lr.startColor = _lr.endColor = new Color(1f, 0.8f, 0.35f, 0.85f);
            _lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _lr.receiveShadows = false;
        }

        /// <summary>Передвигает кольцо к земле под прицелом и включает/выключает.</summary>
        public void Tick(Player p, bool show)
        {
            if (!show || p == null)
            {
                if (_go != null && _go.activeSelf) _go.SetActive(false);
                return;
            }
            if (_go == null) Create();
            if (!_go.activeSelf) _go.SetActive(true);

            var aim = Combat.Aim(p, Range, out _);
            // The ray starts 2 units above the aim point, so a point slightly inside the ground
            // still finds its surface. On a miss, the raw aim point is kept.
            if (Physics.Raycast(aim + Vector3.up * 2f, Vector3.down, out var ground, Range,
                    -5, QueryTriggerInteraction.Ignore))
                aim = ground.point;

            // мягкий дыхательный пульс — чтобы кольцо не было мёртвым
            float pulse = 1f + 0.06f * Mathf.Sin(Time.time * 6f);
            for (int i = 0; i < Segments; i++)
            {
                // Angle of vertex i. For example, i = 12 gives 12·2π/48 = π/2, which puts the
                // point on +Z.
                float a = i * Mathf.PI * 2f / Segments;
                var p0 = aim + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * Radius * pulse;
                // прижимаем к рельефу
                if (Physics.Raycast(p0 + Vector3.up * 1.5f, Vector3.down, out var rh, 4f,
                        -5, QueryTriggerInteraction.Ignore))
                    p0.y = rh.point.y;
                // The 0.08 lift keeps the line just above the surface. If the terrain ray missed,
                // the height of the aim point is used.
                _lr.SetPosition(i, p0 + Vector3.up * 0.08f);
            }
        }
    }
}
