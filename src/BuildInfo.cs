/*
 * Holds the build version string sent with each update check.
 */
namespace WelmeVo
{
    public static class BuildInfo
    {
        public const string Version = "20260722112503";
    }
}
