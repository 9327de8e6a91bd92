/*
 * Members that the files call and .NET Framework 4.8 lacks, where the Polyfill package leaves a gap.
 * Each one does what the newer runtime's member does, so the call sites stay as written.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace Lorvimex.EquipmentTest.WinPE;

internal enum HighDpiMode { SystemAware, PerMonitorV2 }

internal static class Compat
{
    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    extension(MatchCollection matches)
    {
        public IEnumerable<TResult> Select<TResult>(Func<Match, TResult> selector) => matches.Cast<Match>().Select(selector);
    }

    extension(Application)
    {
        /// <summary>
        /// .NET Framework reads the DPI awareness from the manifest; there is nothing to set here.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(Environment)
    {
        /// <summary>
        /// The app's own executable. Under Mono the process is mono itself, so the entry assembly
        /// names it instead of the main module.
        /// </summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location is { Length: > 0 } path ? path : Application.ExecutablePath;
    }
}
