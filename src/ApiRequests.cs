/*
 * The JSON bodies the handheld posts and the ping answer it gets. HttpServer reads the bodies with
 * Newtonsoft.Json (default, case-insensitive property matching) and hands them to
 * ApiRequestProcessor, which checks Token against the configured pairing token first.
 */
namespace ScanReceiver
{
    /// <summary>
    /// Body of POST /api/scan: one scanned code to type on this PC.
    /// </summary>
    public sealed class ScanRequest
    {
        public string Token { get; set; } = string.Empty;

        public string Code { get; set; } = string.Empty;

        /// <summary>
        /// Barcode format reported by the handheld; only logged.
        /// </summary>
        public string Format { get; set; } = string.Empty;

        /// <summary>
        /// Name of the sending device; only logged.
        /// </summary>
        public string DeviceName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Body of POST /api/keypad: one keypad action, with Text for "append".
    /// </summary>
    public sealed class KeypadInputRequest
    {
        public string Token { get; set; } = string.Empty;

        /// <summary>
        /// One of append, backspace, confirm, cancel or esc (trimmed and lower-cased by the caller).
        /// </summary>
        public string Action { get; set; } = string.Empty;

        public string Text { get; set; } = string.Empty;
    }

    /// <summary>
    /// Answer of GET /api/ping, the one request that needs no token; it only shows the receiver
    /// is there.
    /// </summary>
    public sealed class PingResponse
    {
        public bool Success { get; set; } = true;

        public string Message { get; set; } = "pong";
    }
}
