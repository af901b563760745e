using System.Windows.Forms;
using BrivaNix;
using BrivaNix.Controllers;

namespace BrivaNix.Tests;

public class InputTests
{
    [Fact]
    public void SystemInputSwitchRouter_RoutesKnownKeysAndRegistersProbes()
    {
        var jp = new IntPtr(0x04110411);
        var router = new SystemInputSwitchRouter();
        try
        {
            var hankaku = router.Route(new SystemInputSwitchRawEvent { KeyCode = (Keys)0xF3, VirtualKeyCode = 0xF3, ScanCode = 0x29, KeyboardLayout = jp, IsKeyDown = true });
            Assert.True(hankaku.IsKnown);
            Assert.Equal("SYS:JP_HANKAKU_ZENKAKU", hankaku.CanonicalId);

            // The same virtual key means different switches by layout and held modifier.
            Assert.Equal("SYS:KR_HANGUL", router.Route(new SystemInputSwitchRawEvent { VirtualKeyCode = 0x15, KeyboardLayout = new IntPtr(0x04120412) }).CanonicalId);
            // With LMenu held, the same virtual key maps to a different id than on the other
            // layout.
            Assert.Equal("SYS:ALT_KANA", router.Route(new SystemInputSwitchRawEvent { VirtualKeyCode = 0x15, KeyboardLayout = jp, RawPressedKeys = new[] { Keys.LMenu } }).CanonicalId);
            Assert.False(router.Route(new SystemInputSwitchRawEvent { KeyCode = Keys.A, VirtualKeyCode = 0x41, KeyboardLayout = jp }).IsSystemInputSwitch);

            var imeOn = new SystemInputSwitchRawEvent { VirtualKeyCode = 0x16, ScanCode = 0x71, KeyboardLayout = jp, IsKeyDown = true };
            var probe = router.Route(imeOn);
            // An unknown switch key becomes a probe with an id in canonical form but no known
            // mapping.
            Assert.True(probe.IsProbeCandidate);
            Assert.False(probe.IsKnown);
            Assert.True(SystemInputSwitchRouter.IsCanonicalId(probe.CanonicalId));

            // Registration is written to MapPath, which is why a fresh router recognizes the key.
            router.RegisterSignature(probe.RawSignature, "SYS:IME_ON", "IME ON");
            var known = new SystemInputSwitchRouter().Route(imeOn);   // read back from MapPath
            Assert.True(known.IsKnown);
            Assert.Equal("SYS:IME_ON", known.CanonicalId);
            Assert.Equal("IME ON", router.GetDisplayName("SYS:IME_ON"));
        }
        finally
        {
            // The map file is shared state, so it and its backup are removed after the test.
            File.Delete(SystemInputSwitchRouter.MapPath);
            File.Delete(SystemInputSwitchRouter.MapPath + ".bak");
        }
    }

    [Fact]
    public void ControllerBinding_ParsesFormatsAndRefusesMalformedText()
    {
        // Spaces are trimmed and the prefix is upper-cased: " hid: 5 " formats as "HID:5".
        Assert.True(ControllerBinding.TryParse(" hid: 5 ", out var hid));
        Assert.Equal("HID:5", hid.ToString());
        // An empty value after a known prefix is refused, and so is an unknown prefix.
        Assert.False(ControllerBinding.TryParse("XInput:  ", out _));
        Assert.False(ControllerBinding.TryParse("Pad:A", out _));

        var ctx = ControllerDisplayFormatter.DisplayContext.PressedList;
        Assert.Equal("X:A+X:U", ControllerDisplayFormatter.Format("XInput:DPadUp+XInput:A", null, ctx));
        // The device path is dropped and only the button number is kept.
        Assert.Equal("H:B3", ControllerDisplayFormatter.Format(@"HID:\\?\HID#VID_054C&PID_09CC#1:U09:3", null, ctx));
        // The name table is keyed in lowercase but still matches "XInput:A", so the lookup ignores
        // case.
        Assert.Equal("Jump", ControllerDisplayFormatter.Format("XInput:A", new Dictionary<string, string> { ["xinput:a"] = "Jump" }, ctx));
        // Text that does not parse comes back trimmed but otherwise unchanged.
        Assert.Equal("Pad:A", ControllerDisplayFormatter.Format(" Pad:A ", null, ctx));
    }
}
