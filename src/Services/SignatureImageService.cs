/*
 * Stores signature images in a folder that can change at run time and reads them back. The folder
 * is read under a lock once per call and falls back to the default when blank. Names are cut to a
 * bare file name with a supported extension, and listing returns supported images, newest first.
 */
using System.Drawing;

namespace ScanReceiver.Services;

public sealed class SignatureImageService
{
    private readonly string _defaultDirectory;
    private readonly object _syncRoot = new();
    private string _saveDirectory;

    public SignatureImageService(string defaultDirectory)
    {
        _defaultDirectory = defaultDirectory;
        _saveDirectory = defaultDirectory;
    }

    public void UpdateSaveDirectory(string? saveDirectory)
    {
        lock (_syncRoot)
        {
            // A blank value restores the default instead of leaving an empty path.
            _saveDirectory = string.IsNullOrWhiteSpace(saveDirectory) ? _defaultDirectory : saveDirectory.Trim();
        }
    }

    public string Save(string? fileName, byte[] bytes)
    {
        // Empty content is refused before any folder is created.
        if (bytes is null || bytes.Length == 0)
        {
            throw new InvalidOperationException("签名图片为空。");
        }

        string saveDirectory;
        lock (_syncRoot)
        {
            saveDirectory = string.IsNullOrWhiteSpace(_saveDirectory) ? _defaultDirectory : _saveDirectory;
        }

        Directory.CreateDirectory(saveDirectory);
        var safeName = NormalizeFileName(fileName);
        var path = Path.Combine(saveDirectory, safeName);
        // A file with the same name is overwritten.
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public string[] GetRecentFiles(int maxCount = 100)
    {
        string saveDirectory;
        lock (_syncRoot)
        {
            saveDirectory = string.IsNullOrWhiteSpace(_saveDirectory) ? _defaultDirectory : _saveDirectory;
        }

        if (!Directory.Exists(saveDirectory))
        {
            return Array.Empty<string>();
        }

        // Files are ordered newest first by last write time, and at least one is kept even when
        // maxCount is zero or negative.
        return Directory.EnumerateFiles(saveDirectory)
            .Where(IsSupportedImageFile)
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .Take(Math.Max(1, maxCount))
            .Select(file => file.FullName)
            .ToArray();
    }

    public static bool IsSupportedImageFile(string path)
    {
        var extension = Path.GetExtension(path ?? string.Empty);
        return string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(extension, ".webp", StringComparison.OrdinalIgnoreCase);
    }

    public static Bitmap LoadImage(string path)
    {
        // FileShare.ReadWrite lets the file be read while another handle still has it open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var image = Image.FromStream(stream);
        // The copy lets the stream close, since an image from Image.FromStream needs its stream
        // open for its whole life.
        return new Bitmap(image);
    }

    private static string NormalizeFileName(string? fileName)
    {
        // GetFileName drops any folder part, and a blank name becomes a time-based PNG name.
        var value = string.IsNullOrWhiteSpace(fileName) ? $"{DateTime.Now:HHmmss}_member.png" : Path.GetFileName(fileName.Trim());
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalid, '_');
        }

        // Names without a supported extension get .png appended, so "sig.bmp" becomes
        // "sig.bmp.png".
        if (!value.EndsWith(".png", StringComparison.OrdinalIgnoreCase) &&
            !value.EndsWith(".webp", StringComparison.OrdinalIgnoreCase) &&
            !value.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) &&
            !value.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
        {
            value += ".png";
        }

        return string.IsNullOrWhiteSpace(value) || value.All(ch => ch == '.')
            ? $"{DateTime.Now:HHmmss}_member.png"
            : value;
    }
}
