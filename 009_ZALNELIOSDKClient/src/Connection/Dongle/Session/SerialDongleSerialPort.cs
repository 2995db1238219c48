using System.IO.Ports;
using System.Text;

namespace ZALNELIO.SDK.Client.Connection.Dongle.Session;

/// <summary>The dongle's USB CDC serial port: 115200 baud, ASCII, DTR on.</summary>
public sealed class SerialDongleSerialPort(string portName) : IDongleSerialPort
{
    private readonly SerialPort _port = new(portName, 115200) { Encoding = Encoding.ASCII, DtrEnable = true, ReadTimeout = 500, WriteTimeout = 5000 };

    public bool IsOpen => _port.IsOpen;

    /// <summary>Opens, lets the boot output settle for 200 ms and discards it.</summary>
    public void Open()
    {
        _port.Open();
        Thread.Sleep(200);
        _port.DiscardInBuffer();
    }

    /// <summary>Returns 0 when nothing arrived within the read timeout.</summary>
    public int Read(byte[] buffer, int offset, int count)
    {
        try { return _port.Read(buffer, offset, count); }
        catch (TimeoutException) { return 0; }
    }

    public void Write(string text) => _port.Write(text);

    public void Dispose() => _port.Dispose();
}
