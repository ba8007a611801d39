// Stand-in for the PCSC NuGet package (not served here): only the members that Program.cs calls,
// doing the real work by P/Invoke on pcsc-lite's libpcsclite.so.1, which talks to pcscd.
// On 64-bit Linux pcsc-lite's DWORD and LONG are 64 bits wide, so they are IntPtr here.
using System.Runtime.InteropServices;
using System.Text;
using PCSC.Exceptions;

namespace PCSC
{
    /// <summary>
    /// Only System is named here; the library's SCardScope also names User and Terminal.
    /// </summary>
    public enum SCardScope { System = 2 }

    /// <summary>
    /// Only Shared is named here; the library's SCardShareMode also names Exclusive and Direct.
    /// </summary>
    public enum SCardShareMode { Shared = 2 }

    /// <summary>
    /// Only Any is named, while the library also names T0, T1 and Raw, so the active protocol that
    /// ConnectReader casts from pcsc-lite (T1, for example, as 2) has no name in this stub.
    /// </summary>
    [Flags]
    public enum SCardProtocol { Any = 3 }

    /// <summary>
    /// Only Unknown is named; the library's SCRState also names Present, Empty, Changed and the
    /// other reader state bits. As a result, the NewState that SCardMonitor builds from the low 16
    /// event bits mostly holds flags without a name here.
    /// </summary>
    [Flags]
    public enum SCRState { Unknown = 0x4 }

    public enum SCardError : long
    {
        NoService = 0x8010001D,
        ServiceStopped = 0x8010001E,
        NoReadersAvailable = 0x8010002E,
    }

    /// <summary>
    /// Holds only the ATR; the library's SCardReaderState also exposes the reader name and the
    /// current and event states.
    /// </summary>
    public class SCardReaderState
    {
        public byte[] Atr { get; set; } = [];
    }

    public interface ISCardContext : IDisposable
    {
        string[] GetReaders();
        SCardReaderState GetReaderStatus(string readerName);
        ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocols);
    }

    public interface ICardReader : IDisposable
    {
        SCardProtocol Protocol { get; }
        int Transmit(IntPtr sendPci, byte[] sendBuffer, byte[] receiveBuffer);
    }

    public class ContextFactory
    {
        public static ContextFactory Instance { get; } = new();

        public ISCardContext Establish(SCardScope scope) => new SCardContext(scope);
    }

    public static class SCardPCI
    {
        private static readonly Dictionary<SCardProtocol, IntPtr> Pcis = new();

        /// <summary>An SCARD_IO_REQUEST { dwProtocol, cbPciLength } for the protocol, kept for the process.</summary>
        public static IntPtr GetPci(SCardProtocol protocol)
        {
            lock (Pcis)
            {
                if (!Pcis.TryGetValue(protocol, out IntPtr pci))
                {
                    int size = 2 * IntPtr.Size;
                    pci = Marshal.AllocHGlobal(size);
                    Marshal.WriteIntPtr(pci, (IntPtr)(long)protocol);
                    Marshal.WriteIntPtr(pci, IntPtr.Size, (IntPtr)size);
                    Pcis[protocol] = pci;
                }
                return pci;
            }
        }
    }

    internal class SCardContext : ISCardContext
    {
        internal IntPtr Handle;

        public SCardContext(SCardScope scope)
        {
            Native.Check(Native.SCardEstablishContext((IntPtr)(long)scope, IntPtr.Zero, IntPtr.Zero, out Handle));
        }

        public string[] GetReaders()
        {
            IntPtr length = IntPtr.Zero;
            long rc = (long)Native.SCardListReaders(Handle, null, null, ref length);
            if (rc == (long)SCardError.NoReadersAvailable)
            {
                return [];
            }
            Native.Check(rc);
            byte[] names = new byte[(long)length];
            Native.Check(Native.SCardListReaders(Handle, null, names, ref length));
            // A multi-string: names each ended by a NUL, the list ended by one more.
            return Encoding.UTF8.GetString(names, 0, (int)(long)length).Split(['\0'], StringSplitOptions.RemoveEmptyEntries);
        }

        public SCardReaderState GetReaderStatus(string readerName)
        {
            Native.ReaderState[] states = Native.NewStates([readerName]);
            try
            {
                Native.Check(Native.SCardGetStatusChange(Handle, IntPtr.Zero, states, (IntPtr)1));
                return new SCardReaderState { Atr = states[0].Atr() };
            }
            finally
            {
                Native.FreeStates(states);
            }
        }

        public ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocols)
        {
            Native.Check(Native.SCardConnect(Handle, readerName, (IntPtr)(long)mode, (IntPtr)(long)preferredProtocols,
                out IntPtr card, out IntPtr protocol));
            return new CardReader(card, (SCardProtocol)(long)protocol);
        }

        public void Dispose() => Native.SCardReleaseContext(Handle);
    }

    internal class CardReader(IntPtr card, SCardProtocol protocol) : ICardReader
    {
        public SCardProtocol Protocol { get; } = protocol;

        public int Transmit(IntPtr sendPci, byte[] sendBuffer, byte[] receiveBuffer)
        {
            IntPtr length = (IntPtr)receiveBuffer.Length;
            Native.Check(Native.SCardTransmit(card, sendPci, sendBuffer, (IntPtr)sendBuffer.Length, IntPtr.Zero,
                receiveBuffer, ref length));
            return (int)(long)length;
        }

        // SCARD_LEAVE_CARD
        public void Dispose() => Native.SCardDisconnect(card, IntPtr.Zero);
    }

    internal static class Native
    {
        private const string Lib = "libpcsclite.so.1";
        internal const long Cancelled = 0x80100002, Timeout = 0x8010000A;
        internal const int StatePresent = 0x20, StateChanged = 0x2;

        // SCARD_READERSTATE: szReader, pvUserData, dwCurrentState, dwEventState, cbAtr, rgbAtr[33].
        [StructLayout(LayoutKind.Sequential)]
        internal struct ReaderState
        {
            public IntPtr Reader;
            public IntPtr UserData;
            public IntPtr CurrentState;
            public IntPtr EventState;
            public IntPtr AtrLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
            public byte[] AtrBytes;

            public readonly byte[] Atr() => AtrBytes.Take((int)(long)AtrLength).ToArray();
        }

        internal static ReaderState[] NewStates(string[] readerNames) =>
            readerNames.Select(name => new ReaderState { Reader = Marshal.StringToHGlobalAnsi(name), AtrBytes = new byte[33] }).ToArray();

        internal static void FreeStates(ReaderState[] states)
        {
            foreach (ReaderState state in states)
            {
                Marshal.FreeHGlobal(state.Reader);
            }
        }

        internal static void Check(IntPtr rc) => Check((long)rc);

        internal static void Check(long rc)
        {
            if (rc != 0)
            {
                throw new PCSCException((SCardError)rc);
            }
        }

        [DllImport(Lib)]
        internal static extern IntPtr SCardEstablishContext(IntPtr scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);

        [DllImport(Lib)]
        internal static extern IntPtr SCardReleaseContext(IntPtr context);

        [DllImport(Lib)]
        internal static extern IntPtr SCardCancel(IntPtr context);

        [DllImport(Lib)]
        internal static extern IntPtr SCardListReaders(IntPtr context, string? groups, byte[]? readers, ref IntPtr length);

        [DllImport(Lib)]
        internal static extern IntPtr SCardGetStatusChange(IntPtr context, IntPtr timeout, [In, Out] ReaderState[] states, IntPtr count);

        [DllImport(Lib)]
        internal static extern IntPtr SCardConnect(IntPtr context, string reader, IntPtr shareMode, IntPtr preferredProtocols,
            out IntPtr card, out IntPtr activeProtocol);

        [DllImport(Lib)]
        internal static extern IntPtr SCardDisconnect(IntPtr card, IntPtr disposition);

        [DllImport(Lib)]
        internal static extern IntPtr SCardTransmit(IntPtr card, IntPtr sendPci, byte[] sendBuffer, IntPtr sendLength,
            IntPtr receivePci, byte[] receiveBuffer, ref IntPtr receiveLength);
    }
}

namespace PCSC.Exceptions
{
    public class PCSCException(SCardError error) : Exception($"PC/SC error 0x{(long)error:X8}")
    {
        public SCardError SCardError { get; } = error;
    }
}

namespace PCSC.Monitoring
{
    /// <summary>
    /// Carries only the reader name and the new state, whereas the library's event args also carry
    /// the previous state and the ATR.
    /// </summary>
    public class StatusChangeEventArgs(string readerName, SCRState newState) : EventArgs
    {
        public string ReaderName { get; } = readerName;
        public SCRState NewState { get; } = newState;
    }

    public interface ISCardMonitor : IDisposable
    {
        event EventHandler<StatusChangeEventArgs> CardInserted;
        event EventHandler<StatusChangeEventArgs> StatusChanged;
        event EventHandler<PCSCException> MonitorException;
        void Start(string[] readerNames);
        void Cancel();
    }

    public class MonitorFactory
    {
        public static MonitorFactory Instance { get; } = new();

        public ISCardMonitor Create(SCardScope scope) => new SCardMonitor(scope);
    }

    /// <summary>
    /// Waits in SCardGetStatusChange on its own thread and context. Cancel may be called from the
    /// handlers, which run on that thread: it then only stops the wait instead of joining it.
    /// </summary>
    internal class SCardMonitor(SCardScope scope) : ISCardMonitor
    {
        private SCardContext? _context;
        private Thread? _thread;
        private volatile bool _cancelled;

        public event EventHandler<StatusChangeEventArgs>? CardInserted;
        public event EventHandler<StatusChangeEventArgs>? StatusChanged;
        public event EventHandler<PCSCException>? MonitorException;

        public void Start(string[] readerNames)
        {
            _context = new SCardContext(scope);
            Native.ReaderState[] states = Native.NewStates(readerNames);
            // The current states, so that a card already present raises nothing.
            Native.Check(Native.SCardGetStatusChange(_context.Handle, IntPtr.Zero, states, (IntPtr)states.Length));
            for (int i = 0; i < states.Length; i++)
            {
                states[i].CurrentState = states[i].EventState;
            }
            _thread = new Thread(() => Watch(readerNames, states)) { IsBackground = true };
            _thread.Start();
        }

        private void Watch(string[] readerNames, Native.ReaderState[] states)
        {
            try
            {
                while (!_cancelled)
                {
                    // A bounded wait, so that a Cancel that comes just before it still ends the loop.
                    long rc = (long)Native.SCardGetStatusChange(_context!.Handle, (IntPtr)1000, states, (IntPtr)states.Length);
                    if (_cancelled || rc == Native.Cancelled)
                    {
                        return;
                    }
                    if (rc == Native.Timeout)
                    {
                        continue;
                    }
                    if (rc != 0)
                    {
                        MonitorException?.Invoke(this, new PCSCException((SCardError)rc));
                        return;
                    }
                    for (int i = 0; i < states.Length; i++)
                    {
                        long before = (long)states[i].CurrentState, after = (long)states[i].EventState;
                        if ((after & Native.StateChanged) == 0)
                        {
                            continue;
                        }
                        states[i].CurrentState = states[i].EventState;
                        StatusChangeEventArgs args = new(readerNames[i], (SCRState)(after & 0xFFFF));
                        StatusChanged?.Invoke(this, args);
                        if ((after & Native.StatePresent) != 0 && (before & Native.StatePresent) == 0)
                        {
                            CardInserted?.Invoke(this, args);
                        }
                    }
                }
            }
            finally
            {
                Native.FreeStates(states);
            }
        }

        public void Cancel()
        {
            _cancelled = true;
            if (_context != null)
            {
                Native.SCardCancel(_context.Handle);
            }
            if (_thread != null && _thread != Thread.CurrentThread)
            {
                _thread.Join();
            }
        }

        public void Dispose()
        {
            Cancel();
            _context?.Dispose();
        }
    }
}
