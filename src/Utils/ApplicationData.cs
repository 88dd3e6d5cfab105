/*
 * Name and version of the assembly, each an empty string when it has none.
 */
namespace PrintSharp.Utils;

public static class ApplicationData
{
    public static string Name => typeof(ApplicationData).Assembly.GetName().Name ?? "";
    public static string Version => typeof(ApplicationData).Assembly.GetName().Version?.ToString() ?? "";
}
