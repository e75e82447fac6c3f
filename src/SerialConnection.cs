/*
 * Wraps a single SerialPort that is configured from a PortSettings and opened inside the
 * constructor, so a live instance holds an open port until Close or Dispose. The other methods
 * pass straight through to that port.
 */
using System;
using System.IO.Ports;

/// <summary>
/// A serial port that is opened as it is made, so a port in use throws
/// UnauthorizedAccessException from the constructor.
/// </summary>
internal sealed class SerialConnection : IDisposable
{
    private readonly SerialPort port;

    public SerialConnection(PortSettings settings)
    {
        port = new SerialPort(settings.PortName, settings.BaudRate, settings.Parity, settings.DataBits, settings.StopBits);
        port.DtrEnable = settings.DtrEnable;
        port.RtsEnable = settings.RtsEnable;
        // Buffer sizes are set before Open because SerialPort does not allow changing them on an
        // open port.
        port.ReadBufferSize = settings.ReadBufferSize;
        port.WriteBufferSize = settings.WriteBufferSize;
        port.Open();
    }

    public bool IsOpen()
    {
        return port.IsOpen;
    }

    public int BytesToRead()
    {
        return port.BytesToRead;
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        // Returns the number of bytes actually read, which can be less than count, so a caller
        // that needs an exact length must loop.
        return port.Read(buffer, offset, count);
    }

    public void Write(byte[] buffer, int offset, int count)
    {
        port.Write(buffer, offset, count);
    }

    public void SetReadTimeout(int milliseconds)
    {
        port.ReadTimeout = milliseconds;
    }

    public void SetWriteTimeout(int milliseconds)
    {
        port.WriteTimeout = milliseconds;
    }

    public void DiscardInBuffer()
    {
        port.DiscardInBuffer();
    }

    public void DiscardOutBuffer()
    {
        port.DiscardOutBuffer();
    }

    public void Flush()
    {
        port.BaseStream.Flush();
    }

    public void Close()
    {
        port.Close();
    }

    public void Dispose()
    {
        port.Dispose();
    }
}
