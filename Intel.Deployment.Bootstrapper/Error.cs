/*
 * Integer error codes offset from a shared base of 20000, so each code below is ErrorBase plus a
 * small index.
 */
namespace Intel.Deployment.Bootstrapper
{
    public static class Error
    {
        public const int ErrorBase = 20000;
        public const int RebootPending = ErrorBase + 1;
        public const int InvalidOperatingSystem = ErrorBase + 2;
        public const int InvalidDotNetVersion = ErrorBase + 3;
        public const int NoDeviceMatch = ErrorBase + 4;
        public const int DowngradeRefused = ErrorBase + 5;
        /// <summary>
        /// For example, Extract is 20000 + 7 = 20007.
        /// </summary>
        public const int Extract = ErrorBase + 7;
        public const int DowngradeDetected = ErrorBase + 8;
        public const int BadPath = ErrorBase + 9;
    }
}
