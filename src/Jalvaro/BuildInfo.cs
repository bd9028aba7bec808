/// <summary>
/// Holds the build and revision numbers as compile-time string constants.
/// </summary>
internal static class BuildInfo
{
    internal const string Build = "1604";
    internal const string Revision = "31";
}
