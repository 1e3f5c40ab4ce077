using System;
using BepInEx.Logging;

namespace PeldeBex.Core
{
    /// <summary>
    /// The mod's lines in the BepInEx log. Nothing is written before Init.
    /// </summary>
    public static class Log
    {
        private static ManualLogSource _logger;
        private static Func<bool> _debugOn;

        /// <summary>The delegate is read at every Debug call, so a changed setting counts at once.</summary>
        public static void Init(ManualLogSource logger, Func<bool> debugOn)
        {
            _logger = logger;
            _debugOn = debugOn;
        }

        public static void Debug(string message)
        {
            if (_logger != null && _debugOn != null && _debugOn()) _logger.LogDebug(message);
        }

        public static void Info(string message) { if (_logger != null) _logger.LogInfo(message); }
        public static void Warning(string message) { if (_logger != null) _logger.LogWarning(message); }
        public static void Error(string message) { if (_logger != null) _logger.LogError(message); }
    }
}
