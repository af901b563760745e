/*
 * Gathers the audio output rules used by settings and playback: backend and device-key
 * normalization, master volume clamping, device listing and a test tone file.
 * EnumerateOutputDevices builds option keys that ApplyGlobalOutputSettings later parses back into
 * a device GUID or number, so the "default", "directsound:" and "waveout:" formats must agree in
 * both places. ApplyGlobalOutputSettings works on a copy of the caller's options and loads saved
 * settings when none are passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrivaNix;

internal static class UscAudioOutputHelper
{
    internal const string BackendWaveOut = "waveout";
    internal const string BackendDirectSound = "directsound";

    internal static string NormalizeBackend(string key)
    {
        string k = (key ?? string.Empty).Trim();
        if (k.Equals(BackendDirectSound, StringComparison.OrdinalIgnoreCase))
            return BackendDirectSound;
        return BackendDirectSound;
    }

    internal static string NormalizeOutputDeviceKey(string key)
    {
        string k = (key ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(k) ? "default" : k;
    }

    /// <summary>
    /// Non-positive values mean unset and become 100, then the result is clamped to 1–400. For
    /// example, 0 gives 100, 50 stays 50 and 500 gives 400.
    /// </summary>
    internal static int NormalizeMasterVolumePercent(int value)
    {
        if (value <= 0)
            value = 100;
        return Math.Max(1, Math.Min(400, value));
    }

    internal static IReadOnlyList<UscAudioOutputDeviceOption> EnumerateOutputDevices(string backendKey)
    {
        string backend = NormalizeBackend(backendKey);
        // The default entry is added first, so the list is never empty even if enumeration throws.
        var list = new List<UscAudioOutputDeviceOption>
        {
            new UscAudioOutputDeviceOption("default", Strings.AudioOutputDeviceDefault),
        };

        // An exception from the audio library ends enumeration and returns whatever was gathered
        // so far.
        try
        {
            if (backend == BackendDirectSound)
            {
                foreach (NAudio.Wave.DirectSoundDeviceInfo obj in NAudio.Wave.DirectSoundOut.Devices)
                {
                    if (obj == null)
                        continue;
                    // Device fields are read by reflection under two possible property names each;
                    // a failed read leaves the GUID empty or the description blank.
                    Type t = obj.GetType();
                    Guid driverGuid = Guid.Empty;
                    string description = string.Empty;
                    try
                    {
                        var gp = t.GetProperty("Guid") ?? t.GetProperty("DriverGuid");
                        if (gp != null && gp.GetValue(obj) is Guid gg)
                            driverGuid = gg;
                    }
                    catch
                    {
                    }

                    try
                    {
                        var dp = t.GetProperty("Description") ?? t.GetProperty("Name");
                        description = (((dp != null ? dp.GetValue(obj) : null) as string) ?? string.Empty).Trim();
                    }
                    catch
                    {
                    }

                    // A device with no GUID gets the key "default", which the duplicate check
                    // drops because the list already has it; a blank description falls back to the
                    // key text.
                    string gs = driverGuid == Guid.Empty ? string.Empty : driverGuid.ToString("D");
                    string key = string.IsNullOrWhiteSpace(gs) ? "default" : $"directsound:{gs}";
                    if (string.IsNullOrWhiteSpace(description))
                        description = key;
                    if (!list.Any(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase)))
                        list.Add(new UscAudioOutputDeviceOption(key, description));
                }
            }
            else
            {
                // WaveOut keys carry the device index, for example "waveout:2", and unnamed
                // devices are labeled by that index.
                for (int i = 0; i < NAudio.Wave.WaveOut.DeviceCount; i++)
                {
                    NAudio.Wave.WaveOutCapabilities caps = NAudio.Wave.WaveOut.GetCapabilities(i);
                    string name = (caps.ProductName ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(name))
                        name = $"WaveOut {i}";
                    list.Add(new UscAudioOutputDeviceOption($"waveout:{i}", name));
                }
            }
        }
        catch
        {
        }

        return list;
    }

    internal static HudAudioPlaybackOptions ApplyGlobalOutputSettings(
        HudAudioPlaybackOptions baseOptions,
        BrivaNix.AppSettings.MainSettings settings = null)
    {
        settings ??= TryLoadMainSettings();
        // Copies the base options field by field so the caller's object is left unchanged; null
        // base options start from defaults.
        var o = baseOptions != null
            ? new HudAudioPlaybackOptions
            {
                VolumePercent = baseOptions.VolumePercent,
                LoopEnabled = baseOptions.LoopEnabled,
                LoopIntervalMs = baseOptions.LoopIntervalMs,
                FadeInMs = baseOptions.FadeInMs,
                FadeOutMs = baseOptions.FadeOutMs,
                OutputDeviceNumber = baseOptions.OutputDeviceNumber,
                BackendKey = baseOptions.BackendKey,
                DirectSoundDeviceGuid = baseOptions.DirectSoundDeviceGuid,
            }
            : new HudAudioPlaybackOptions();

        string backend = NormalizeBackend(settings?.AudioPlaybackBackend);
        string deviceKey = NormalizeOutputDeviceKey(settings?.AudioOutputDeviceKey);
        int master = NormalizeMasterVolumePercent(settings?.AudioMasterVolumePercent ?? 100);
        // The normalized per-sound volume is scaled by the master percent and rounded half away
        // from zero. For example, 80 at master 150 gives 120, and 33 at master 50 gives 16.5,
        // which rounds to 17. A per-sound 0 is first treated as 100.
        int effective = (int)Math.Round(NormalizeMasterVolumePercent(o.VolumePercent) * (master / 100.0), MidpointRounding.AwayFromZero);
        o.VolumePercent = Math.Max(1, Math.Min(400, effective));
        o.BackendKey = backend;
        // Device selection is reset before parsing, so a device from baseOptions never carries
        // over; a "default" or unparsable key leaves -1 and null.
        o.OutputDeviceNumber = -1;
        o.DirectSoundDeviceGuid = null;

        if (backend == BackendDirectSound)
        {
            if (deviceKey.StartsWith("directsound:", StringComparison.OrdinalIgnoreCase))
            {
                string gs = deviceKey.Substring("directsound:".Length);
                if (Guid.TryParse(gs, out Guid g) && g != Guid.Empty)
                    o.DirectSoundDeviceGuid = g;
            }
        }
        else
        {
            if (deviceKey.StartsWith("waveout:", StringComparison.OrdinalIgnoreCase))
            {
                string num = deviceKey.Substring("waveout:".Length);
                if (int.TryParse(num, out int n))
                    o.OutputDeviceNumber = n;
            }
        }

        return o;
    }

    internal static BrivaNix.AppSettings.MainSettings TryLoadMainSettings()
    {
        try
        {
            // A load failure returns null, which ApplyGlobalOutputSettings handles like empty
            // settings: device key "default" and master volume 100.
            return BrivaNix.AppSettings.MainSettingsManager.Load();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the directory either way, but writes the tone only when the file is absent, so an
    /// existing file at this path is reused unchanged.
    /// </summary>
    internal static string EnsureTestToneWavPath()
    {
        string dir = Path.Combine(BrivaNix.AppSettings.AppPaths.SettingsRoot, "audio_test");
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "usc_test_tone.wav");
        if (!File.Exists(path))
        {
            int sampleRate = 44100;
            double freq = 880;
            double seconds = 0.35;
            // 44100 × 0.35 gives 15435 mono 16-bit samples of an 880 Hz sine at amplitude 7000 out
            // of a 32767 maximum.
            int totalSamples = (int)(sampleRate * seconds);
            using (var writer = new NAudio.Wave.WaveFileWriter(path, new NAudio.Wave.WaveFormat(sampleRate, 16, 1)))
            {
                short amp = 7000;
                for (int i = 0; i < totalSamples; i++)
                {
                    double t = i / (double)sampleRate;
                    short sample = (short)(Math.Sin(2 * Math.PI * freq * t) * amp);
                    // Each sample is written low byte first, then high byte, the little-endian
                    // order of 16-bit PCM WAV data.
                    writer.WriteByte((byte)(sample & 0xff));
                    writer.WriteByte((byte)((sample >> 8) & 0xff));
                }
            }
        }

        return path;
    }
}
