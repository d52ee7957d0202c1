namespace Brarovia.Core.Output;

/// <summary>
/// A file listing the temp paths in use, one a line. Each change is written at once, so a crash
/// leaves behind the list of temp files it could not clean up.
/// </summary>
public sealed class TempJournal(string path)
{
    private readonly Lock _gate = new();

    public void Add(string temp)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.AppendAllLines(path, [temp]);
        }
    }

    public void Remove(string temp)
    {
        lock (_gate)
        {
            if (!File.Exists(path)) return;
            var lines = File.ReadAllLines(path).ToList();
            // Lines left by an earlier crash stay until they are cleaned up.
            lines.Remove(temp);
            File.WriteAllLines(path, lines);
        }
    }
}
