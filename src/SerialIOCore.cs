/*
 * Holds one serial port's state in unmanaged memory and drives it through
 * System.IO.Ports.SerialPort. The SerialIO owner and its SerialPort are stored in the struct as
 * GCHandle pointers, which SerialIOCoreNative resolves on every call. Construct must run first to
 * wire the receive and pin-change events and allocate both handles. Each operation then goes
 * through Run, which turns any exception into a major error code plus an error event. ReleaseCore
 * closes the port and frees both handles and the memory.
 */
using System;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace CommLib;

/// <summary>SerialIO が確保する 304 バイトのネイティブ領域に置くコアの状態</summary>
/// <remarks>先頭は SerialIO.Port が書き込むポート番号。管理オブジェクトは gcroot と同じく GCHandle で保持する</remarks>
public struct SerialIOCore
{
    /// <summary>
    /// Zero-based port index: OpenComm builds the port name as "COM" + (index + 1), so 0 becomes
    /// "COM1".
    /// </summary>
    public short m_sPort;
    /// <summary>
    /// Both handles are normal GCHandles, so the owner and the port stay alive until ReleaseCore
    /// frees them.
    /// </summary>
    public IntPtr m_hOwner;
    public IntPtr m_hPort;
}

/// <summary>CRC 計算の状態（SerialIO はポインタを保持するだけ）</summary>
public struct Crc
{
}

/// <summary>SerialIOCore の操作。System.IO.Ports.SerialPort で実際の入出力を行う</summary>
/// <remarks>失敗すると所有者の RaiseCommError に主エラーコードと例外の HResult を渡し、主エラーコードを返す。成功は 0</remarks>
public static unsafe class SerialIOCoreNative
{
    /// <summary>
    /// Major error codes that Run returns and reports; 0 is kept for success.
    /// </summary>
    private const short OpenError = 1;
    private const short CloseError = 2;
    private const short SendError = 3;
    private const short BreakError = 4;
    private const short ModemLineError = 5;
    private const short FlushError = 6;
    /// <summary>
    /// Indexed by the numeric value of owner.BaudRate, so index 8 gives 9600; an index past 14
    /// throws inside Run and is reported as OpenError.
    /// </summary>
    private static readonly int[] BaudRates = { 75, 110, 150, 300, 600, 1200, 2400, 4800, 9600, 14400, 19200, 28800, 38400, 57600, 115200 };
    private static readonly StopBits[] StopBitsTable = { StopBits.One, StopBits.OnePointFive, StopBits.Two };

    /// <summary>
    /// The size passed to delete is ignored; NativeMemory.Free needs only the pointer.
    /// </summary>
    public static void* @new(int size) => NativeMemory.Alloc((nuint)size);
    public static void delete(void* memory, int size) => NativeMemory.Free(memory);

    /// <summary>
    /// Must run before any other method here, since every method resolves the owner and the port
    /// through the handles stored at its end.
    /// </summary>
    public static SerialIOCore* Construct(SerialIOCore* core, SerialIO owner)
    {
        SerialPort port = new SerialPort();
        port.DataReceived += (sender, args) =>
        {
            // Locking the port makes overlapping DataReceived callbacks read one after another, so
            // each chunk is raised whole and in order.
            lock (port)
            {
                try
                {
                    byte[] data = new byte[port.BytesToRead];
                    // Read may return fewer bytes than were counted, so the array is trimmed to
                    // the count read: 5 counted and 3 read leaves 3 bytes, while 0 read raises no
                    // event.
                    Array.Resize(ref data, port.Read(data, 0, data.Length));
                    if (data.Length > 0)
                    {
                        owner.raise_OnCommReceive(owner, new CommReceiveEventArgs { Data = data });
                    }
                }
                catch (InvalidOperationException)
                {
                    // 読む前にポートが閉じられた
                }
            }
        };
        // SerialPinChange の値は Win32 の EV_CTS, EV_DSR, EV_RLSD, EV_BREAK, EV_RING と同じビット
        port.PinChanged += (sender, args) => owner.RaiseCommLine((int)args.EventType);
        core->m_sPort = 0;
        core->m_hOwner = GCHandle.ToIntPtr(GCHandle.Alloc(owner));
        core->m_hPort = GCHandle.ToIntPtr(GCHandle.Alloc(port));
        return core;
    }

    public static short OpenComm(SerialIOCore* core)
    {
        SerialIO owner = Owner(core);
        // The name is built outside Run, so a disposed core throws ObjectDisposedException here
        // instead of being reported as an OpenError.
        string name = "COM" + (core->m_sPort + 1);
        return Run(core, OpenError, port =>
        {
            port.PortName = name;
            // A non-zero CustomBaudRate replaces the table value.
            port.BaudRate = owner.CustomBaudRate != 0 ? owner.CustomBaudRate : BaudRates[(int)owner.BaudRate];
            port.DataBits = owner.ByteSize == ByteSizeValues.SevenBits ? 7 : 8;
            // Parity and, below, FlowControl are passed through by their numeric value alone.
            port.Parity = (Parity)owner.Parity;
            port.StopBits = StopBitsTable[(int)owner.StopBits];
            port.DtrEnable = owner.DTREnable;
            port.RtsEnable = owner.RTSEnable;
            port.Handshake = (Handshake)owner.FlowControl;
            port.Open();
        });
    }

    public static short CloseComm(SerialIOCore* core) => Run(core, CloseError, port => port.Close());
    public static short SendBreak(SerialIOCore* core) => Run(core, BreakError, port => port.BreakState = true);
    public static short ClearBreak(SerialIOCore* core) => Run(core, BreakError, port => port.BreakState = false);
    public static short SetDTR(SerialIOCore* core) => Run(core, ModemLineError, port => port.DtrEnable = true);
    public static short ClearDTR(SerialIOCore* core) => Run(core, ModemLineError, port => port.DtrEnable = false);
    public static short SetRTS(SerialIOCore* core) => Run(core, ModemLineError, port => port.RtsEnable = true);
    public static short ClearRTS(SerialIOCore* core) => Run(core, ModemLineError, port => port.RtsEnable = false);

    /// <summary>queue 0 は送信キュー、1 は受信キューを破棄する</summary>
    public static short FlushComm(SerialIOCore* core, short queue)
    {
        return Run(core, FlushError, port =>
        {
            switch (queue)
            {
                case 0: port.DiscardOutBuffer(); break;
                case 1: port.DiscardInBuffer(); break;
                default: throw new ArgumentOutOfRangeException(nameof(queue));
            }
        });
    }

    public static short Send(SerialIOCore* core, sbyte* data, int size)
    {
        // The bytes are copied first, so the caller may free its buffer once Send returns; a
        // negative size throws here, outside Run.
        byte[] bytes = new ReadOnlySpan<byte>(data, size).ToArray();
        short result = Run(core, SendError, port => port.Write(bytes, 0, bytes.Length));
        SerialIO owner = Owner(core);
        // The send-complete event follows only a successful synchronous Write.
        if (result == 0 && owner.NotifySendComplete)
        {
            owner.RaiseCommSend();
        }
        return result;
    }

    /// <summary>
    /// Passing the address of the parameter is enough because Send copies the byte before it
    /// returns.
    /// </summary>
    public static short Transmit(SerialIOCore* core, byte b) => Send(core, (sbyte*)&b, 1);

    private static SerialIO Owner(SerialIOCore* core)
    {
        if (core == null)
        {
            throw new ObjectDisposedException(nameof(SerialIO));
        }
        return (SerialIO)GCHandle.FromIntPtr(core->m_hOwner).Target;
    }

    /// <summary>
    /// Every exception is caught, so each failure is reported with the exception's HResult as the
    /// minor code and returns the given major code.
    /// </summary>
    private static short Run(SerialIOCore* core, short majorErrorCode, Action<SerialPort> operation)
    {
        SerialIO owner = Owner(core);
        try
        {
            operation((SerialPort)GCHandle.FromIntPtr(core->m_hPort).Target);
            return 0;
        }
        catch (Exception e)
        {
            owner.RaiseCommError(majorErrorCode, e.HResult);
            return majorErrorCode;
        }
    }
}

public partial class SerialIO
{
    /// <summary>ポートを閉じ、GCHandle と 304 バイトのコア領域を解放する</summary>
    private unsafe void ReleaseCore()
    {
        // A second call returns here, so releasing twice has no effect.
        if (m_pComm == null)
        {
            return;
        }
        // The port is closed before its handle is freed, while Target can still reach it.
        GCHandle port = GCHandle.FromIntPtr(m_pComm->m_hPort);
        ((SerialPort)port.Target).Close();
        port.Free();
        GCHandle.FromIntPtr(m_pComm->m_hOwner).Free();
        SerialIOCoreNative.delete(m_pComm, 304);
        m_pComm = null;
    }
}
