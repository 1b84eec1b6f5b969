/*
 * Checks that LogHelper appends timestamped lines to a log under the per-test home, and that it
 * empties a log grown past 50 MB before writing.
 */
using System.IO;
using SoftwareInspect.Utils;
using Xunit;

public class LogTests : TempHome
{
    [Fact]
    public void WriteLogAppendsATimestampedLine()
    {
        LogHelper.WriteLog("first");
        LogHelper.WriteLog("second");

        var file = LogHelper.GetLogFile();
        Assert.StartsWith(Path.Combine(Dir, "SoftwareInspect", "Log"), file);
        var lines = File.ReadAllLines(file);
        Assert.Equal(2, lines.Length);
        Assert.EndsWith(" second", lines[1]);
    }

    [Fact]
    public void WriteLogEmptiesALogOver50MB()
    {
        using (var fs = File.Create(LogHelper.GetLogFile()))
            fs.SetLength(50 * 1024 * 1024 + 1);

        LogHelper.WriteLog("after");

        var lines = File.ReadAllLines(LogHelper.GetLogFile());
        // Only two lines remain after the emptying, and the last one is the new message.
        Assert.Equal(2, lines.Length);
        Assert.EndsWith(" after", lines[1]);
    }
}
