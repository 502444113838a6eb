/*
 * One advertisement file (image or video) that AdMediaService keeps in its manifest (JSON via
 * Newtonsoft.Json), serves to the handheld and shows on the second screen; AdMediaForm lists it as
 * "视频 - clip.mp4" / "图片 - a.png" and deletes or rotates it by Id.
 */
namespace ScanReceiver.Models;

public sealed class AdMediaItem
{
    /// <summary>
    /// 32 hex digits; a new item gets a fresh one. Delete, rotate and /api/ads/file?id= use it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Bare file name in the ad media folder.
    /// </summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// True for a video, false for an image.
    /// </summary>
    public bool IsVideo { get; set; }
}
