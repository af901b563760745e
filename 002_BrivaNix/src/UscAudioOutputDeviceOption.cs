/*
 * Pairs a device key with a display label, turning null into empty strings; ToString returns the
 * label, so list controls show it.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Security.Cryptography;
using BrivaNix.AppSettings;

namespace BrivaNix;

internal sealed class UscAudioOutputDeviceOption
{
    internal UscAudioOutputDeviceOption(string key, string displayName)
    {
        Key = key ?? string.Empty;
        DisplayName = displayName ?? string.Empty;
    }

    internal string Key { get; }
    internal string DisplayName { get; }

    public override string ToString() => DisplayName;
}
