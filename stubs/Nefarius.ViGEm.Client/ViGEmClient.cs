// Stand-in for the ViGEm bus driver client (Nefarius.ViGEm.Client), which is not served here and
// whose driver does not exist off Windows. It keeps only what the remapper calls: a client that
// creates virtual DualShock 4 and Xbox 360 pads. Instead of the driver, a connected pad lives in
// StandInBus, which keeps the last report each one submitted.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Nefarius.ViGEm.Client.Targets;

namespace Nefarius.ViGEm.Client
{
    public sealed class ViGEmClient : IDisposable
    {
        private readonly List<ViGEmTarget> _targets = new List<ViGEmTarget>();
        private bool _disposed;

        public DualShock4Controller CreateDualShock4Controller() => Track(new DualShock4Controller());

        public Xbox360Controller CreateXbox360Controller() => Track(new Xbox360Controller());

        private T Track<T>(T target) where T : ViGEmTarget
        {
            lock (_targets)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(ViGEmClient));
                _targets.Add(target);
            }
            return target;
        }

        /// <summary>
        /// Releasing the bus handle unplugs every pad this client created.
        /// </summary>
        public void Dispose()
        {
            lock (_targets)
            {
                _disposed = true;
                foreach (var t in _targets) t.Disconnect();
                _targets.Clear();
            }
        }
    }

    /// <summary>
    /// The bus: the pads that are plugged in right now, in the order they were connected.
    /// </summary>
    public static class StandInBus
    {
        private static readonly List<ViGEmTarget> _connected = new List<ViGEmTarget>();

        public static IReadOnlyList<ViGEmTarget> Connected
        {
            get { lock (_connected) return _connected.ToArray(); }
        }

        // The physical XInput pads, as the input stand-in stubs/winput reports them.
        [DllImport("libwinput.so")] private static extern uint XInputGetState(uint slot, byte[] state);

        /// <summary>
        /// Plugs a pad in and returns the lowest pad index not held by another pad of its kind; an
        /// Xbox 360 pad also skips the XInput user indexes that a physical pad holds.
        /// </summary>
        internal static int Plug(ViGEmTarget target)
        {
            lock (_connected)
            {
                int index = 0;
                while (_connected.Exists(t => t.GetType() == target.GetType() && t.Index == index) ||
                       (target is Xbox360Controller && index < 4 && XInputGetState((uint)index, new byte[16]) == 0)) index++;
                _connected.Add(target);
                return index;
            }
        }

        internal static void Unplug(ViGEmTarget target)
        {
            lock (_connected) _connected.Remove(target);
        }
    }
}
