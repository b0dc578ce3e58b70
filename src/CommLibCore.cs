/*
 * Defines the exception used for serial errors and the enums for the port settings. CommException
 * carries a major code and a minor code, both 0 from the parameterless constructor; SerialIO
 * throws it, using major 135 or 132 when a send or transfer-end handler is missing. Every enum is
 * short-backed, matching the short fields SerialIO stores.
 */
using System;

namespace CommLib
{
    public class CommException : Exception
    {
        private int m_majorErrorCode;

        private int m_minorErrorCode;

        /// <summary>
        /// Stores only the codes; Message stays the default Exception message.
        /// </summary>
        public CommException(int majorErrorCode, int minorErrorCode)
        {
            m_majorErrorCode = majorErrorCode;
            m_minorErrorCode = minorErrorCode;
        }

        public CommException()
        {
            m_majorErrorCode = 0;
            m_minorErrorCode = 0;
        }

        public int MinorErrorCode
        {
            get => m_minorErrorCode;
            set => m_minorErrorCode = value;
        }

        public int MajorErrorCode
        {
            get => m_majorErrorCode;
            set => m_majorErrorCode = value;
        }
    }
}

/// <summary>
/// Members are ordinal indexes in ascending rate order, not rates: Baud19200 is 10.
/// </summary>
public enum BaudRateValues : short
{
    Baud75 = 0,
    Baud110 = 1,
    Baud150 = 2,
    Baud300 = 3,
    Baud600 = 4,
    Baud1200 = 5,
    Baud2400 = 6,
    Baud4800 = 7,
    Baud9600 = 8,
    Baud14400 = 9,
    Baud19200 = 10,
    Baud28800 = 11,
    Baud38400 = 12,
    Baud57600 = 13,
    Baud115200 = 14,
}

public enum ByteSizeValues : short
{
    SevenBits = 0,
    EightBits = 1,
}

/// <summary>
/// Read by RaiseCommError when a handler is attached.
/// </summary>
public enum ErrorNotifyValues : short
{
    ByEvent = 0,
    ByException = 1,
}

public enum FlowControlValues : short
{
    NoFlowControl = 0,
    SoftFlowControl = 1,
    HardFlowControl = 2,
}

public enum ParityValues : short
{
    NoParity = 0,
    OddParity = 1,
    EvenParity = 2,
}

public enum PriorityValues : short
{
    Lowest = 0,
    BelowNormal = 1,
    Normal = 2,
    AboveNormal = 3,
    Highest = 4,
}

public enum ProtocolValues : short
{
    XModemAuto = 0,
    XModemCheckSum = 1,
    XModemCrc = 2,
    XModem1K = 3,
}

public enum StopBitsValues : short
{
    OneStopBit = 0,
    OneAndHalfStopBit = 1,
    TwoStopBit = 2,
}
