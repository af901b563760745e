using System.Text.Json;

namespace ChromeTranslateKitHost;

/// <summary>
/// Pairs two language codes with a Root string.
/// </summary>
internal sealed record LanguagePackage(string Language1, string Language2, string Root);
