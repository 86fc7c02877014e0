/*
 * Reports the assembly version as major.minor.build, or 1.0.0 when it has none.
 */
namespace DALLELIA.HN212;

public static class SdkInfo
{
    public static string Version =>
        typeof(SdkInfo).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
}
