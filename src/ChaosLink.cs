using System;
using System.Reflection;
using UnityEngine;

namespace WhoopeeCushions
{
    /// <summary>
    /// Optional soft link to the Chaos Mod. It knows nothing about it at
    /// compile time: we look up its plugin class at runtime and read two
    /// static fields (no import needed). If it isn't installed, everything
    /// falls back to vanilla behaviour.
    /// </summary>
    internal static class ChaosLink
    {
        /// <summary>
        /// Cached once both fields are found. Until then Find keeps returning false, and it scans
        /// again no more often than every two seconds.
        /// </summary>
        private static FieldInfo _active;
        private static FieldInfo _mult;
        private static float _nextSearch;

        private static bool Find()
        {
            if (_active != null && _mult != null) return true;
            // Unscaled time, so the retry pause still runs out while the game is paused or slowed.
            if (Time.unscaledTime < _nextSearch) return false;
            _nextSearch = Time.unscaledTime + 2f;

            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = null;
                try { t = asm.GetType("ChaosMod.ChaosPlugin", false); }
                catch { }
                if (t == null) continue;
                _active = t.GetField("Active", BindingFlags.Public | BindingFlags.Static);
                _mult = t.GetField("Multiplier", BindingFlags.Public | BindingFlags.Static);
                return _active != null && _mult != null;
            }
            return false;
        }

        internal static bool Active
        {
            get { return Find() && (bool)_active.GetValue(null); }
        }

        internal static float Multiplier
        {
            // Never below 1, so the chaos value can only raise the cushion count, never lower it.
            get { return Active ? Mathf.Max(1f, (float)_mult.GetValue(null)) : 1f; }
        }
    }
}
