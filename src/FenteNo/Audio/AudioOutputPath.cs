using System;
using System.IO;
using System.Linq;

namespace FenteNo.Audio;

/// <summary>
/// Where a recording (or a synthesised reading) is written when the person has not chosen a file.
///
/// The preferred place is beside the document the audio belongs to. A folder the host treats as
/// its own cache (such as Outlook's INetCache\Content.Outlook, which Outlook empties on its own
/// schedule) is never used for that, nor is a folder that refuses a new file; the fallback folder
/// is used instead. A name that is already taken is stepped past to a free one.
///
/// Whether a place can be written is tested by creating and closing a file there, because a file
/// can sometimes be created and still fail when it is closed.
/// </summary>
public static class AudioOutputPath
{
    /// <summary>The extension given to the audio files named here.</summary>
    public const string Extension = ".mp3";

    /// <summary>
    /// The writable file for a recording that names none.
    ///
    /// When the document path names an existing folder, the file goes into that folder under the
    /// fallback name. Otherwise, when the document's folder exists, is not a host cache and accepts
    /// a file, the audio sits BESIDE the document, named after it, and may replace an earlier file
    /// of that name. In every other case the fallback folder and the fallback name are used
    /// ("audio.mp3" when that name is empty).
    ///
    /// The result passes the same check, by the same test, every other choice does.
    /// </summary>
    public static string BesideDocument(string documentFullName, string fallbackFolder, string fallbackFileName)
    {
        // A null, blank or wholly invalid fallback name cleans to empty, and "audio.mp3" is used
        // in its place.
        string givenName = CleanFileName(fallbackFileName);
        if (givenName.Length == 0) givenName = "audio" + Extension;

        string folder   = fallbackFolder ?? string.Empty;
        string fileName = givenName;
        bool mayReplace = false;

        // A null document counts as empty, and surrounding spaces are trimmed before any test.
        string document = (documentFullName ?? string.Empty).Trim();
        // This is tested before the document is treated as a file, because the folder of a folder
        // path is its parent.
        if (DirectoryExists(document))
        {
            // A document path that names a directory is a folder, not a file: there is no
            // "beside a folder". Treat as a deliberate choice.
            return FreeFile(Path.Combine(document, givenName), mayReplace: false);
        }

        // An empty document keeps the fallback folder and name, and the file is never replaceable.
        if (document.Length > 0)
        {
            string docFolder = DirectoryOf(document);
            if (docFolder.Length > 0 && IsSomewhereToLeaveAFile(docFolder))
            {
                folder   = docFolder;
                mayReplace = true;

                // For example, "C:\Docs\Report.docx" gives "Report.mp3" beside it.
                string docFileName = CleanFileName(BaseNameOf(document) + Extension);
                // A document with no usable base name cleans to ".mp3" alone, which is no longer
                // than the extension, so the fallback name is kept.
                if (docFileName.Length > Extension.Length) fileName = docFileName;
            }
        }

        // With no folder, the bare name is resolved against the process's current directory.
        string target = folder.Length == 0 ? fileName : Path.Combine(folder, fileName);
        return FreeFile(target, mayReplace);
    }

    /// <summary>
    /// Whether this exact path can be created and written now.
    ///
    /// Probed by CREATING and closing, not by inspecting permissions. An existing target is
    /// opened for writing and closed again without being changed; a new one is created, closed
    /// and removed again.
    /// </summary>
    public static bool CanBeWritten(string path)
    {
        // A null or blank path is never writable.
        if (string.IsNullOrWhiteSpace(path)) return false;

        // An active scan or indexer holds a fresh file for a moment, and a straight check there
        // would file fine work as a failure, so a failed check is retried a few times.
        for (int pause = 0; ; pause++)
        {
            if (CanBeWrittenNow(path)) return true;
            // There are four checks in all with three 40 ms pauses between them, so at most about
            // 120 ms of waiting.
            if (pause >= 3) return false;
            System.Threading.Thread.Sleep(40);
        }
    }

    private static bool CanBeWrittenNow(string path)
    {
        // The target itself, when it is taken: opened for WRITE, which is what a recording does,
        // and closed again without changing it.
        try
        {
            if (File.Exists(path))
            {
                // FileMode.Open does not truncate. FileShare.None fails while another process
                // holds the file open, so a file in use counts as not writable.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None)) { }
                return true;
            }
        }
        catch (Exception)
        {
            return false;
        }

        // A new file: its folder must be there to put it in, and the create-and-close is the
        // test.
        string folder = DirectoryOf(path);
        // A bare file name has no folder to check, so it goes straight to the create test.
        if (folder.Length > 0 && !DirectoryExists(folder)) return false;

        try
        {
            // CreateNew fails if the file appeared since the Exists check, so the probe never
            // overwrites someone's file.
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
        }
        catch (Exception)
        {
            return false;
        }

        // What was proved is removed; nothing is left in the person's folder by asking.
        try { File.Delete(path); } catch (Exception) { }
        return true;
    }

    /// <summary>
    /// Whether a file may be LEFT in this folder: it exists, the host does not treat it as its
    /// own cache, and a new file can be created and closed there.
    /// </summary>
    private static bool IsSomewhereToLeaveAFile(string folder)
    {
        if (!DirectoryExists(folder)) return false;
        if (IsHostCache(folder)) return false;
        return AcceptsAFile(folder);
    }

    /// <summary>
    /// Whether the host treats this folder as its own scratch space, and empties it.
    ///
    /// Outlook cycles INetCache\Content.Outlook on its own schedule and deletes what it put there,
    /// so a recording left there does not stay.
    /// </summary>
    private static bool IsHostCache(string folder)
    {
        // Whole path segments are matched, case-insensitively. "...\INetCache\x" matches, but
        // "...\INetCacheOld\x" does not.
        string[] cacheFolders = { "Content.Outlook", "Content.MSO", "Content.Word", "Content.IE5", "INetCache", "Temporary Internet Files" };
        if (folder.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                  .Any(segment => cacheFolders.Contains(segment, StringComparer.OrdinalIgnoreCase)))
            return true;

        // And by LOCATION: anything under the user's Internet cache folder.
        return SitsUnder(folder, Environment.SpecialFolder.InternetCache);
    }

    private static bool SitsUnder(string folder, Environment.SpecialFolder special)
    {
        try
        {
            // Trailing separators are trimmed from both paths, so "C:\A\" and "C:\A" compare
            // equal.
            string cache = Environment.GetFolderPath(special).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // An empty result means the platform has no such folder, and then nothing counts as
            // under it.
            if (cache.Length == 0) return false;
            string dir = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The separator appended to the cache path keeps "...\INetCache2" from counting as
            // under "...\INetCache".
            return string.Equals(dir, cache, StringComparison.OrdinalIgnoreCase)
                || dir.StartsWith(cache + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Whether a file can be put here, by creating and closing a uniquely named probe file,
    /// which is removed again afterwards.
    /// </summary>
    private static bool AcceptsAFile(string folder)
    {
        string probe;
        // The GUID gives each probe a name that cannot collide with a real file or with another
        // probe running at the same time.
        try { probe = Path.Combine(folder, "fenteno-write-probe-" + Guid.NewGuid().ToString("N") + ".tmp"); }
        catch (Exception) { return false; }

        try
        {
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
        }
        catch (Exception)
        {
            return false;
        }

        try { File.Delete(probe); } catch (Exception) { }
        return true;
    }

    // A path that Path cannot take apart yields an empty string.
    private static string DirectoryOf(string path)
    {
        // GetDirectoryName gives null for a root path, and that is also returned as empty.
        try { return Path.GetDirectoryName(path) ?? string.Empty; }
        catch (ArgumentException) { return string.Empty; }
        catch (PathTooLongException) { return string.Empty; }
    }

    private static string BaseNameOf(string path)
    {
        try { return Path.GetFileNameWithoutExtension(path) ?? string.Empty; }
        catch (ArgumentException) { return string.Empty; }
    }

    private static string ExtensionOf(string path)
    {
        try { return Path.GetExtension(path) ?? string.Empty; }
        catch (ArgumentException) { return string.Empty; }
    }

    private static bool DirectoryExists(string folder)
    {
        // A path that cannot be inspected counts as no folder.
        try { return Directory.Exists(folder); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// The target itself when it may be replaced or is free and can be written; otherwise the
    /// first of "name (2).mp3", "name (3).mp3", … up to 99 that nothing holds and that can be
    /// written; the target itself when none is.
    /// </summary>
    private static string FreeFile(string target, bool mayReplace)
    {
        // An existing target is returned only when replacing is allowed, and even then only if it
        // passes the write test.
        if ((mayReplace || !File.Exists(target)) && CanBeWritten(target)) return target;

        string folder = DirectoryOf(target);
        string baseName = BaseNameOf(target);
        string fileExt = ExtensionOf(target);

        // The numbering starts at 2, so with "Report.mp3" taken the next choice is "Report
        // (2).mp3".
        for (int n = 2; n <= 99; n++)
        {
            string candidate = CleanFileName($"{baseName} ({n}){fileExt}");
            if (candidate.Length == 0) break;
            string path = folder.Length == 0 ? candidate : Path.Combine(folder, candidate);
            // Each candidate is checked once, without retries, so walking all 98 candidates does
            // not cost the retry pauses each time.
            if (!File.Exists(path) && CanBeWrittenNow(path)) return path;
        }

        return target;
    }

    private static string CleanFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid characters are dropped rather than replaced: "a:b.mp3" becomes "ab.mp3".
        string cleaned = new string(name.Where(c => Array.IndexOf(invalid, c) < 0).ToArray());
        // Trimming happens after removal, so a name made only of invalid characters and spaces
        // becomes empty.
        return cleaned.Trim();
    }
}
