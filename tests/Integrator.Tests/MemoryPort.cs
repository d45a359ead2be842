using System.Collections.Generic;
using System.IO.Ports;
using Integrator;
using Integrator.Interface;
using Integrator.lowLevel;

/// <summary>
/// In-memory serial port for the tests: keeps every frame sent and hands replies to the receiver
/// that the program set, as Singleton_COMport does.
/// </summary>
public class MemoryPort : ICOMport
{
    public readonly List<byte[]> Sent = new List<byte[]>();
    public receiver Handler;

    public int timeOutRead { get; set; }
    public event SendEvent OnSendCommandEvent;
    public event SendEvent OnReceiveEvent;
    public bool IsOpen { get; private set; }

    public void Send(byte[] com)
    {
        Sent.Add(com);
        int ind = com.Length > 3 && (com[1] == 3 || com[1] == 4 || com[1] == 1) ? (com[2] << 8 | com[3]) * s_registr.bytesBerRegister : 0;
        OnSendCommandEvent?.Invoke(this, new EventsConversation() { data = com, ind = ind });
    }

    /// <summary>
    /// A reply of the device (address, function, payload; two CRC bytes are appended).
    /// </summary>
    public void Reply(params byte[] frame)
    {
        byte[] withCrc = new byte[frame.Length + 2];
        frame.CopyTo(withCrc, 0);
        Handler?.Invoke(withCrc);
        OnReceiveEvent?.Invoke(this, new EventsConversation() { data = withCrc });
    }

    public void SetHandler(receiver h) { Handler = h; }
    public void RemoveHandler() { Handler = null; }
    public void Setting(string name = "", int baudrate = 0, StopBits stopBits = StopBits.One, Parity parity = Parity.None) { }
    public void Dispose() { }
    public void Open() { IsOpen = true; }
    public void Close() { IsOpen = false; }
}
