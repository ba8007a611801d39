/*
 * Builds the process-wide Serilog logger from an optional appsettings.json beside the executable.
 * It writes to an optional console sink and to any number of daily-rolling file sinks in a
 * per-user local application data folder. Initialize must run before Logger is read, because the
 * property throws until then. Initialize also publishes the logger as Serilog's static Log.Logger,
 * which Shutdown later flushes and closes. After building the sinks, it trims the folder to the
 * newest RetainedFileCount .log files, gzipping or deleting the rest.
 */
using Microsoft.Extensions.Configuration;
using Serilog;

namespace ConsoleApp1;

public static class LoggerService
{
    private static ILogger? _logger;
    private static string _logFolder = string.Empty;
    /// <summary>
    /// Used twice: as each file sink's own retention limit, and as the total number of newest *.log
    /// files that CleanupOldLogs keeps across all sinks together.
    /// </summary>
    private static int _retainedFileCount;
    private static bool _compressOldLogs;

    public static ILogger Logger
    {
        get { return _logger ?? throw new InvalidOperationException("Logger not initialized"); }
    }

    /// <summary>
    /// Built only from the user's local application data path, not from configuration, so the
    /// tray's Open Logs Folder opens the same place the sinks write to.
    /// </summary>
    public static string GetLogFolder()
    {
        // Użyj LocalApplicationData (%LOCALAPPDATA%\NFCReaderService\Logs)
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NFCReaderService", "Logs");
    }

    public static void Initialize()
    {
        IConfiguration configuration = LoadConfiguration();
        IConfigurationSection loggingSection = configuration.GetSection("Logging");

        _logFolder = GetLogFolder();
        // Missing values fall back to 20 and true. A value that is present but rejected by
        // int.Parse or bool.Parse throws and aborts Initialize.
        _retainedFileCount = int.Parse(loggingSection["RetainedFileCount"] ?? "20");
        _compressOldLogs = bool.Parse(loggingSection["CompressOldLogs"] ?? "true");

        // Ensure directory exists
        Directory.CreateDirectory(_logFolder);

        // Create logger configuration
        LoggerConfiguration loggerConfig = new LoggerConfiguration();

        // Set minimum level
        if (Enum.TryParse<Serilog.Events.LogEventLevel>(loggingSection["MinimumLevel"], out Serilog.Events.LogEventLevel level))
        {
            loggerConfig.MinimumLevel.Is(level);
        }

        // Add console sink
        IConfigurationSection consoleSection = loggingSection.GetSection("Console");
        // The console sink is added only when Enabled is not false and MinimumLevel parses. An
        // enabled section without a valid level adds no console output.
        if (bool.Parse(consoleSection["Enabled"] ?? "true"))
        {
            if (Enum.TryParse<Serilog.Events.LogEventLevel>(consoleSection["MinimumLevel"], out Serilog.Events.LogEventLevel consoleLevel))
            {
                loggerConfig.WriteTo.Console(
                    restrictedToMinimumLevel: consoleLevel,
                    outputTemplate: consoleSection["OutputTemplate"] ?? "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}"
                );
            }
        }

        // Add file sinks
        IConfigurationSection filesSection = loggingSection.GetSection("Files");
        string outputTemplate = loggingSection.GetSection("File")["OutputTemplate"]
            ?? "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}";

        // Create all log files with retention in _logFolder directory
        foreach (IConfigurationSection fileConfig in filesSection.GetChildren())
        {
            if (!bool.Parse(fileConfig["Enabled"] ?? "true")) { continue; }

            string fileName = fileConfig["FileName"] ?? "nfc-.log";
            string logFilePath = Path.Combine(_logFolder, fileName);

            // Parse minimum level
            if (Enum.TryParse<Serilog.Events.LogEventLevel>(fileConfig["MinimumLevel"], out Serilog.Events.LogEventLevel fileLevel))
            {
                // Entries without a parsable MinimumLevel are skipped. With daily rolling, Serilog
                // inserts the day's date before the extension, so the default nfc-.log yields one
                // dated file per day. Setting shared lets more than one process write to the same
                // file.
                loggerConfig.WriteTo.File(
                    path: logFilePath,
                    restrictedToMinimumLevel: fileLevel,
                    outputTemplate: outputTemplate,
                    shared: true,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: _retainedFileCount
                );
            }
        }

        // Create and set global logger
        _logger = loggerConfig.CreateLogger();
        // Assigning the static logger is what lets Shutdown's Log.CloseAndFlush flush and dispose
        // these sinks.
        Log.Logger = _logger;

        _logger.Information("Log folder: {LogFolder}", _logFolder);

        // Cleanup old logs
        CleanupOldLogs();
    }

    /// <summary>
    /// The JSON file is optional, so a missing appsettings.json gives an empty configuration. With
    /// no Files children there are no file sinks, and with no console MinimumLevel there is no
    /// console sink.
    /// </summary>
    private static IConfiguration LoadConfiguration()
    {
        string basePath = AppContext.BaseDirectory;

        IConfigurationBuilder builder = new ConfigurationBuilder()
            .SetBasePath(basePath)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false);

        return builder.Build();
    }

    /// <summary>
    /// Ranks the .log files of every sink together by last write time. Example: with 25 files and a
    /// count of 20, the 20 newest stay and the 5 oldest are compressed or deleted. Any error ends
    /// the pass without reaching the caller.
    /// </summary>
    private static void CleanupOldLogs()
    {
        try
        {
            // Delete all old log files if they exceed RetainedFileCount
            List<FileInfo> files = Directory.GetFiles(_logFolder, "*.log")
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.LastWriteTime)
                .Skip(_retainedFileCount)
                .ToList();

            foreach (FileInfo file in files)
            {
                if (_compressOldLogs)
                {
                    CompressAndDeleteLog(file);
                }
                else
                {
                    file.Delete();
                }
            }
        }
        catch
        {
            // Unable to cleanup logs - silent failure
        }
    }

    private static void CompressAndDeleteLog(FileInfo file)
    {
        try
        {
            string compressedPath = file.FullName + ".gz";
            using (FileStream sourceStream = file.OpenRead())
            using (FileStream compressedStream = File.Create(compressedPath))
            using (System.IO.Compression.GZipStream gzip = new System.IO.Compression.GZipStream(compressedStream, System.IO.Compression.CompressionLevel.Optimal))
            {
                sourceStream.CopyTo(gzip);
            }
            // The original is deleted only after the .gz copy has been fully written, so a failed
            // compression leaves the log in place.
            file.Delete();
        }
        catch
        {
            // Cannot compress - silent failure
        }
    }

    public static void Shutdown()
    {
        Log.CloseAndFlush();
    }
}
