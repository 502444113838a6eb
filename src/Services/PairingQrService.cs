/*
 * Draws the pairing QR code shown on the main window: the PairingPayload (host, port, token and
 * machine name) serialized as compact JSON and encoded with QRCoder, black on white.
 */
using System.Drawing;
using Newtonsoft.Json;
using QRCoder;

namespace ScanReceiver.Services;

public sealed class PairingQrService
{
    /// <summary>
    /// Size of one QR module in pixels; the picture box scales the image to fit.
    /// </summary>
    private const int PixelsPerModule = 8;

    /// <summary>
    /// The caller owns and disposes the returned bitmap. Text is encoded as UTF-8 so a Chinese
    /// machine name survives.
    /// </summary>
    public Bitmap CreateBitmap(string host, int port, string token, string machineName)
    {
        var payload = new PairingPayload
        {
            Host = host ?? string.Empty,
            Port = port,
            Token = token ?? string.Empty,
            Name = machineName ?? string.Empty
        };
        var json = JsonConvert.SerializeObject(payload, Formatting.None);
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(json, QRCodeGenerator.ECCLevel.M, forceUtf8: true);
        using var code = new QRCode(data);
        return code.GetGraphic(PixelsPerModule, Color.Black, Color.White, true);
    }
}
