/*
 * Owns the tray icon and its context menu, created on the UI thread before the message loop
 * starts. It also receives notifications and status text from the background reader thread. Menu
 * actions show statistics, clear the clipboard, open the log folder, toggle autostart through a
 * value under the current user's Run registry key, restart the process and request exit. Exit and
 * restart only raise ExitRequested and leave the actual shutdown to the subscriber. Notifications
 * from other threads are posted to the synchronization context captured at the end of Initialize.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using IO = System.IO;

namespace ConsoleApp1;

public class SystemTrayService : IDisposable
{
    private NotifyIcon? _notifyIcon;
    private ContextMenuStrip? _contextMenu;
    private bool _disposed;
    /// <summary>
    /// Incremented from the reader thread through IncrementCardCount and read only by
    /// ShowStatistics.
    /// </summary>
    private int _cardCount;
    /// <summary>
    /// Captured at the end of Initialize. While it is null, ShowNotification runs on whichever
    /// thread calls it.
    /// </summary>
    private SynchronizationContext? _uiContext;
    private readonly DateTime _startTime = DateTime.Now;

    private const string AppName = "NFCReaderService";
    /// <summary>
    /// Both startup menu items and the static autostart helpers read and write the same AppName
    /// value under this key in HKEY_CURRENT_USER, so they all change one setting.
    /// </summary>
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    [DllImport("kernel32.dll")]
    private static extern bool AllocConsole();

    public event EventHandler? ExitRequested;

    public void Initialize()
    {
        _contextMenu = new ContextMenuStrip();

        // Header
        ToolStripMenuItem headerItem = new("NFC Reader - Running")
        {
            Enabled = false,
            Font = new Font(_contextMenu.Font, FontStyle.Bold)
        };

        ToolStripSeparator separator1 = new();

        // Statistics
        ToolStripMenuItem statsItem = new("Show Statistics");
        statsItem.Click += (s, e) => ShowStatistics();

        // Clear Clipboard
        ToolStripMenuItem clearItem = new("Clear Clipboard");
        clearItem.Click += (s, e) => ClearClipboard();

        // Open Logs
        ToolStripMenuItem logsItem = new("Open Logs Folder");
        logsItem.Click += (s, e) => OpenLogsFolder();

        // Run at Startup
        ToolStripMenuItem startupItem = new("Run at Startup");
        startupItem.Checked = IsInStartup();
        // This item has no CheckOnClick, so ToggleStartup reads the old check state and flips the
        // check itself after its registry call.
        startupItem.Click += (s, e) => ToggleStartup(startupItem);

        ToolStripSeparator separator2 = new();

        // Restart Service
        ToolStripMenuItem restartItem = new("Restart Service");
        restartItem.Click += (s, e) => RestartService();

        // Exit
        ToolStripMenuItem exitItem = new("Exit");
        exitItem.Click += (s, e) => ExitRequested?.Invoke(this, EventArgs.Empty);

        _contextMenu.Items.AddRange(new ToolStripItem[]
        {
            headerItem, separator1, statsItem, clearItem, logsItem,
            startupItem, separator2, restartItem, exitItem
        });

        // Autostart checkbox
        ToolStripMenuItem autoStartItem = new("Uruchom przy starcie systemu")
        {
            Checked = IsAutoStartEnabled(),
            CheckOnClick = true
        };
        // CheckOnClick flips Checked before CheckedChanged fires, so the handler sees the new
        // state and writes or removes the registry value to match.
        autoStartItem.CheckedChanged += (s, e) =>
        {
            if (autoStartItem.Checked)
                EnableAutoStart();
            else
                DisableAutoStart();
        };

        // Puts the autostart checkbox at the top, with separator1 inserted right after it.
        _contextMenu.Items.Insert(0, autoStartItem);
        _contextMenu.Items.Insert(1, separator1);

        _notifyIcon = new NotifyIcon
        {
            Icon = GetApplicationIcon(),
            ContextMenuStrip = _contextMenu,
            Text = "NFC Reader Service",
            Visible = true
        };

        _notifyIcon.DoubleClick += (s, e) =>
        {
            ShowNotification("NFC Reader", "Service is running in background");
        };
        // Must be read on the thread that will run the message loop; Main calls Initialize on that
        // thread before Application.Run.
        _uiContext = SynchronizationContext.Current;
    }

    public static bool IsAutoStartEnabled()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, false);
        return key?.GetValue(AppName) != null;
    }

    public static void EnableAutoStart()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, true);
            string exePath = Environment.ProcessPath ?? Assembly.GetExecutingAssembly().Location;
            // The path is quoted so a path containing spaces still launches. If the Run key cannot
            // be opened, nothing is written. Errors are logged through LoggerService, which must
            // already be initialized.
            key?.SetValue(AppName, $"\"{exePath}\"");
        }
        catch (Exception ex)
        {
            LoggerService.Logger.Error(ex, "Failed to enable autostart");
        }
    }

    public static void DisableAutoStart()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, true);
            // Passing false makes deleting a missing value a no-op instead of an error.
            key?.DeleteValue(AppName, false);
        }
        catch (Exception ex)
        {
            LoggerService.Logger.Error(ex, "Failed to disable autostart");
        }
    }

    public void ShowNotification(string title, string message, ToolTipIcon icon = ToolTipIcon.Info)
    {
        // The reader thread's balloons are handed to the tray's thread: under Mono a balloon made
        // on a thread with no message loop is never drawn.
        if (_uiContext != null && SynchronizationContext.Current != _uiContext)
        {
            // Re-enters this method on the UI thread, where the contexts match and the balloon is
            // shown.
            _uiContext.Post(_ => ShowNotification(title, message, icon), null);
            return;
        }
        if (_notifyIcon != null && _notifyIcon.Visible)
        {
            // Requests a 3-second balloon, and is skipped when the icon is missing or not visible.
            _notifyIcon.ShowBalloonTip(3000, title, message, icon);
        }
    }

    public void UpdateStatus(string status)
    {
        if (_notifyIcon != null)
        {
            _notifyIcon.Text = $"NFC Reader - {status}";
        }
    }

    public void IncrementCardCount()
    {
        _cardCount++;
    }

    /// <summary>
    /// Tries the .ico file next to the executable, then the icon associated with the process's
    /// executable, then the stock application icon. Each failure falls through silently.
    /// </summary>
    private Icon GetApplicationIcon()
    {
        try
        {
            // Try to load custom icon from executable directory
            string iconPath = IO.Path.Combine(AppContext.BaseDirectory, "NFC_n-48_44571.ico");
            if (IO.File.Exists(iconPath))
            {
                return new Icon(iconPath);
            }
        }
        catch { }

        try
        {
            // Fallback to process icon
            string? processPath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(processPath))
            {
                return Icon.ExtractAssociatedIcon(processPath) ?? SystemIcons.Application;
            }
        }
        catch { }

        return SystemIcons.Application;
    }

    private void OpenLogsFolder()
    {
        string logFolder = LoggerService.GetLogFolder();
        // Uses the same folder as LoggerService and does nothing if that folder has not been
        // created yet.
        if (IO.Directory.Exists(logFolder))
        {
            Process.Start("explorer.exe", logFolder);
        }
    }

    private bool IsInStartup()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, false);
            return key?.GetValue(AppName) != null;
        }
        catch
        {
            // Registry errors here read as not being in startup.
            return false;
        }
    }

    private void ToggleStartup(ToolStripMenuItem menuItem)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, true);
            if (menuItem.Checked)
            {
                key?.DeleteValue(AppName, false);
                menuItem.Checked = false;
                ShowNotification("Startup Disabled", "Application will not start with Windows");
            }
            else
            {
                // When the executable path cannot be found, neither the registry nor the check
                // mark changes.
                string? processPath = Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(processPath))
                {
                    key?.SetValue(AppName, $"\"{processPath}\"");
                    menuItem.Checked = true;
                    ShowNotification("Startup Enabled", "Application will start with Windows");
                }
            }
        }
        catch (Exception ex)
        {
            // Any registry error leaves the check mark as it was.
            MessageBox.Show($"Cannot modify startup settings: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ShowStatistics()
    {
        // Example: an uptime of 1 day, 3 h, 5 min and 9 s shows as 1d 03h 05m 09s.
        TimeSpan uptime = DateTime.Now - _startTime;
        MessageBox.Show(
            $"NFC Reader Statistics\n\n" +
            $"Running since: {_startTime:yyyy-MM-dd HH:mm:ss}\n" +
            $"Uptime: {uptime.Days}d {uptime.Hours:D2}h {uptime.Minutes:D2}m {uptime.Seconds:D2}s\n" +
            $"Cards scanned: {_cardCount}",
            "Statistics",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information
        );
    }

    private void ClearClipboard()
    {
        try
        {
            // Runs from a menu click on the UI thread, which Main marks STA as the clipboard
            // requires.
            Clipboard.Clear();
            ShowNotification("Clipboard Cleared", "Clipboard has been cleared");
        }
        catch (Exception ex)
        {
            ShowNotification("Error", "Cannot clear clipboard: " + ex.Message, ToolTipIcon.Error);
        }
    }

    private void RestartService()
    {
        DialogResult result = MessageBox.Show("Restart NFC Reader Service?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (result == DialogResult.Yes)
        {
            string? processPath = Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrEmpty(processPath))
            {
                // The new process is started before the exit request, so this instance ends only
                // through the ExitRequested subscriber.
                Process.Start(processPath);
                ExitRequested?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls do nothing.
        if (!_disposed)
        {
            _notifyIcon?.Dispose();
            _contextMenu?.Dispose();
            _disposed = true;
        }
    }
}
