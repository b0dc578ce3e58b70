/*
 * Tests SerialIO against a socat pseudo-terminal pair that the PtyPair fixture creates as COM1 and
 * COM1.peer in the working directory. One PtyPair serves every test in the class, and each test
 * opens its own SerialIO on COM1. The tests cover data in both directions, the choice between
 * throwing and raising events on errors, flush, break and modem-line calls, event raising without
 * handlers, and release of the port on Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Xunit;

namespace CommLib.Tests;

/// <summary>The device stand-in: a socat pty pair in the working directory, COM1 and its other end COM1.peer.</summary>
public sealed class PtyPair : IDisposable
{
    private readonly Process m_socat;

    public PtyPair()
    {
        // Links left over from an earlier run are deleted first, so the wait below only succeeds
        // once this socat has created both new links.
        File.Delete("COM1");
        File.Delete("COM1.peer");
        m_socat = Process.Start("socat", "pty,raw,echo=0,link=COM1 pty,raw,echo=0,link=COM1.peer");
        Assert.True(SpinWait.SpinUntil(() => File.Exists("COM1") && File.Exists("COM1.peer"), 5000));
    }

    public void Dispose()
    {
        m_socat.Kill();
        m_socat.WaitForExit();
    }
}

public class SerialIOTests : IClassFixture<PtyPair>
{
    [Fact]
    public unsafe void SendsAndReceivesOnTheOpenPort()
    {
        using SerialIO io = new SerialIO();
        using SerialPort peer = new SerialPort("COM1.peer") { ReadTimeout = 5000 };
        peer.Open();
        List<byte> received = new List<byte>();
        io.OnCommReceive += (sender, args) => { lock (received) received.AddRange(args.Data); };
        Assert.Equal(0, io.OpenComm());
        byte[] area = { 1, 2, 3, 4, 5, 6, 7, 8 };
        fixed (byte* p = area)
        {
            Assert.Equal(0, io.Send((IntPtr)p, 3));
            // The expected bytes below assume that Send without a size writes IntPtr.Size bytes
            // from the address.
            Assert.Equal(0, io.Send((IntPtr)p));
        }
        Assert.Equal(0, io.Transmit(9));
        Assert.Equal(0, io.Transmit(10));
        byte[] expected = area[..3].Concat(area[..IntPtr.Size]).Concat(new byte[] { 9, 10 }).ToArray();
        byte[] sent = new byte[expected.Length];
        // A single Read may return only part of the data, so reads repeat until every expected
        // byte has arrived.
        for (int n = 0; n < sent.Length; )
        {
            n += peer.Read(sent, n, sent.Length - n);
        }
        Assert.Equal(expected, sent);
        peer.Write(new byte[] { 0x41, 0x42, 0x43 }, 0, 3);
        // Received bytes arrive on the DataReceived thread, so the list is locked and the test
        // polls for up to 5 seconds.
        Assert.True(SpinWait.SpinUntil(() => { lock (received) return received.Count >= 3; }, 5000));
        Assert.Equal(new byte[] { 0x41, 0x42, 0x43 }, received);
        Assert.Equal(0, io.CloseComm());
    }

    [Fact]
    public unsafe void FailuresThrowOrReachTheErrorHandler()
    {
        using SerialIO io = new SerialIO();
        io.Port = PortValues.Com2;
        // No pty exists for this port, so opening fails; with the default notify type the failure
        // is thrown.
        CommException thrown = Assert.Throws<CommException>(() => io.OpenComm());
        Assert.NotEqual(0, thrown.MajorErrorCode);
        List<CommErrorEventArgs> reported = new List<CommErrorEventArgs>();
        io.OnCommError += (sender, args) => reported.Add(args);
        // Until ErrorNotifyType is set, a handler alone does not turn the throw into an event.
        Assert.Throws<CommException>(() => io.OpenComm());
        Assert.Empty(reported);
        io.ErrorNotifyType = ErrorNotifyValues.ByEvent;
        Assert.True(TypeDescriptor.GetProperties(io)["ErrorNotifyType"].ShouldSerializeValue(io));
        // With ByEvent the same failure returns its major code and raises one event instead of
        // throwing.
        Assert.Equal(thrown.MajorErrorCode, io.OpenComm());
        Assert.Equal(thrown.MajorErrorCode, reported.Single().MajorErrorCode);
        Assert.NotEqual(0, reported.Single().MinorErrorCode);
        io.Port = PortValues.Com1;
        byte b = 1;
        // The port was never opened, so Write fails and Send returns SendError as its major code.
        short result = io.Send((IntPtr)(&b), 1);
        Assert.NotEqual(0, result);
        Assert.Equal(result, reported.Last().MajorErrorCode);
    }

    [Fact]
    public void FlushBreakAndModemLinesReachTheDevice()
    {
        using SerialIO io = new SerialIO();
        List<CommErrorEventArgs> reported = new List<CommErrorEventArgs>();
        io.ErrorNotifyType = ErrorNotifyValues.ByEvent;
        io.OnCommError += (sender, args) => reported.Add(args);
        Assert.Equal(0, io.OpenComm());
        Assert.Equal(0, io.FlushComm(0));
        Assert.Equal(0, io.FlushComm(1));
        // Queue 2 is neither 0 nor 1, so FlushComm reports FlushError.
        Assert.NotEqual(0, io.FlushComm(2));
        Assert.Equal(0, io.SendBreak());
        Assert.Equal(0, io.ClearBreak());
        reported.Clear();
        // The test expects setting DTR on the pty to fail with a non-zero minor code.
        Assert.NotEqual(0, io.SetDTR());
        Assert.NotEqual(0, reported.Single().MinorErrorCode);
    }

    [Fact]
    public void RaisedEventsNeedTheirHandlers()
    {
        using SerialIO io = new SerialIO();
        // Without a handler each Raise method throws a CommException with its own major code: 135
        // for send and 132 for transfer end.
        Assert.Equal(135, Assert.Throws<CommException>(() => io.RaiseCommSend()).MajorErrorCode);
        Assert.Equal(132, Assert.Throws<CommException>(() => io.RaiseCommTransferEnd(7)).MajorErrorCode);
        bool sent = false;
        short result = 0;
        int mask = 0;
        io.OnCommSend += (sender, args) => sent = true;
        io.OnCommTransferEnd += (sender, args) => result = args.Result;
        io.OnCommLine += (sender, args) => mask = args.EventMask;
        io.RaiseCommSend();
        io.RaiseCommTransferEnd(7);
        io.RaiseCommLine((int)SerialPinChange.CtsChanged);
        Assert.True(sent);
        Assert.Equal(7, result);
        // SerialPinChange.CtsChanged is 8, and RaiseCommLine passes it through unchanged.
        Assert.Equal(0x0008, mask);
    }

    [Fact]
    public void ToolboxIconIsEmbedded()
    {
        Assert.NotNull(typeof(SerialIO).Assembly.GetManifestResourceStream(typeof(SerialIO), "SerialIO.ico"));
    }

    [Fact]
    public void DisposeReleasesThePort()
    {
        SerialIO io = new SerialIO();
        Assert.Equal(0, io.OpenComm());
        io.Dispose();
        using SerialIO next = new SerialIO();
        // The new object can open COM1 only because Dispose closed the first port.
        Assert.Equal(0, next.OpenComm());
        // The disposed object's calls fail with ObjectDisposedException rather than reaching the
        // port.
        Assert.Throws<ObjectDisposedException>(() => io.Transmit(1));
    }
}
