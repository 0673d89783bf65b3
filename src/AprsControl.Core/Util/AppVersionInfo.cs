using System.Reflection;

namespace AprsControl.Core.Util;

public static class AppVersionInfo
{
    /// <summary>
    /// The informational version without build metadata ("1.2.0" from "1.2.0+abc123"), else the
    /// assembly version as major.minor.build; empty when neither is set.
    /// </summary>
    public static string GetDisplayVersion(Assembly assembly)
    {
        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            var plus = info.IndexOf('+');
            return (plus >= 0 ? info[..plus] : info).Trim();
        }

        var v = assembly.GetName().Version;
        return v is null ? "" : v.ToString(3);
    }
}
