/*
 * Wraps a native serial-port core object in a component with managed events and error reporting.
 * Initialize allocates and constructs the native object, keeps its pointer in m_pComm, and sets
 * the configuration fields that the read-only properties expose. Each port operation passes
 * m_pComm to SerialIOCoreNative and returns its short result unchanged. The Raise methods pack
 * codes into the event-argument classes and call the single stored handler, or throw CommException
 * when errors are set to arrive by exception or when a required handler is missing. Explicit
 * disposal calls ReleaseCore before base disposal.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace CommLib
{
    /// <summary>
    /// Carries the two codes that RaiseCommError copies from its arguments; both start at 0 when
    /// built directly.
    /// </summary>
    public class CommErrorEventArgs : EventArgs
    {
        private int m_lMajorErrorCode;

        private int m_lMinorErrorCode;

        public CommErrorEventArgs()
        {
            m_lMajorErrorCode = 0;
            m_lMinorErrorCode = 0;
        }

        public int MajorErrorCode
        {
            get => m_lMajorErrorCode;
            set => m_lMajorErrorCode = value;
        }

        public int MinorErrorCode
        {
            get => m_lMinorErrorCode;
            set => m_lMinorErrorCode = value;
        }
    }

    /// <summary>
    /// Carries the mask passed to RaiseCommLine; starts at 0.
    /// </summary>
    public class CommLineEventArgs : EventArgs
    {
        private int m_lEventMask;

        public CommLineEventArgs()
        {
            m_lEventMask = 0;
        }

        public int EventMask
        {
            get => m_lEventMask;
            set => m_lEventMask = value;
        }
    }

    /// <summary>
    /// Holds received bytes; Data stays null until a caller assigns it, so a handler can receive
    /// null.
    /// </summary>
    public class CommReceiveEventArgs : EventArgs
    {
        private byte[] m_data;

        public CommReceiveEventArgs()
        {
            m_data = null;
        }

        public byte[] Data
        {
            get => m_data;
            set => m_data = value;
        }
    }

    /// <summary>
    /// Carries no data; RaiseCommSend builds one per call only to signal the event.
    /// </summary>
    public class CommSendEventArgs : EventArgs
    {
        public CommSendEventArgs()
        {
        }
    }

    /// <summary>
    /// Carries the short result passed to RaiseCommTransferEnd; starts at 0.
    /// </summary>
    public class CommTransferEndEventArgs : EventArgs
    {
        private short m_sResult;

        public CommTransferEndEventArgs()
        {
            m_sResult = 0;
        }

        public short Result
        {
            get => m_sResult;
            set => m_sResult = value;
        }
    }

    [ToolboxBitmap(typeof(SerialIO), "SerialIO.ico")]
    public partial class SerialIO : Component
    {
        private ParityValues m_sParity;
        /// <summary>
        /// Native core built by Initialize; it stays null if the native allocation returned null,
        /// and every port method passes it on without checking.
        /// </summary>
        private unsafe SerialIOCore* m_pComm;
        private unsafe Crc* m_pCrc;
        /// <summary>
        /// Single handler slot: the event's add accessor overwrites it, so only the last subscriber
        /// is kept.
        /// </summary>
        private CommErrorEventHandler m_onCommError;
        private BaudRateValues m_sBaudRate;
        private ByteSizeValues m_sByteSize;
        private StopBitsValues m_sStopBits;
        private ProtocolValues m_sProtocol;
        private bool m_bDTREnable;
        private bool m_bNullDiscard;
        private bool m_bRTSEnable;
        private short m_sRecvQSize;
        private bool m_bDebugTrace;
        private bool m_bNotifySendComplete;
        private CommReceiveEventHandler m_onCommReceive;
        private bool m_bShowErrorMessage;
        private CommSendEventHandler m_onCommSend;
        private bool m_bAbortTransfer;
        private short m_sSendQSize;
        private CommLineEventHandler m_onCommLine;
        private short m_sProgress;
        /// <summary>
        /// Managed copy of the port; the Port setter also writes it into the native core.
        /// </summary>
        private PortValues m_sPort;
        private short m_sStatus;
        private short m_sInBufferCount;
        private CommTransferEndEventHandler m_onTransferEnd;
        private int m_lRecvTimeOut;
        private int m_lSendTimeOut;
        private int m_lCustomBaudRate;
        private int m_lNotifyRecvChars;
        private FlowControlValues m_sFlowControl;
        private int m_lLastMinorErrCode;
        private int m_lLastMajorErrCode;
        private PriorityValues m_sWatchPriority;
        private byte m_byteParityReplace;
        private bool m_bUseOldInitMethod;
        /// <summary>
        /// Decides whether RaiseCommError throws (ByException) or calls the handler (ByEvent), but
        /// only when a handler is attached.
        /// </summary>
        private ErrorNotifyValues m_errorNotifyValue;
        private Container components;

        /// <summary>
        /// Adding to the container makes the container dispose this component when it is disposed;
        /// after that the native core is built as in the parameterless constructor.
        /// </summary>
        public SerialIO(IContainer container)
        {
            components = null;
            container.Add(this);

            InitializeComponent();
            Initialize();
        }

        public SerialIO()
        {
            InitializeComponent();
            Initialize();
        }

        /// <summary>
        /// Returns the native status code as is. GC.KeepAlive keeps this instance reachable until
        /// the native call returns, so it cannot be finalized while m_pComm is in use; every port
        /// method below follows the same pattern.
        /// </summary>
        public unsafe short OpenComm()
        {
            short result = SerialIOCoreNative.OpenComm(m_pComm);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe short CloseComm()
        {
            short result = SerialIOCoreNative.CloseComm(m_pComm);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe short ClearBreak()
        {
            short result = SerialIOCoreNative.ClearBreak(m_pComm);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe short ClearDTR()
        {
            short result = SerialIOCoreNative.ClearDTR(m_pComm);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe short ClearRTS()
        {
            short result = SerialIOCoreNative.ClearRTS(m_pComm);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// queue goes to the native core unchanged, with no range check here.
        /// </summary>
        public unsafe short FlushComm(short queue)
        {
            short result = SerialIOCoreNative.FlushComm(m_pComm, queue);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Sends lAreaSize bytes starting at p; the memory at p must stay valid and be at least
        /// that long for the whole call.
        /// </summary>
        public unsafe short Send(IntPtr p, int lAreaSize)
        {
            short result = SerialIOCoreNative.Send(m_pComm, (sbyte*)p.ToPointer(), lAreaSize);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Sends IntPtr.Size bytes from p: 4 in a 32-bit process, 8 in a 64-bit one.
        /// </summary>
        public unsafe short Send(IntPtr p)
        {
            short result = SerialIOCoreNative.Send(m_pComm, (sbyte*)p.ToPointer(), IntPtr.Size);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe short Transmit(byte b)
        {
            short result = SerialIOCoreNative.Transmit(m_pComm, b);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe short SendBreak()
        {
            short result = SerialIOCoreNative.SendBreak(m_pComm);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe short SetDTR()
        {
            short result = SerialIOCoreNative.SetDTR(m_pComm);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe short SetRTS()
        {
            short result = SerialIOCoreNative.SetRTS(m_pComm);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// add replaces the stored handler instead of combining delegates, and remove clears it
        /// whatever delegate is passed. Subscribing A and then B leaves only B, and removing A also
        /// removes B. The other events behave the same way.
        /// </summary>
        public event CommErrorEventHandler OnCommError
        {
            add => m_onCommError = value;
            remove => m_onCommError = null;
        }

        [SpecialName]
        public void raise_OnCommError(object? sender, CommErrorEventArgs args)
        {
            if (m_onCommError != null)
            {
                m_onCommError(this, args);
            }
        }

        public event CommReceiveEventHandler OnCommReceive
        {
            add => m_onCommReceive = value;
            remove => m_onCommReceive = null;
        }

        [SpecialName]
        public void raise_OnCommReceive(object? sender, CommReceiveEventArgs args)
        {
            if (m_onCommReceive != null)
            {
                m_onCommReceive(this, args);
            }
        }

        public event CommSendEventHandler OnCommSend
        {
            add => m_onCommSend = value;
            remove => m_onCommSend = null;
        }

        [SpecialName]
        public void raise_OnCommSend(object sender, CommSendEventArgs arg)
        {
            if (m_onCommSend != null)
            {
                m_onCommSend(sender, arg);
            }
        }

        public event CommLineEventHandler OnCommLine
        {
            add => m_onCommLine = value;
            remove => m_onCommLine = null;
        }

        [SpecialName]
        public void raise_OnCommLine(object sender, CommLineEventArgs arg)
        {
            if (m_onCommLine != null)
            {
                m_onCommLine(sender, arg);
            }
        }

        public event CommTransferEndEventHandler OnCommTransferEnd
        {
            add => m_onTransferEnd = value;
            remove => m_onTransferEnd = null;
        }

        [SpecialName]
        public void raise_OnCommTransferEnd(object sender, CommTransferEndEventArgs arg)
        {
            if (m_onTransferEnd != null)
            {
                m_onTransferEnd(sender, arg);
            }
        }

        /// <summary>
        /// Each DefaultValue here matches what Initialize assigns, so the designer treats a fresh
        /// component as unchanged. These configuration properties are get-only.
        /// </summary>
        [DefaultValue(BaudRateValues.Baud19200)]
        public BaudRateValues BaudRate
        {
            get => m_sBaudRate;
        }

        [DefaultValue(ByteSizeValues.EightBits)]
        public ByteSizeValues ByteSize
        {
            get => m_sByteSize;
        }

        [DefaultValue(StopBitsValues.OneStopBit)]
        public StopBitsValues StopBits
        {
            get => m_sStopBits;
        }

        [DefaultValue(ProtocolValues.XModemAuto)]
        public ProtocolValues Protocol
        {
            get => m_sProtocol;
        }

        /// <summary>
        /// Setting Port writes the enum value as a short into the first two bytes of the native
        /// core object, so m_pComm must be non-null by then.
        /// </summary>
        [DefaultValue(PortValues.Com1)]
        public unsafe PortValues Port
        {
            get => m_sPort;
            set
            {
                m_sPort = value;
                *(short*)m_pComm = (short)value;
            }
        }

        [DefaultValue(ParityValues.NoParity)]
        public ParityValues Parity
        {
            get => m_sParity;
        }

        [DefaultValue(FlowControlValues.NoFlowControl)]
        public FlowControlValues FlowControl
        {
            get => m_sFlowControl;
        }

        [DefaultValue(PriorityValues.Normal)]
        public PriorityValues WatchPriority
        {
            get => m_sWatchPriority;
        }

        [DefaultValue((short)1024)]
        public short RecvQSize
        {
            get => m_sRecvQSize;
        }

        [DefaultValue((short)1024)]
        public short SendQSize
        {
            get => m_sSendQSize;
        }

        /// <summary>
        /// Hidden from the designer's property browser.
        /// </summary>
        [Browsable(false)]
        public short InBufferCount
        {
            get => m_sInBufferCount;
        }

        [DefaultValue(0)]
        public int RecvTimeOut
        {
            get => m_lRecvTimeOut;
        }

        [DefaultValue(0)]
        public int SendTimeOut
        {
            get => m_lSendTimeOut;
        }

        [DefaultValue(0)]
        public int CustomBaudRate
        {
            get => m_lCustomBaudRate;
        }

        [DefaultValue(-1)]
        public int NotifyRecvChars
        {
            get => m_lNotifyRecvChars;
        }

        [DefaultValue(false)]
        public bool DTREnable
        {
            get => m_bDTREnable;
        }

        [DefaultValue(false)]
        public bool NullDiscard
        {
            get => m_bNullDiscard;
        }

        [DefaultValue(false)]
        public bool RTSEnable
        {
            get => m_bRTSEnable;
        }

        [DefaultValue(false)]
        public bool DebugTrace
        {
            get => m_bDebugTrace;
        }

        [DefaultValue(false)]
        public bool NotifySendComplete
        {
            get => m_bNotifySendComplete;
        }

        [DefaultValue(false)]
        public bool ShowErrorMessage
        {
            get => m_bShowErrorMessage;
        }

        [DefaultValue(false)]
        public bool AbortTransfer
        {
            get => m_bAbortTransfer;
        }

        [DefaultValue((byte)0)]
        public byte ParityReplace
        {
            get => m_byteParityReplace;
        }

        /// <summary>
        /// Read only by RaiseCommError, and only when an error handler is attached.
        /// </summary>
        [DefaultValue(ErrorNotifyValues.ByException)]
        public ErrorNotifyValues ErrorNotifyType
        {
            get => m_errorNotifyValue;
            set => m_errorNotifyValue = value;
        }

        [DefaultValue(true)]
        public bool UseOldInitMethod
        {
            get => m_bUseOldInitMethod;
            set { }
        }

        /// <summary>
        /// Without a handler it throws CommException. With a handler it throws in ByException mode
        /// and calls the handler in ByEvent mode. Example: ByEvent, a handler attached, codes 5 and
        /// 2: the handler gets MajorErrorCode 5 and MinorErrorCode 2, and nothing is thrown.
        /// </summary>
        public void RaiseCommError(int majorErrorCode, int minorErrorCode)
        {
            if (m_onCommError != null)
            {
                if (m_errorNotifyValue == ErrorNotifyValues.ByException)
                {
                    throw new CommException(majorErrorCode, minorErrorCode);
                }
                CommErrorEventArgs args = new CommErrorEventArgs();
                args.MajorErrorCode = majorErrorCode;
                args.MinorErrorCode = minorErrorCode;
                m_onCommError(this, args);
            }
            else
            {
                throw new CommException(majorErrorCode, minorErrorCode);
            }
        }

        /// <summary>
        /// Throws CommException with major code 135 and minor code 0 when no send handler is
        /// attached.
        /// </summary>
        public void RaiseCommSend()
        {
            CommSendEventArgs args = new CommSendEventArgs();
            if (m_onCommSend != null)
            {
                m_onCommSend(this, args);
            }
            else
            {
                throw new CommException(135, 0);
            }
        }

        /// <summary>
        /// Drops the event silently when nothing is subscribed, and only then skips building the
        /// args.
        /// </summary>
        public void RaiseCommLine(int eventMask)
        {
            if (m_onCommLine != null)
            {
                CommLineEventArgs args = new CommLineEventArgs();
                args.EventMask = eventMask;
                m_onCommLine(this, args);
            }
        }

        /// <summary>
        /// Throws CommException with major code 132 and minor code 0 when no transfer-end handler
        /// is attached.
        /// </summary>
        public void RaiseCommTransferEnd(short result)
        {
            if (m_onTransferEnd != null)
            {
                CommTransferEndEventArgs args = new CommTransferEndEventArgs();
                args.Result = result;
                m_onTransferEnd(this, args);
            }
            else
            {
                throw new CommException(132, 0);
            }
        }

        /// <summary>
        /// Runs before Initialize in both constructors.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
        }

        /// <summary>
        /// Allocates 304 bytes with the native allocator and constructs the core in place, passing
        /// this. If Construct throws, finally frees the block and the exception propagates before
        /// m_pComm is set. A null allocation skips construction and leaves m_pComm null. The later
        /// assignments set the defaults reported by the DefaultValue attributes.
        /// </summary>
        private unsafe void Initialize()
        {
            SerialIOCore* memory = (SerialIOCore*)SerialIOCoreNative.@new(304);
            SerialIOCore* core = null;
            bool constructed = false;
            try
            {
                if (memory != null)
                {
                    core = SerialIOCoreNative.Construct(memory, this);
                }
                // Reached only when Construct returns normally, which stops finally from freeing
                // the block.
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    SerialIOCoreNative.delete(memory, 304);
                }
            }

            m_pComm = core;
            m_pCrc = null;
            m_sBaudRate = BaudRateValues.Baud19200;
            m_sByteSize = ByteSizeValues.EightBits;
            m_sStopBits = StopBitsValues.OneStopBit;
            m_sProtocol = ProtocolValues.XModemAuto;
            m_sPort = PortValues.Com1;
            m_sParity = ParityValues.NoParity;
            m_sFlowControl = FlowControlValues.NoFlowControl;
            m_sWatchPriority = PriorityValues.Normal;
            m_sRecvQSize = 1024;
            m_sSendQSize = 1024;
            m_sProgress = 0;
            m_sStatus = 0;
            m_sInBufferCount = 0;
            m_lRecvTimeOut = 0;
            m_lSendTimeOut = 0;
            m_lCustomBaudRate = 0;
            m_lNotifyRecvChars = -1;
            m_lLastMinorErrCode = 0;
            m_lLastMajorErrCode = 0;
            m_bDTREnable = false;
            m_bNullDiscard = false;
            m_bRTSEnable = false;
            m_bDebugTrace = false;
            m_bNotifySendComplete = false;
            m_bShowErrorMessage = false;
            m_bAbortTransfer = false;
            // Errors throw by default, even when a handler is attached.
            m_errorNotifyValue = ErrorNotifyValues.ByException;
        }

        /// <summary>
        /// On explicit disposal ReleaseCore runs first, and base.Dispose(true) runs in finally even
        /// if ReleaseCore throws. On the finalizer path only the base class is disposed and
        /// ReleaseCore is not called.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    ReleaseCore();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
