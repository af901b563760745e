/*
 * Stores four short and two byte values in a readonly struct whose equality compares all six, so
 * == and != show whether any value differs.
 */
using System;

namespace BrivaNix.Controllers
{
    /// <summary>
    /// Immutable snapshot of analog stick and trigger readings.
    /// </summary>
    internal readonly struct NonXInputAnalogState : IEquatable<NonXInputAnalogState>
    {
        /// <summary>
        /// Four signed 16-bit values, each ranging from -32768 to 32767.
        /// </summary>
        public readonly short LX, LY, RX, RY;
        public readonly byte LT, RT;

        public NonXInputAnalogState(short lx, short ly, short rx, short ry, byte lt, byte rt)
        {
            LX = lx; LY = ly; RX = rx; RY = ry;
            LT = lt; RT = rt;
        }

        public bool Equals(NonXInputAnalogState other) =>
            LX == other.LX && LY == other.LY && RX == other.RX && RY == other.RY
            && LT == other.LT && RT == other.RT;

        /// <summary>
        /// Null or any other type fails the pattern match and yields false.
        /// </summary>
        public override bool Equals(object? obj) => obj is NonXInputAnalogState a && Equals(a);

        /// <summary>
        /// Hashes the same six fields that Equals compares, so equal states hash alike.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(LX, LY, RX, RY, LT, RT);

        public static bool operator ==(NonXInputAnalogState a, NonXInputAnalogState b) => a.Equals(b);
        public static bool operator !=(NonXInputAnalogState a, NonXInputAnalogState b) => !a.Equals(b);
    }
}
