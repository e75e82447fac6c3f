/// <summary>
/// One entry of MainForm2's device list: the name shown, the start address, the device name for the
/// header, the block size for sending, the capture block size (negative where folder mode is not
/// allowed), the capture size in bytes, and the image width and height.
/// </summary>
internal sealed class PortInfo
{
    public PortInfo(string name, uint nameLength, string path, uint pathLength, int kind, uint size, uint flags, uint tag)
    {
        Name = name;
        NameLength = nameLength;
        Path = path;
        PathLength = pathLength;
        Kind = kind;
        Size = size;
        Flags = flags;
        Tag = tag;
    }

    public string Name { get; }
    public uint NameLength { get; }
    public string Path { get; }
    public uint PathLength { get; }
    public int Kind { get; }
    public uint Size { get; }
    public uint Flags { get; }
    public uint Tag { get; }
}
