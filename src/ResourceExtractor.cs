using System.IO;

/// <summary>
/// Copies the reader's two image files into the per-user data folder before they are sent, so
/// the upload reads its own copies. An image that is not given has no copy, and its path is null.
/// </summary>
public sealed class ResourceExtractor
{
    private readonly string firstTempPath;
    private readonly string secondTempPath;

    public ResourceExtractor(string firstPath, string secondPath)
    {
        firstTempPath = CopyToDataFolder(firstPath);
        secondTempPath = CopyToDataFolder(secondPath);
    }

    private static string CopyToDataFolder(string path)
    {
        if (path.Length == 0)
        {
            return null;
        }
        string tempPath = Path.Combine(SystemHelper.GetAppDataFolder(), Path.GetFileName(path));
        if (File.Exists(tempPath))
        {
            SystemHelper.SetReadOnly(tempPath, false);
        }
        File.Copy(path, tempPath, true);
        return tempPath;
    }

    public string GetFirstTempPath()
    {
        return firstTempPath;
    }

    public string GetSecondTempPath()
    {
        return secondTempPath;
    }
}
