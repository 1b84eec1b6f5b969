using System;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using SoftwareInspect.Utils;

/// <summary>
/// Gives each test its own application-data folder (Mono reads it from XDG_CONFIG_HOME), so the
/// settings, logs and databases it writes land there and are removed afterwards.
/// </summary>
public abstract class TempHome : IDisposable
{
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "SoftwareInspectTest-" + Guid.NewGuid().ToString("N"));
    private readonly string _oldHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    protected TempHome()
    {
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
        ForgetConfig();
    }

    /// <summary>CfgHelper keeps the loaded settings for the process; dropping them makes it read the file again.</summary>
    protected static void ForgetConfig()
    {
        typeof(CfgHelper).GetField("_cfg", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    public void Dispose()
    {
        ForgetConfig();
        SQLiteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldHome);
        Directory.Delete(Dir, true);
    }
}
