/// <summary>
/// One entry of MainForm2's device list: the name shown, the start address, the device name for the
/// header, the block size for sending, the capture block size (negative where folder mode is not
/// allowed), the capture size in bytes, and the image width and height.
/// </summary>
internal sealed class PortInfo
{
    public PortInfo(string name, uint startAddress, string deviceName, uint blockSize, int captureBlockSize, uint captureSize, uint imageWidth, uint imageHeight)
    {
        Name = name;
        StartAddress = startAddress;
        DeviceName = deviceName;
        BlockSize = blockSize;
        CaptureBlockSize = captureBlockSize;
        CaptureSize = captureSize;
        ImageWidth = imageWidth;
        ImageHeight = imageHeight;
    }

    public string Name { get; }
    public uint StartAddress { get; }
    public string DeviceName { get; }
    public uint BlockSize { get; }
    public int CaptureBlockSize { get; }
    public uint CaptureSize { get; }
    public uint ImageWidth { get; }
    public uint ImageHeight { get; }
}
