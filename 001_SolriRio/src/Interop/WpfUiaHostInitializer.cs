/*
 * Touches the WPF assembly that holds System.Windows.Rect once per process; an interlocked flag
 * lets only the first caller proceed.
 */
using System.Threading;

namespace SolriRio.Interop
{
    internal static class WpfUiaHostInitializer
    {
        private static int _initialized;

        internal static void EnsureInitialized()
        {
            if (Interlocked.Exchange(ref _initialized, 1) != 0)
                return;

            _ = typeof(System.Windows.Rect).Assembly.GetName().Name;
        }
    }
}
