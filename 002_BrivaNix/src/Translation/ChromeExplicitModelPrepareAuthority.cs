namespace BrivaNix.Translation;

/// <summary>
/// The only scoped credential for settings-originated dynamic model work accepted
/// by a renderer completing an explicit prepare request. Keeping it separate from
/// arbitrary dynamic requests makes a forged bridge JSON or renderer migration an
/// observable failure, even after strict schema validation rejects inert strings.
/// </summary>
internal static class ChromeExplicitModelPrepareAuthority
{
    /// <summary>
    /// AsyncLocal confines the permission to the current async flow, so work started outside a
    /// scope never sees it; the count allows nested scopes.
    /// </summary>
    private static readonly AsyncLocal<int> ExplicitSettingsDownloadDepth = new();

    internal static IDisposable? BeginExplicitSettingsDownload()
    {
        // checked makes an overflow throw rather than wrap to a negative depth that would deny
        // downloads.
        ExplicitSettingsDownloadDepth.Value = checked(ExplicitSettingsDownloadDepth.Value + 1);
        return new Scope();
    }

    internal static void DemandExplicitSettingsDownload()
    {
        if (ExplicitSettingsDownloadDepth.Value <= 0)
            throw new InvalidOperationException("MODEL_PREPARE_REQUIRES_EXPLICIT_DL");
    }

    /// <summary>
    /// Returns the flag unchanged, but throws when a download is requested outside an explicit
    /// settings scope.
    /// </summary>
    internal static bool EnforceExplicitSettingsDownload(bool allowDownload)
    {
        if (allowDownload)
            DemandExplicitSettingsDownload();
        return allowDownload;
    }

    private sealed class Scope : IDisposable
    {
        private int _disposed;
        public void Dispose()
        {
            // Disposing twice must not decrement twice and release an enclosing scope.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            // Changes made to the AsyncLocal in the disposing flow do not reach a parent flow, and
            // the floor of zero keeps depth from going negative.
            ExplicitSettingsDownloadDepth.Value = Math.Max(0, ExplicitSettingsDownloadDepth.Value - 1);
        }
    }
}
