/*
 * Starts the built program under mono with a fresh XDG_DATA_HOME, so its logs go to a private
 * temporary folder. Once the log shows the virtual reader, the test runs the card script with a
 * UID and checks both the log and the X clipboard. WaitForLog polls the log files, reading them
 * with shared access because the running program still holds them open. Both processes are killed
 * in finally even if an assertion fails.
 */
using System.Diagnostics;
using Xunit;

namespace NFCReaderService.Tests;

/// <summary>
/// Runs the built program on the host that stubs/host makes (pcscd with vpcd, an X display)
/// and puts stubs/card.py on the virtual reader.
/// </summary>
public class CardScanTest
{
    [Fact]
    public void CardPutOnTheReaderIsLoggedCopiedAndPasted()
    {
        string dataHome = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        ProcessStartInfo start = new("mono", Path.Combine(AppContext.BaseDirectory, "NFCReaderService.exe")) { UseShellExecute = false };
        start.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        using Process program = Process.Start(start)!;
        Process? card = null;
        try
        {
            WaitForLog(dataHome, "Reader connected: Virtual PCD");
            // The monitor starts just after that line; a card put on before it is read by the pre-scan.
            Thread.Sleep(1000);
            card = Process.Start("python3", $"\"{RepoRoot()}/stubs/card.py\" 04A1B2C3D4E5F6");

            WaitForLog(dataHome, "Card detected: UID=04A1B2C3D4E5F6, Type=NTAG");
            string log = WaitForLog(dataHome, "Ctrl+V sent via SendInput");
            Assert.DoesNotContain("SendInput sent", log);
            Process xclip = Process.Start(new ProcessStartInfo("xclip", "-o -selection clipboard") { UseShellExecute = false, RedirectStandardOutput = true })!;
            // Exact equality means the clipboard must hold the UID alone, with no trailing
            // newline.
            Assert.Equal("04A1B2C3D4E5F6", xclip.StandardOutput.ReadToEnd());
        }
        finally
        {
            card?.Kill();
            program.Kill();
        }
    }

    private static string WaitForLog(string dataHome, string text)
    {
        string logs = Path.Combine(dataHome, "NFCReaderService", "Logs");
        string content = string.Empty;
        // Polls every 100 ms for at most 150 rounds, about 15 seconds, then asserts on whatever
        // has been read so far.
        for (int i = 0; i < 150 && !content.Contains(text); i++)
        {
            Thread.Sleep(100);
            // Concatenates every .log file, so the text may be in any of them; a missing folder
            // counts as empty text.
            content = string.Concat(Directory.Exists(logs) ? Directory.GetFiles(logs, "*.log").Select(ReadShared) : []);
        }
        Assert.Contains(text, content);
        return content;
    }

    private static string ReadShared(string path)
    {
        using StreamReader reader = new(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }

    private static string RepoRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "card.py")))
        {
            // TrimEnd drops a trailing slash so that GetDirectoryName returns the parent rather
            // than the same folder.
            dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
        }
        return dir;
    }
}
