// Stand-in for the program's hidden string table, which is not part of these sources.
// It decodes nothing: every id comes back as its own decimal text.
internal static class StringDecoder
{
    public static string DecodeString(int id)
    {
        return id.ToString();
    }
}
