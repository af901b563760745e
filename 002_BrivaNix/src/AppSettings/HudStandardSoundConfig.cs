/*
 * Holds standard HUD sound options whose defaults are off, an empty relative path, playback mode
 * "finish", a 1000 ms cooldown and 100 percent rate.
 */
namespace BrivaNix.AppSettings
{
    sealed class HudStandardSoundConfig
    {
        public int SchemaVersion { get; set; } = 1;
        public bool Enabled { get; set; }
        public string RelPath { get; set; } = "";
        public string PlaybackMode { get; set; } = "finish";
        public int CooldownMs { get; set; } = 1000;
        public int PlaybackRatePercent { get; set; } = 100;

        public static HudStandardSoundConfig CreateDefault() => new();
    }
}
