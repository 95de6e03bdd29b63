/*
 * Process-wide settings: the version each role reports, the app edition, the version-check URL
 * and how the server address is shown in log lines.
 */
namespace EZLink.Common
{
    public enum AppVersionType
    {
        Standard,
        Enterprise,
        Personal
    }

    public static class GlobalVariable
    {
        public const string ManagedVer = "1.0.0";
        public const string ControllerVer = "1.0.0";

        public static AppVersionType CurrentVersion { get; set; } = AppVersionType.Standard;

        /// <summary>
        /// Set by the start from its command line; UpdateService strips /api/version/check from it
        /// to build download links.
        /// </summary>
        public static string VersionCheckUrl { get; set; } = "http://127.0.0.1:8080/api/version/check";

        public static string GetDisplayServerAddress(string server) => server;
        public static string GetDisplayServerPort(int port) => port.ToString();
    }
}
