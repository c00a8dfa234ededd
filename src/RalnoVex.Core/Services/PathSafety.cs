namespace RalnoVex.Core.Services;

public static class PathSafety
{
    public static bool IsInside(string root, string candidate)
    {
        string r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(candidate).StartsWith(r, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Resolves a path written inside a backup manifest, refusing anything that escapes the
    /// backup folder — an absolute path, a drive designator or a ".." traversal.</summary>
    public static string SafeCombine(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':'))
            throw new InvalidDataException("Unsafe path in backup: " + relative);
        string full = Path.GetFullPath(Path.Combine(root, relative));
        if (!IsInside(root, full)) throw new InvalidDataException("Path escapes backup folder: " + relative);
        return full;
    }

    public static bool IsReparsePoint(string path)
    {
        try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
        catch { return false; }
    }

    public static IEnumerable<string> EnumerateFilesNoLinks(string root)
    {
        Stack<string> stack = new();
        stack.Push(root);
        while (stack.Count > 0)
        {
            string d = stack.Pop();
            string[] files, dirs;
            try { files = Directory.GetFiles(d); dirs = Directory.GetDirectories(d); }
            catch (UnauthorizedAccessException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            foreach (string f in files) if (!IsReparsePoint(f)) yield return f;
            foreach (string sub in dirs) if (!IsReparsePoint(sub)) stack.Push(sub);
        }
    }

    public static string Sanitize(string name)
    {
        char[] bad = Path.GetInvalidFileNameChars();
        System.Text.StringBuilder sb = new(name.Length);
        foreach (char c in name) sb.Append(bad.Contains(c) ? '_' : c);
        string s = sb.ToString().Trim().Trim('.');
        return s.Length == 0 ? "_" : s.Length > 80 ? s[..80] : s;
    }

    public static long DirectorySize(string dir)
    {
        long total = 0;
        foreach (string f in EnumerateFilesNoLinks(dir))
            try { total += new FileInfo(f).Length; } catch { }
        return total;
    }
}
