/*
 * Abstracts a disposable dongle serial port with an open state, byte reads into a caller buffer,
 * and text writes.
 */
namespace ZALNELIO.SDK.Client.Connection.Dongle.Session;

public interface IDongleSerialPort : IDisposable
{
    bool IsOpen { get; }
    void Open();
    int Read(byte[] buffer, int offset, int count);
    void Write(string text);
}
