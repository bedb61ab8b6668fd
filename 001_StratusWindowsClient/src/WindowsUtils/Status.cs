namespace Stratus.WindowsClient.WindowsUtils
{
    /// <summary>
    /// Status codes kept as bytes. Callers rely on these exact values, so changing them alters what
    /// is sent or stored.
    /// </summary>
    public static class Status
    {
        /// <summary>
        /// Online
        /// </summary>
        public static byte Online => 0;
        /// <summary>
        /// Offline
        /// </summary>
        public static byte Offline => 1;
        /// <summary>
        /// Signed In
        /// </summary>
        public static byte SignedIn => 2;
        /// <summary>
        /// Signed off
        /// </summary>
        public static byte SignedOff => 3;
    }
}
