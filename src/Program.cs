/*
 * Runs a single-instance Windows tray application that watches PC/SC readers. For each card
 * presented, it reads the UID, copies the hex string to the clipboard and pastes it into the
 * focused window with a synthesized Ctrl+V. Main owns the UI thread and the tray's message loop. A
 * background thread runs RunReaderLoop, which finds readers, hands them to MonitorReader and
 * reconnects when monitoring ends. Static flags coordinate the threads: _isRunning stops
 * everything, _monitorCancelled ends one monitoring session, and _wasDisconnected keeps disconnect
 * and reconnect notices from repeating.
 */
using PCSC;
using PCSC.Monitoring;
using PCSC.Exceptions;
using Serilog;
using System.Runtime.InteropServices;

namespace ConsoleApp1;

class Program
{
    /// <summary>
    /// Cleared by the tray's exit request or after Application.Run returns. The reader loop and the
    /// monitor wait loop poll it, so shutdown waits for their next check, which can be up to 5
    /// seconds during a retry sleep.
    /// </summary>
    private static bool _isRunning = true;
    private static ILogger _logger = null!;
    private static bool _monitorCancelled;
    private static string _currentReaderName = string.Empty;
    /// <summary>
    /// Set when a disconnect notice is shown and cleared when the next reader is found, so each
    /// outage yields one disconnect notice and one reconnect notice.
    /// </summary>
    private static bool _wasDisconnected;
    private static SystemTrayService? _trayService;

    [STAThread]
    static void Main(string[] args)
    {
        // Weryfikacja pojedynczego uruchomienia za pomocą Mutex
        using Mutex mutex = new(true, @"Global\NFCReaderService_SingleInstance", out bool createdNew);

        // The named mutex exists system-wide while the first instance runs. A second launch only
        // shows a message and exits, without starting logging or the tray.
        if (!createdNew)
        {
            System.Windows.Forms.MessageBox.Show(
                "Aplikacja jest już uruchomiona.",
                "NFC Reader",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }

        LoggerService.Initialize();
        NotificationService.Initialize();
        _logger = LoggerService.Logger;

        _logger.Information("Application started");

        // Initialize system tray (always)
        _trayService = new SystemTrayService();

        // The tray is built on this UI thread before the message loop starts, so it captures this
        // thread's synchronization context for notifications raised by the reader thread.
        _trayService.Initialize();
        _trayService.ExitRequested += (s, e) =>
        {
            _isRunning = false;
            _logger.Information("Exit requested from system tray");
        };
        _trayService.ShowNotification("NFC Reader Started", "Service is running in background");

        Thread readerThread = new(RunReaderLoop)
        {
            IsBackground = true
        };
        readerThread.Start();

        // Run Windows Forms message loop for system tray
        System.Windows.Forms.Application.Run();

        // Application.Run returns once the reader loop calls Application.Exit. Clearing the flag
        // again covers any other way the loop ended. Join waits at most 2 seconds, and the
        // background thread cannot keep the process alive past that.
        _isRunning = false;
        readerThread.Join(2000);

        _logger.Information("Application stopped");
        LoggerService.Shutdown();
        _trayService?.Dispose();
    }

    static void RunReaderLoop()
    {
        // Each pass establishes a fresh PC/SC context, so a stopped service or an unplugged reader
        // is retried every few seconds until _isRunning is cleared.
        while (_isRunning)
        {
            try
            {
                using ISCardContext context = ContextFactory.Instance.Establish(SCardScope.System);
                string[] readerNames = context.GetReaders();

                if (readerNames == null || readerNames.Length == 0)
                {
                    // The notice needs a previously known reader name and is shown once per
                    // outage. The warning below is logged on every 5-second retry.
                    if (!_wasDisconnected && !string.IsNullOrEmpty(_currentReaderName))
                    {
                        _trayService?.ShowNotification("Reader Disconnected", $"{_currentReaderName} disconnected", System.Windows.Forms.ToolTipIcon.Warning);
                        _trayService?.UpdateStatus("Waiting for reader");
                        _wasDisconnected = true;
                    }

                    _logger.Warning("No NFC reader found, retrying in 5 seconds");
                    Thread.Sleep(5000);
                    continue;
                }

                // Select reader - prefer ACR122, otherwise first in list
                string selectedReader = readerNames.FirstOrDefault(r => r.Contains("ACR122", StringComparison.OrdinalIgnoreCase))
                    ?? readerNames[0];

                // Show reconnect notification if reader was disconnected
                if (_wasDisconnected)
                {
                    _trayService?.ShowNotification("Reader Reconnected", $"{selectedReader} is back online");
                    _wasDisconnected = false;
                }

                // The preferred name only drives the tray text and the log. MonitorReader still
                // watches every reader in the list; a name containing the preferred substring
                // simply wins over the first entry.
                _currentReaderName = selectedReader;
                _trayService?.UpdateStatus("Ready");
                _logger.Information("Reader connected: {ReaderName}", selectedReader);

                // Monitor the reader
                MonitorReader(readerNames);

                // If we get here, reader was disconnected (or Cancel was called)
                if (_isRunning)
                {
                    // MonitorReader returns when a disconnect or monitor error cancels it, or when
                    // shutdown begins. Only the first case gets a notice and a 2-second pause.
                    _trayService?.ShowNotification("Reader Disconnected", $"{selectedReader} disconnected. Reconnecting...");
                    _trayService?.UpdateStatus("Reconnecting");
                    _wasDisconnected = true;
                    _logger.Warning("Reader disconnected, attempting reconnection");
                    Thread.Sleep(2000); // Short delay before reconnecting
                }
            }
            catch (PCSCException ex)
            {
                // During shutdown, errors are dropped so the loop can end at once. Otherwise the
                // loop waits 5 seconds before establishing a new context.
                if (_isRunning)
                {
                    _trayService?.ShowNotification("Reader Error", "PC/SC communication error", System.Windows.Forms.ToolTipIcon.Error);
                    _logger.Error(ex, "PC/SC error: {ErrorCode}, retrying in 5 seconds", ex.SCardError);
                    Thread.Sleep(5000);
                }
            }
            catch (Exception ex)
            {
                if (_isRunning)
                {
                    _trayService?.ShowNotification("Error", "Unexpected error - check logs", System.Windows.Forms.ToolTipIcon.Error);
                    _logger.Error(ex, "Unexpected error in reader loop");
                    Thread.Sleep(5000);
                }
            }
        }

        // Exit message loop to quit application
        System.Windows.Forms.Application.Exit();
    }

    /// <summary>
    /// Blocks for one monitoring session over all listed readers. It first reads any card already
    /// on a reader, then subscribes to monitor events and polls every 100 ms until a handler sets
    /// _monitorCancelled or _isRunning is cleared. lastUID and lastScanTime live only for this
    /// session and are shared by the handlers, so the debounce resets on every reconnect. PC/SC
    /// errors are logged and rethrown to RunReaderLoop.
    /// </summary>
    static void MonitorReader(string[] readerNames)
    {
        // Track last scanned card to avoid duplicates
        string? lastUID = null;
        DateTime lastScanTime = DateTime.MinValue;
        // Reset here so that a cancel from the previous session does not end this one immediately.
        _monitorCancelled = false;

        try
        {
            using ISCardMonitor monitor = MonitorFactory.Instance.Create(SCardScope.System);

            // First check if there's already a card on the reader
            using (ISCardContext context = ContextFactory.Instance.Establish(SCardScope.System))
            {
                foreach (string reader in readerNames)
                {
                    try
                    {
                        // This pass reads a card already resting on a reader when monitoring
                        // begins. Its UID and time are recorded so the CardInserted debounce can
                        // skip that card if it is reported again within 2 seconds. This pass
                        // applies no debounce of its own.
                        SCardReaderState state = context.GetReaderStatus(reader);

                        // If there's an ATR, a card is present
                        if (state.Atr != null && state.Atr.Length > 0)
                        {
                            _logger.Debug("Card already present on {ReaderName}, reading...", reader);

                            var (uid, cardType) = ReadCardUID(reader);
                            if (uid != null)
                            {
                                // BitConverter gives dash-separated hex such as 0A-1B-2C; removing
                                // the dashes yields 0A1B2C, which is the text pasted.
                                string uidString = BitConverter.ToString(uid).Replace("-", "");
                                _logger.Information("Card detected: UID={UID}, Type={CardType}", uidString, cardType);
                                _trayService?.IncrementCardCount();

                                // Run clipboard operations on STA thread
                                Thread clipboardThread = new(() =>
                                {
                                    CopyToClipboardAndPaste(uidString);
                                });
                                // The clipboard needs an STA thread. Join keeps pastes in order
                                // and blocks until the paste is done.
                                clipboardThread.SetApartmentState(ApartmentState.STA);
                                clipboardThread.Start();
                                clipboardThread.Join();

                                lastUID = uidString;
                                lastScanTime = DateTime.Now;
                            }
                        }
                    }
                    catch
                    {
                        // Reader might not support GetReaderStatus - ignore
                    }
                }
            }

            monitor.CardInserted += (sender, args) =>
            {
                try
                {
                    var (uid, cardType) = ReadCardUID(args.ReaderName);
                    if (uid != null)
                    {
                        // Debounce example: the same UID at 0 s and again at 1.5 s is ignored, and
                        // at 2.5 s it is pasted again, since the test is strictly more than 2
                        // seconds. A different UID is always pasted.
                        string uidString = BitConverter.ToString(uid).Replace("-", "");

                        // Debounce - ignore same card within 2 seconds
                        if (lastUID != uidString || (DateTime.Now - lastScanTime).TotalSeconds > 2)
                        {
                            _logger.Information("Card detected: UID={UID}, Type={CardType}, Length={Length}B",
                                uidString, cardType, uid.Length);
                            _trayService?.IncrementCardCount();

                            // Run clipboard operations on STA thread
                            Thread clipboardThread = new(() =>
                            {
                                CopyToClipboardAndPaste(uidString);
                            });
                            clipboardThread.SetApartmentState(ApartmentState.STA);
                            clipboardThread.Start();
                            clipboardThread.Join();

                            lastUID = uidString;
                            lastScanTime = DateTime.Now;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error reading card from {ReaderName}", args.ReaderName);
                }
            };

            monitor.StatusChanged += (sender, args) =>
            {
                // Log all status changes for debugging
                _logger.Debug("Reader status changed: {ReaderName} - {NewState}", args.ReaderName, args.NewState);

                // Check if reader was removed or powered off
                if (args.NewState.HasFlag(SCRState.Unknown))
                {
                    // Reader disconnected - signal the loop to reconnect
                    _logger.Warning("Reader disconnected: {ReaderName} - State: {NewState}", args.ReaderName, args.NewState);
                    // _monitorCancelled is set before Cancel so the wait loop returns and
                    // RunReaderLoop treats the return as a disconnect. During shutdown the flag is
                    // left alone, because _isRunning already ends the wait.
                    if (_isRunning)
                    {
                        _monitorCancelled = true;
                        monitor.Cancel();
                    }
                }
            };

            monitor.MonitorException += (sender, args) =>
            {
                // Log but don't crash - might be USB sleep mode
                _logger.Error("Monitor exception occurred");
                // Still cancel to force reconnection
                if (_isRunning)
                {
                    // Takes the same reconnect path as a removed reader: the session ends and
                    // RunReaderLoop retries with a new context.
                    _monitorCancelled = true;
                    monitor.Cancel();
                }
            };

            monitor.Start(readerNames);

            // Wait until cancelled or shutdown requested
            while (_isRunning && !_monitorCancelled)
            {
                Thread.Sleep(100);
            }

            // Reached on shutdown as well as after a handler's cancel, so monitoring is stopped in
            // both cases before the monitor is disposed.
            monitor.Cancel();
        }
        catch (PCSCException ex)
        {
            _logger.Error(ex, "PC/SC error in monitor: {ErrorCode}", ex.SCardError);
            throw;
        }
    }

    /// <summary>
    /// Returns the UID bytes and a guessed card type. It returns (null, null) when the reader is no
    /// longer listed, when the card answers with any status other than success, or when an error
    /// occurs. Service-stopped and no-reader errors are logged as warnings; all others are logged
    /// as errors.
    /// </summary>
    static (byte[]? uid, string? cardType) ReadCardUID(string readerName)
    {
        try
        {
            // Establish new context for each read to avoid stale connections
            using ISCardContext context = ContextFactory.Instance.Establish(SCardScope.System);

            // Check if reader still exists
            string[] currentReaders = context.GetReaders();
            if (!currentReaders.Contains(readerName))
            {
                _logger.Warning("Reader {ReaderName} no longer available", readerName);
                return (null, null);
            }

            using ICardReader reader = context.ConnectReader(
                readerName,
                SCardShareMode.Shared,
                SCardProtocol.Any
            );

            // APDU: Get UID (Contactless card command)
            byte[] getUidCommand = new byte[] { 0xFF, 0xCA, 0x00, 0x00, 0x00 };

            byte[] response = new byte[256];
            IntPtr pci = SCardPCI.GetPci(reader.Protocol);

            _logger.Debug("Sending APDU: {Command}", BitConverter.ToString(getUidCommand));
            int responseLength = reader.Transmit(pci, getUidCommand, response);

            // The last two bytes are the ISO 7816 status words; 90 00 means success, and
            // everything before them is the UID. Example: a 6-byte response ending in 90 00 gives
            // a 4-byte UID.
            if (responseLength >= 2)
            {
                // Extract response (remove status bytes SW1 SW2)
                byte sw1 = response[responseLength - 2];
                byte sw2 = response[responseLength - 1];
                _logger.Debug("Status: SW1={SW1:X2} SW2={SW2:X2}", sw1, sw2);

                if (sw1 == 0x90 && sw2 == 0x00)
                {
                    int uidLength = responseLength - 2;
                    byte[] uid = new byte[uidLength];
                    Array.Copy(response, 0, uid, 0, uidLength);

                    // Detect card type based on UID length
                    string cardType = DetectCardType(uid, uidLength);

                    return (uid, cardType);
                }
            }
        }
        catch (PCSCException ex) when (ex.SCardError == SCardError.NoService ||
                                       ex.SCardError == SCardError.ServiceStopped ||
                                       ex.SCardError == SCardError.NoReadersAvailable)
        {
            // Reader disconnected or unpowered - this is expected behavior
            _logger.Warning("Reader disconnected during operation: {Error}", ex.SCardError);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error reading card: {ReaderName}", readerName);
        }

        return (null, null);
    }

    /// <summary>
    /// Guesses the type from UID length alone, using the first byte only to separate the two 7-byte
    /// cases. Example: 7 bytes starting with 0x04 give NTAG, other 7-byte UIDs give Mifare
    /// Ultralight, and 5 bytes give Unknown (5B).
    /// </summary>
    static string DetectCardType(byte[] uid, int length)
    {
        // Detect card type based on UID length and structure
        return length switch
        {
            4 => "Mifare Classic 1k",
            7 when uid[0] == 0x04 => "NTAG",
            7 => "Mifare Ultralight",
            10 => "Mifare DESFire",
            _ => $"Unknown ({length}B)"
        };
    }

    // P/Invoke for SendInput API
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    // Define INPUT structures manually
    private struct INPUT
    {
        /// <summary>
        /// Mirrors the Win32 INPUT layout; the marshalled size of this struct is what SendCtrlV
        /// passes as cbSize.
        /// </summary>
        public uint type;
        public INPUTUNION u;
    }

    [StructLayout(LayoutKind.Explicit, Size = 32)]
    private struct INPUTUNION
    {
        [FieldOffset(0)]
        public KEYBDINPUT ki;
    }

    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    private const uint INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const ushort VK_CONTROL = 0x11;
    private const ushort VK_V = 0x56;

    /// <summary>
    /// Must run on an STA thread, which both callers arrange. It replaces the clipboard with the
    /// UID and pastes it into whichever window has focus; the short sleeps let the clipboard settle
    /// before the paste. Failures are logged as warnings and never reach the card handler.
    /// </summary>
    static void CopyToClipboardAndPaste(string text)
    {
        try
        {
            // Clear clipboard first
            System.Windows.Forms.Clipboard.Clear();
            Thread.Sleep(50);

            // Set new text
            System.Windows.Forms.Clipboard.SetText(text);
            _logger.Debug("Clipboard set: {UID}", text);

            // Wait for clipboard to settle
            Thread.Sleep(150);

            // Send Ctrl+V using SendInput API
            SendCtrlV();
            _logger.Debug("Ctrl+V sent via SendInput");
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Clipboard/paste failed: {UID}", text);
        }
    }

    /// <summary>
    /// Ctrl is pressed before V and released after it, so the target sees Ctrl+V and Ctrl is not
    /// left held down.
    /// </summary>
    static void SendCtrlV()
    {
        // Create input events: Ctrl down, V down, V up, Ctrl up
        INPUT[] inputs =
        [
            CreateKeyInput(VK_CONTROL, false),  // Ctrl down
            CreateKeyInput(VK_V, false),         // V down
            CreateKeyInput(VK_V, true),          // V up
            CreateKeyInput(VK_CONTROL, true)     // Ctrl up
        ];

        // SendInput returns how many events it inserted. Fewer than four means the paste may be
        // incomplete, and that is only logged.
        uint sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
        if (sent != inputs.Length)
        {
            _logger.Warning("SendInput sent {Sent}/{Total} events", sent, inputs.Length);
        }
    }

    /// <summary>
    /// Builds one virtual-key event with no scan code. A zero time lets the system stamp the event,
    /// and only release events carry the key-up flag.
    /// </summary>
    static INPUT CreateKeyInput(ushort vk, bool keyUp)
    {
        return new INPUT
        {
            type = INPUT_KEYBOARD,
            u = new INPUTUNION
            {
                ki = new KEYBDINPUT
                {
                    wVk = vk,
                    wScan = 0,
                    dwFlags = keyUp ? KEYEVENTF_KEYUP : 0,
                    time = 0,
                    dwExtraInfo = IntPtr.Zero
                }
            }
        };
    }
}
