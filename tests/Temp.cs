using System;
using System.IO;

static class Temp
{
    /// <summary>A new empty folder under the system's temporary folder.</summary>
    internal static string NewFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
