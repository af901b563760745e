/*
 * Holds release metadata read from JSON, with each property bound to the camelCase name in its
 * attribute; Files maps string keys to string values.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace BrivaNix;

internal sealed class ReleaseManifest
{
    [JsonPropertyName("appName")]
    public string AppName { get; set; }
    [JsonPropertyName("author")]
    public string Author { get; set; }
    [JsonPropertyName("version")]
    public string Version { get; set; }
    [JsonPropertyName("ofuseUrl")]
    public string OfuseUrl { get; set; }
    [JsonPropertyName("koFiUrl")]
    public string KoFiUrl { get; set; }
    [JsonPropertyName("files")]
    public Dictionary<string, string> Files { get; set; }
}
