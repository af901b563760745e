using System;
using System.IO;
using BrivaNix.AppSettings;

namespace BrivaNix
{
    /// <summary>
    /// Application log: one line per entry, appended to usc.log under the Settings\Logs folder.
    /// Full writes only while DiagFlags.FullDebugLogging is on.
    /// </summary>
    internal static class AppLogger
    {
        private static readonly object Gate = new();

        public static string LogPath => Path.Combine(AppPaths.SettingsRoot, "Logs", "usc.log");

        public static void Info(string message) => Write("INFO", message);
        public static void Warn(string message) => Write("WARN", message);
        public static void Error(string message) => Write("ERROR", message);

        public static void Full(string message)
        {
            if (DiagFlags.FullDebugLogging)
                Write("FULL", message);
        }

        internal static void Write(string level, string message)
        {
            try
            {
                lock (Gate)
                {
                    string path = LogPath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // Logging never throws into the caller.
            }
        }
    }

    /// <summary>
    /// Trail of user operations, written to the application log. Entries made inside an
    /// AuditContext scope carry that scope's owner and event.
    /// </summary>
    internal static class AuditLogger
    {
        public static void Op(string message)
        {
            var scope = AuditContext.Current;
            AppLogger.Write("AUDIT", scope == null ? message : $"[{scope.Owner}.{scope.Event}] {message}");
        }
    }

    /// <summary>
    /// One UI operation: logs its start (with the caller's state snapshot) and its end when
    /// disposed.
    /// </summary>
    internal sealed class AuditContext : IDisposable
    {
        private static readonly AsyncLocal<AuditContext?> CurrentScope = new();
        private readonly AuditContext? _parent;

        public string Owner { get; }
        public string Event { get; }

        internal static AuditContext? Current => CurrentScope.Value;

        private AuditContext(string owner, string ev)
        {
            Owner = owner;
            Event = ev;
            _parent = CurrentScope.Value;
            CurrentScope.Value = this;
        }

        public static AuditContext BeginUi(string owner, string ev, string? src, string? detail, Func<string>? snapshot)
        {
            var context = new AuditContext(owner, ev);
            string state = "";
            try { state = snapshot?.Invoke() ?? ""; } catch (Exception ex) { state = "snapshot failed: " + ex.Message; }
            AuditLogger.Op($"BEGIN src={src} detail={detail} state={state}");
            return context;
        }

        public void Dispose()
        {
            if (CurrentScope.Value != this) return;
            AuditLogger.Op("END");
            CurrentScope.Value = _parent;
        }
    }
}
