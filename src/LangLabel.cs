/*
 * Every half second of unscaled time, compares Lang.Version with the last version seen and, only
 * when it differs, rewrites this object's text from Key.
 */
using System;
using UnityEngine;

namespace Galdr
{
    /// <summary>A menu text that follows the chosen language.</summary>
    public class LangLabel : MonoBehaviour
    {
        public string Key;
        private int _v = -1;
        private float _next;

        private void Update()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;
            var ui = Lang.Ui;
            if (_v == Lang.Version) return;
            _v = Lang.Version;
            UiKit.SetText(gameObject, Lang.T(Key));
        }
    }
}
