/*
 * Checks the byte-counted string helpers on ASCII and Japanese text.
 */
using Xunit;

public sealed class SystemHelperTests
{
    [Fact]
    public void TakeFirstBytesCountsShiftJisBytes()
    {
        // Each kana takes two Shift_JIS bytes, so 4 bytes fit あい exactly, while 3 bytes split い,
        // which must then not appear.
        Assert.Equal("あい", SystemHelper.TakeFirstBytes("あいう", 4));
        string cut = SystemHelper.TakeFirstBytes("あいう", 3);
        Assert.StartsWith("あ", cut);
        Assert.DoesNotContain("い", cut);
        Assert.Equal("ab", SystemHelper.TakeFirstBytes("ab", 11));
    }

    [Fact]
    public void SkipBytesStartsAtAOneBasedByte()
    {
        Assert.Equal("bcd", SystemHelper.SkipBytes("abcd", 2));
        // Byte 3 is the first byte of い, since あ fills bytes 1 and 2.
        Assert.Equal("いう", SystemHelper.SkipBytes("あいう", 3));
    }
}
