/*
 * Checks log retention by filling a fresh log folder with 20 logs dated 30 to 11 days back, then
 * starting and stopping the logger. Afterwards the oldest, old-00, must exist only as a gzip with
 * its text intact, while old-01 stays as a plain log.
 */
using System.IO.Compression;
using ConsoleApp1;
using Xunit;

namespace NFCReaderService.Tests;

public class LoggerServiceTest
{
    [Fact]
    public void LogsBeyondTheRetainedCountAreCompressedOldestFirst()
    {
        // Under Mono the logs folder lies under XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        string logs = Directory.CreateDirectory(LoggerService.GetLogFolder()).FullName;
        // appsettings.json retains 20: with today's log these 21 make one too many.
        for (int day = 0; day < 20; day++)
        {
            string path = Path.Combine(logs, $"old-{day:D2}.log");
            File.WriteAllText(path, $"day {day}");
            File.SetLastWriteTime(path, DateTime.Now.AddDays(day - 30));
        }

        LoggerService.Initialize();
        LoggerService.Shutdown();

        Assert.False(File.Exists(Path.Combine(logs, "old-00.log")));
        using (GZipStream gzip = new(File.OpenRead(Path.Combine(logs, "old-00.log.gz")), CompressionMode.Decompress))
        {
            Assert.Equal("day 0", new StreamReader(gzip).ReadToEnd());
        }
        Assert.True(File.Exists(Path.Combine(logs, "old-01.log")));
        // The count is the 19 remaining old logs plus the log Initialize writes for today.
        Assert.Equal(20, Directory.GetFiles(logs, "*.log").Length);
    }
}
