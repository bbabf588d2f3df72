/*
 * Constant metadata describing the mod; DownloadLink is null.
 */
namespace AnimatedName;

public static class BuildInfo
{
    public const string Name = "Animated Name";
    public const string Author = "Renronor";
    public const string Version = "1.5.1";
    public const string Company = "Renronor";
    public const string DownloadLink = null;
}
