/*
 * Represents one controller input as a device family plus a code, written as "Device:Code".
 * TryParse accepts only the XInput, HID and WinMM prefixes, in any letter case, and trims around
 * the code. It stores the family in its canonical spelling, so " hid: 3 " parses to HID and "3".
 */
using System;

namespace BrivaNix.Controllers
{
    internal readonly struct ControllerBinding
    {
        public string Device { get; }
        public string Code { get; }

        public ControllerBinding(string device, string code)
        {
            Device = device;
            Code = code;
        }

        /// <summary>
        /// For these three families, this output parses back into an equal binding.
        /// </summary>
        public override string ToString() => Device + ":" + Code;

        public static bool TryParse(string? text, out ControllerBinding binding)
        {
            binding = default;
            if (string.IsNullOrWhiteSpace(text)) return false;

            var t = text.Trim();

            if (t.StartsWith("XInput:", StringComparison.OrdinalIgnoreCase))
            {
                var code = t.Substring("XInput:".Length).Trim();
                // A prefix with nothing after it, such as "XInput:", fails.
                if (string.IsNullOrWhiteSpace(code)) return false;
                binding = new ControllerBinding("XInput", code);
                return true;
            }

            if (t.StartsWith("HID:", StringComparison.OrdinalIgnoreCase))
            {
                var code = t.Substring("HID:".Length).Trim();
                if (string.IsNullOrWhiteSpace(code)) return false;
                binding = new ControllerBinding("HID", code);
                return true;
            }

            if (t.StartsWith("WinMM:", StringComparison.OrdinalIgnoreCase))
            {
                var code = t.Substring("WinMM:".Length).Trim();
                if (string.IsNullOrWhiteSpace(code)) return false;
                binding = new ControllerBinding("WinMM", code);
                return true;
            }

            // Any other prefix, or text without one, fails and leaves binding at its default.
            return false;
        }
    }
}
