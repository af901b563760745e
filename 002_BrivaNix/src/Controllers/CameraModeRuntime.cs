/*
 * Keeps a process-wide on/off flag for each device key in a static concurrent dictionary, with
 * keys trimmed and compared case-insensitively. Callers read a flag with a default for unknown
 * keys, set or flip it, and remove one entry or all of them. Blank keys are never stored.
 */
using System;
using System.Collections.Concurrent;

namespace BrivaNix.Controllers
{
    internal static class CameraModeRuntime
    {
        private static readonly ConcurrentDictionary<string, bool> _states =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public static bool Get(string deviceKey, bool defaultValue)
        {
            if (string.IsNullOrWhiteSpace(deviceKey))
                return defaultValue;

            return _states.TryGetValue(deviceKey.Trim(), out var isOn) ? isOn : defaultValue;
        }

        public static void Set(string deviceKey, bool isOn)
        {
            if (string.IsNullOrWhiteSpace(deviceKey))
                return;

            _states[deviceKey.Trim()] = isOn;
        }

        public static bool Toggle(string deviceKey, bool defaultValue)
        {
            if (string.IsNullOrWhiteSpace(deviceKey))
                return !defaultValue;

            var key = deviceKey.Trim();
            // Get trims the key again, which leaves an already trimmed key unchanged.
            var next = !Get(key, defaultValue);
            _states[key] = next;
            return next;
        }

        public static void Clear(string deviceKey)
        {
            if (string.IsNullOrWhiteSpace(deviceKey))
                return;

            _states.TryRemove(deviceKey.Trim(), out _);
        }

        public static void ClearAll()
        {
            _states.Clear();
        }
    }
}
