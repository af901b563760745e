using BrivaNix;
using BrivaNix.AppSettings;
using BrivaNix.Localization;

namespace BrivaNix.Tests;

public class LanguageTests
{
    [Fact]
    public void Placeholder() => Assert.Equal("x", "x");
}
