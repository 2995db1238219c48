namespace ServiceLibrary.Implementation.Utils
{
    internal static class RssiDistanceCalculator
    {
        /// <summary>
        /// Distance from a received signal strength, on the same path-loss curve the older phone
        /// peripheral used: 10^((-48 - rssi) / 28) metres.
        /// </summary>
        public static double ComputeDistanceCm(int rssiDbm) => Math.Pow(10, (-48.0 - rssiDbm) / 28.0) * 100.0;
    }
}
