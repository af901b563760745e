using System;

namespace BrivaNix
{
    /// <summary>
    /// Value written to dwExtraInfo of every keystroke or click this program injects. The global
    /// hooks compare against it and pass such events on without raising them, so the program never
    /// handles its own output as user input.
    /// </summary>
    internal static class UscInjectedInputMarker
    {
        // "USC!" in ASCII.
        public static readonly IntPtr ExtraInfo = new IntPtr(0x55534321);
    }
}
