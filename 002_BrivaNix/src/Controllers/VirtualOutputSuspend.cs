/*
 * Keeps a process-wide nesting count that marks virtual output as suspended while any Enter lacks
 * a matching Leave, remembering the latest reason and logging each call.
 */
using System.Threading;

namespace BrivaNix.Controllers
{
    internal static class VirtualOutputSuspend
    {
        private static int _count;
        private static string _reason = string.Empty;

        public static bool IsSuspended => Volatile.Read(ref _count) > 0;
        public static string Reason => _reason;

        public static void Enter(string reason)
        {
            try
            {
                // Each Enter overwrites the reason, so with nested entries only the newest one is
                // kept.
                _reason = reason ?? string.Empty;
                var n = Interlocked.Increment(ref _count);
                try { AppLogger.Info($"VirtualOutputSuspend: ENTER count={n} reason={_reason}"); } catch { }
            }
            catch { }
        }

        public static void Leave(string reason)
        {
            try
            {
                var n = Interlocked.Decrement(ref _count);
                // A Leave without a matching Enter would take the count from 0 to -1; resetting it
                // to 0 lets the next Enter suspend again.
                if (n < 0)
                {
                    Interlocked.Exchange(ref _count, 0);
                    n = 0;
                }

                if (n == 0)
                    _reason = string.Empty;

                try { AppLogger.Info($"VirtualOutputSuspend: LEAVE count={n} reason={reason ?? string.Empty}"); } catch { }
            }
            catch { }
        }
    }
}
