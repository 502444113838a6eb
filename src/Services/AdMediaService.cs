/*
 * Keeps the advertisement media: the files live in the ads folder and their order and kind in the
 * ads.json manifest, a JSON array of AdMediaItem. AdMediaForm imports, removes and rotates items;
 * HttpServer lists them and serves their bytes; the second screen plays them in manifest order.
 * Every change rewrites the manifest at once. Rotation turns the image file itself, so every reader
 * sees the turned picture under the same Id and file name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using ScanReceiver.Models;

namespace ScanReceiver.Services;

public sealed class AdMediaService
{
    /// <summary>
    /// Accepted file types with their HTTP content types; the import dialog offers the same list.
    /// </summary>
    private static readonly Dictionary<string, string> ImageTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".png"] = "image/png",
        [".gif"] = "image/gif",
        [".webp"] = "image/webp"
    };
    private static readonly Dictionary<string, string> VideoTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".mp4"] = "video/mp4",
        [".mkv"] = "video/x-matroska",
        [".webm"] = "video/webm",
        [".3gp"] = "video/3gpp",
        [".mov"] = "video/quicktime"
    };
    private readonly string _directory;
    private readonly string _manifestPath;
    private readonly object _syncRoot = new();
    private readonly List<AdMediaItem> _items;

    public AdMediaService(string directory, string manifestPath)
    {
        _directory = directory;
        _manifestPath = manifestPath;
        _items = LoadManifest();
    }

    /// <summary>
    /// Copies in manifest order, so callers cannot change the stored items.
    /// </summary>
    public IReadOnlyList<AdMediaItem> GetItems()
    {
        lock (_syncRoot)
        {
            return _items.Select(Clone).ToArray();
        }
    }

    /// <summary>
    /// Copies each existing file of an accepted type into the ads folder and appends it to the end
    /// of the list, in the order given; other paths are skipped. A name already in the folder gets
    /// a " (2)", " (3)" … suffix instead of overwriting.
    /// </summary>
    public void ImportFiles(IEnumerable<string> paths)
    {
        lock (_syncRoot)
        {
            Directory.CreateDirectory(_directory);
            foreach (var path in paths ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    continue;
                }

                var extension = Path.GetExtension(path);
                var isVideo = VideoTypes.ContainsKey(extension);
                if (!isVideo && !ImageTypes.ContainsKey(extension))
                {
                    continue;
                }

                var fileName = CreateUniqueFileName(Path.GetFileName(path));
                File.Copy(path, Path.Combine(_directory, fileName));
                _items.Add(new AdMediaItem { FileName = fileName, IsVideo = isVideo });
            }

            SaveManifest();
        }
    }

    /// <summary>
    /// Drops the item from the manifest and deletes its file; an unknown id changes nothing.
    /// </summary>
    public void Remove(string id)
    {
        lock (_syncRoot)
        {
            var item = Find(id);
            if (item is null)
            {
                return;
            }

            _items.Remove(item);
            SaveManifest();
            var path = Path.Combine(_directory, item.FileName);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }

    public bool RotateRight(string id) => Rotate(id, RotateFlipType.Rotate90FlipNone);

    public bool RotateLeft(string id) => Rotate(id, RotateFlipType.Rotate270FlipNone);

    /// <summary>
    /// The file of the item with this id; false for an unknown id.
    /// </summary>
    public bool TryGetFilePath(string id, out string path)
    {
        lock (_syncRoot)
        {
            var item = Find(id);
            path = item is null ? string.Empty : Path.Combine(_directory, item.FileName);
            return item is not null;
        }
    }

    /// <summary>
    /// Reads the whole file of the item with this id; false for an unknown id or a missing file.
    /// </summary>
    public bool TryOpenFile(string id, out byte[] bytes, out string contentType)
    {
        bytes = Array.Empty<byte>();
        contentType = string.Empty;
        if (!TryGetFilePath(id, out var path))
        {
            return false;
        }

        var extension = Path.GetExtension(path);
        contentType = VideoTypes.TryGetValue(extension, out var videoType)
            ? videoType
            : ImageTypes.TryGetValue(extension, out var imageType) ? imageType : "application/octet-stream";
        try
        {
            bytes = File.ReadAllBytes(path);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only JPEG and PNG images can be turned: GIF would lose its animation and WebP cannot
    /// be written by System.Drawing. The file is rewritten in its own format; any failure gives
    /// false and leaves the file as it was.
    /// </summary>
    private bool Rotate(string id, RotateFlipType rotation)
    {
        lock (_syncRoot)
        {
            var item = Find(id);
            if (item is null || item.IsVideo)
            {
                return false;
            }

            var format = Path.GetExtension(item.FileName).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => ImageFormat.Jpeg,
                ".png" => ImageFormat.Png,
                _ => null
            };
            if (format is null)
            {
                return false;
            }

            var path = Path.Combine(_directory, item.FileName);
            var tempPath = path + ".tmp";
            try
            {
                using (var image = SignatureImageService.LoadImage(path))
                {
                    image.RotateFlip(rotation);
                    image.Save(tempPath, format);
                }

                File.Delete(path);
                File.Move(tempPath, path);
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or ExternalException)
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }

                return false;
            }
        }
    }

    private AdMediaItem? Find(string id)
    {
        return _items.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    private string CreateUniqueFileName(string fileName)
    {
        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        var candidate = fileName;
        for (var number = 2; File.Exists(Path.Combine(_directory, candidate)); number++)
        {
            candidate = $"{baseName} ({number}){extension}";
        }

        return candidate;
    }

    /// <summary>
    /// A missing or unreadable manifest gives an empty list, replaced on the next change.
    /// </summary>
    private List<AdMediaItem> LoadManifest()
    {
        if (!File.Exists(_manifestPath))
        {
            return new List<AdMediaItem>();
        }

        try
        {
            var items = JsonConvert.DeserializeObject<List<AdMediaItem>>(File.ReadAllText(_manifestPath, Encoding.UTF8));
            return items?.Where(item => item is not null && !string.IsNullOrWhiteSpace(item.FileName)).ToList() ?? new List<AdMediaItem>();
        }
        catch (JsonException)
        {
            return new List<AdMediaItem>();
        }
    }

    /// <summary>
    /// Runs under _syncRoot.
    /// </summary>
    private void SaveManifest()
    {
        var directory = Path.GetDirectoryName(_manifestPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(_manifestPath, JsonConvert.SerializeObject(_items, Formatting.Indented), new UTF8Encoding(false));
    }

    private static AdMediaItem Clone(AdMediaItem item)
    {
        return new AdMediaItem { Id = item.Id, FileName = item.FileName, IsVideo = item.IsVideo };
    }
}
