namespace BotPane.Core;

public static class VersionInfo
{
    /// <summary>
    /// The assembly version in three parts, for example "1.0.0".
    /// </summary>
    public static string Display { get; } = typeof(VersionInfo).Assembly.GetName().Version!.ToString(3);
}
