/*
 * Showing and then closing an ImageViewerForm before any image is loaded must not raise an
 * exception.
 */
using Xunit;

[Collection("Program")]
public sealed class ImageViewerFormTests
{
    [Fact]
    public void ClosingTheViewerBeforeAnImageIsLoadedDoesNotThrow()
    {
        using (ImageViewerForm viewer = new ImageViewerForm())
        {
            viewer.Show();
            viewer.Close();
        }
    }
}
