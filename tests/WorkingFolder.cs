using System;
using System.IO;
using Xunit;

/// <summary>
/// The program writes its data folder and device links into the working folder: the tests that
/// touch it share this temporary one, and run one at a time.
/// </summary>
[CollectionDefinition("Program")]
public sealed class WorkingFolder : IDisposable, ICollectionFixture<WorkingFolder>
{
    private readonly string previous = Environment.CurrentDirectory;
    private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public WorkingFolder()
    {
        Directory.CreateDirectory(folder);
        Environment.CurrentDirectory = folder;
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = previous;
        Directory.Delete(folder, true);
    }
}
