/*
 * Holds the serial line parameters as read-only values set once in the constructor, and
 * SerialConnection copies each one onto its port before opening it. Nothing here checks the
 * values, so an unknown port name or an unsupported rate or size fails only when the port is
 * configured or opened.
 */
using System.IO.Ports;

/// <summary>
/// The line settings a SerialConnection opens its port with.
/// </summary>
internal sealed class PortSettings
{
    public PortSettings(string portName, int baudRate, int dataBits, StopBits stopBits, Parity parity, bool dtrEnable, bool rtsEnable, int readBufferSize, int writeBufferSize)
    {
        PortName = portName;
        BaudRate = baudRate;
        DataBits = dataBits;
        StopBits = stopBits;
        Parity = parity;
        DtrEnable = dtrEnable;
        RtsEnable = rtsEnable;
        ReadBufferSize = readBufferSize;
        WriteBufferSize = writeBufferSize;
    }

    public string PortName { get; }
    public int BaudRate { get; }
    public int DataBits { get; }
    public StopBits StopBits { get; }
    public Parity Parity { get; }
    public bool DtrEnable { get; }
    public bool RtsEnable { get; }
    public int ReadBufferSize { get; }
    public int WriteBufferSize { get; }
}
