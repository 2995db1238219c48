/*
 * Wipes a char or byte array to zeros in place and then sets the caller's reference to null; a
 * null reference is left alone.
 */
namespace ServiceLibrary.Implementation.Utils
{
    internal static class MemSec
    {
        public static void ZeroOut(ref char[]? array)
        {
            if (array == null)
                return;

            Array.Clear(array, 0, array.Length);
            // Because the parameter is ref, this nulls the caller's own variable.
            array = null;
        }

        public static void ZeroOut(ref byte[]? array)
        {
            if (array == null)
                return;

            Array.Clear(array, 0, array.Length);
            array = null;
        }
    }
}
