using System.Security.Cryptography;

namespace WinMX.Core;

/// <summary>A local file offered for sharing.</summary>
public sealed record SharedFile(string Path, long Size);

public sealed record SharedLibrarySnapshot(IReadOnlyList<SharedFile> Files, int UnavailableEntries);

public static class SharedLibrary
{
    /// <summary>
    /// Every file under the roots, each once; a root may be a single file. Subfolders are read only when
    /// asked, and never through links (no loops). Missing roots and unreadable folders or files are counted,
    /// not thrown.
    /// </summary>
    public static SharedLibrarySnapshot Scan(IEnumerable<string> roots, bool includeSubfolders)
    {
        var files = new Dictionary<string, SharedFile>(StringComparer.OrdinalIgnoreCase);
        int unavailable = 0;
        void Add(FileInfo file)
        {
            try { files.TryAdd(file.FullName, new SharedFile(file.FullName, file.Length)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { unavailable++; }
        }
        void Walk(DirectoryInfo folder)
        {
            FileSystemInfo[] entries;
            try { entries = folder.GetFileSystemInfos(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { unavailable++; return; }
            foreach (var entry in entries)
                if (entry is FileInfo file) Add(file);
                else if (includeSubfolders && entry is DirectoryInfo sub && !sub.Attributes.HasFlag(FileAttributes.ReparsePoint)) Walk(sub);
        }
        foreach (string root in roots)
        {
            try
            {
                string path = Path.GetFullPath(root);
                if (File.Exists(path)) Add(new FileInfo(path));
                else if (Directory.Exists(path)) Walk(new DirectoryInfo(path));
                else unavailable++;
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException or UnauthorizedAccessException) { unavailable++; }
        }
        return new([.. files.Values], unavailable);
    }
}

/// <summary>The WPN content hash of a file: the MD5 of its whole content as 32 lower-case hex digits.</summary>
public static class WpnFileHash
{
    /// <summary>The hash that means "unknown".</summary>
    public static readonly string Unknown = new('0', 32);

    public static string Compute(Stream content)
    {
        using var md5 = MD5.Create();
        return string.Concat(md5.ComputeHash(content).Select(b => b.ToString("x2")));
    }
}
