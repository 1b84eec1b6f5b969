/*
 * Checks that CfgHelper creates its settings file under the per-test home, returns saved values
 * after its cached copy is dropped, keeps date text it cannot parse, and accepts only ports from 1
 * to 65535, falling back to 8007 otherwise.
 */
using System.IO;
using SoftwareInspect.Utils;
using Xunit;

public class ConfigTests : TempHome
{
    [Fact]
    public void SavedSettingsReadBackFromTheFile()
    {
        var cfg = CfgHelper.getConfig();
        Assert.True(File.Exists(Path.Combine(Dir, "SoftwareInspect", "SoftwareInspect.cfg")));

        cfg.Password = "secret1";
        cfg.Port = "9001";
        cfg.CheckDate = "2026-03-05";
        cfg.CompanyName = "ACME";
        cfg.IP = "server.local";
        CfgHelper.SaveConfig();
        // Dropping the cached settings makes every getter below read the saved file instead of the
        // values just set in memory.
        ForgetConfig();

        Assert.Equal("secret1", CfgHelper.Password());
        Assert.Equal("9001", CfgHelper.Port());
        // The check date is saved in year-month-day form but returned in its display form.
        Assert.Equal("2026年3月5日", CfgHelper.CheckDate());
        Assert.Equal("ACME", CfgHelper.CompanyName());
        Assert.Equal("server.local", CfgHelper.IP());

        // Another program that reads the file lets others read it too, but not write it.
        ForgetConfig();
        // The getter must still read the file while this handle holds it with read-only sharing.
        using (File.Open(Path.Combine(Dir, "SoftwareInspect", "SoftwareInspect.cfg"), FileMode.Open, FileAccess.Read, FileShare.Read))
            Assert.Equal("ACME", CfgHelper.CompanyName());
    }

    [Fact]
    public void CheckDateKeepsTextItCannotParse()
    {
        var cfg = new SoftwareInspectConfig();
        cfg.CheckDate = "soon";
        Assert.Equal("soon", cfg.CheckDate);
    }

    [Theory]
    [InlineData("8080", true)]
    [InlineData("65535", true)]
    [InlineData("", false)]
    [InlineData("0", false)]
    [InlineData("65536", false)]
    [InlineData("-1", false)]
    [InlineData("80a", false)]
    public void TryParsePortTakesOnlyWholeNumbersFrom1To65535(string text, bool ok)
    {
        int port;
        // Only the verdict is checked, not the out value: 0 and 65536 fall outside the range, and
        // 80a is not a whole number.
        Assert.Equal(ok, CfgHelper.TryParsePort(text, out port));
    }

    [Fact]
    public void InspectPortFallsBackTo8007()
    {
        CfgHelper.getConfig().Port = "9100";
        Assert.Equal(9100, CfgHelper.InspectPort());

        CfgHelper.getConfig().Port = "";
        Assert.Equal(8007, CfgHelper.InspectPort());

        CfgHelper.getConfig().Port = "70000";
        // 70000 parses as a number but is above 65535, so it falls back to 8007, the same as the
        // empty string.
        Assert.Equal(8007, CfgHelper.InspectPort());
    }
}
