/*
 * Starts the Windows Forms app as one instance per session. A named mutex gates startup, then an
 * assembly resolver, global exception logging and a binary integrity check are set up before the
 * main form opens. A second launch while the first still holds the mutex exits without showing
 * anything. A failed integrity check also exits before any window appears.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace BrivaNix;

internal static class Program
{
    /// <summary>
    /// Held in a static field so the mutex stays referenced, and owned, for the life of the
    /// process.
    /// </summary>
    private static Mutex _singleInstanceMutex;

    [STAThread]
    private static void Main()
    {
        bool createdNew = false;
        try
        {
            // Requests initial ownership; createdNew comes back false when another process in this
            // session already created the same name.
            _singleInstanceMutex = new Mutex(true, "Local\\UltimateShiftController", out createdNew);
        }
        catch
        {
            // If the mutex cannot be created, startup carries on as though this were the first
            // instance instead of refusing to run.
            createdNew = true;
        }

        if (!createdNew)
            return;

        ApplicationConfiguration.Initialize();

        try
        {
            // Resolves only assemblies whose simple name starts with NAudio, loading them from the
            // Audio subfolder of the base directory. Any other name, a missing file or a load
            // error returns null, so normal resolution failure applies.
            AppDomain.CurrentDomain.AssemblyResolve += (object _, ResolveEventArgs e) =>
            {
                try
                {
                    string name = new AssemblyName(e.Name).Name;
                    if (string.IsNullOrWhiteSpace(name))
                        return null;
                    if (!name.StartsWith("NAudio", StringComparison.OrdinalIgnoreCase))
                        return null;
                    string path = Path.Combine(AppContext.BaseDirectory, "Audio", name + ".dll");
                    if (!File.Exists(path))
                        return null;
                    return Assembly.LoadFrom(path);
                }
                catch
                {
                    return null;
                }
            };
        }
        catch
        {
        }

        try
        {
            // CatchException sends UI-thread exceptions to ThreadException instead of the default
            // dialog. Both handlers only log, and they swallow any error thrown while logging.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (object _, ThreadExceptionEventArgs e) =>
            {
                try
                {
                    Exception ex = e.Exception;
                    if (ex != null)
                        AppLogger.Error($"Unhandled(ThreadException): {ex.GetType().Name} {ex.Message}\n{ex.StackTrace}");
                    else
                        AppLogger.Error("Unhandled(ThreadException): <null>");
                }
                catch
                {
                }
            };
            AppDomain.CurrentDomain.UnhandledException += (object _, UnhandledExceptionEventArgs e) =>
            {
                try
                {
                    if (e.ExceptionObject is Exception ex)
                        AppLogger.Error($"Unhandled(AppDomain): {ex.GetType().Name} {ex.Message}\n{ex.StackTrace}");
                    else
                        AppLogger.Error($"Unhandled(AppDomain): {e.ExceptionObject}");
                }
                catch
                {
                }
            };
        }
        catch
        {
        }

        if (!AppSecurity.VerifyBinaryIntegrity())
            return;

        Application.Run(new Form1());
    }
}
