/*
 * Imports one parameterless function from Microsoft.WindowsAppRuntime.dll by its exact Unicode
 * name, returning an int.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

internal static class NativeMethods
{
    [DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
}
