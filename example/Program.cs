// Opens a serial port with SerialIO, sends each line typed on standard input (with a CR)
// and prints what arrives. Usage: dotnet run --project example -- [Com1 .. Com20]
using System;
using System.Runtime.InteropServices;
using System.Text;
using CommLib;

SerialIO io = new SerialIO();
io.Port = args.Length > 0 ? Enum.Parse<PortValues>(args[0], true) : PortValues.Com1;
// ByEvent routes open and send failures to the handler below instead of throwing, so a failed open
// only skips the loop.
io.ErrorNotifyType = ErrorNotifyValues.ByEvent;
io.OnCommError += (sender, e) => Console.WriteLine($"error: major {e.MajorErrorCode}, minor {e.MinorErrorCode}");
io.OnCommReceive += (sender, e) => Console.Write(Encoding.UTF8.GetString(e.Data));
io.OnCommLine += (sender, e) => Console.WriteLine($"line: mask 0x{e.EventMask:X}");
if (io.OpenComm() == 0)
{
    string? line;
    while ((line = Console.ReadLine()) != null)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(line + "\r");
        // Pinning is needed only for the call, because Send copies the bytes before writing.
        GCHandle pinned = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        io.Send(pinned.AddrOfPinnedObject(), bytes.Length);
        pinned.Free();
    }
    io.CloseComm();
}
io.Dispose();
