/*
 * Keeps the application's version strings as constants and feeds three of them into the assembly
 * version attributes, so they are all set in one place.
 */
using System.Reflection;

[assembly: AssemblyVersion(SpeedTest.VersionInfo.AssemblyVersion)]
[assembly: AssemblyFileVersion(SpeedTest.VersionInfo.FileVersion)]
[assembly: AssemblyInformationalVersion(SpeedTest.VersionInfo.InformationalVersion)]

namespace SpeedTest;

public static class VersionInfo
{
    public const string AppVersion = "1.2.0";
    public const string AssemblyVersion = "1.2.0.0";
    public const string FileVersion = "1.2.0.0";
    public const string InformationalVersion = "1.2.0";
    public const string ChangesInVersion = "Mediciones de RAM y disco, historial, gráficas, índice global y siete idiomas.";
}
