/*
 * The handheld's HTTP API: an HttpListener on the prefixes MainForm builds, one route for each
 * service member the handheld uses (the table in the README). A background thread accepts
 * requests and each one is served on the thread pool, never on the UI thread. Answers are JSON
 * written by Newtonsoft.Json with its default keys, except images and ad files, which go out as
 * bytes. Every route but ping needs the pairing token (token in a JSON body, else the token query
 * parameter or an X-Token header), checked by ApiRequestProcessor; a wrong one answers its 401
 * ApiResult. The status code of an ApiResult is the HTTP status, and an exception in a handler
 * answers 500 with its message while the listener keeps running. Stop closes the listener, which
 * releases the port, and Start opens a new one, so one server can be started again.
 */
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ScanReceiver.Services;

namespace ScanReceiver;

public sealed class HttpServer
{
    private readonly string[] _prefixes;
    private readonly ApiRequestProcessor _processor;
    private readonly WindowMonitorService _windowMonitorService;
    private readonly AdMediaService _adMediaService;
    private readonly KeypadCommandService _keypadCommandService;
    private readonly CashierNoticeService _cashierNoticeService;
    private readonly CouponService _couponService;
    private readonly SignatureCommandService _signatureCommandService;
    private readonly SignatureImageService _signatureImageService;
    /// <summary>
    /// Keyed by "METHOD /path" with the path lower-cased and without a trailing slash.
    /// </summary>
    private readonly Dictionary<string, Func<Request, Reply>> _routes;
    private readonly object _syncRoot = new();
    private HttpListener? _listener;
    private Thread? _acceptThread;

    public HttpServer(
        IEnumerable<string> prefixes,
        ApiRequestProcessor processor,
        WindowMonitorService windowMonitorService,
        AdMediaService adMediaService,
        KeypadCommandService keypadCommandService,
        CashierNoticeService cashierNoticeService,
        CouponService couponService,
        SignatureCommandService signatureCommandService,
        SignatureImageService signatureImageService)
    {
        _prefixes = prefixes.ToArray();
        _processor = processor;
        _windowMonitorService = windowMonitorService;
        _adMediaService = adMediaService;
        _keypadCommandService = keypadCommandService;
        _cashierNoticeService = cashierNoticeService;
        _couponService = couponService;
        _signatureCommandService = signatureCommandService;
        _signatureImageService = signatureImageService;
        _routes = new Dictionary<string, Func<Request, Reply>>(StringComparer.Ordinal)
        {
            ["GET /api/ping"] = _ => Reply.Json(200, _processor.CreatePing()),
            ["POST /api/scan"] = HandleScan,
            ["POST /api/keypad"] = HandleKeypad,
            ["GET /api/keypad/command"] = _ => Reply.Json(200, new { Success = true, OpenRequestId = _keypadCommandService.CurrentOpenRequestId }),
            ["GET /api/signature/command"] = _ => Reply.Json(200, new { Success = true, CancelRequestId = _signatureCommandService.CurrentCancelRequestId }),
            ["POST /api/signature/image"] = HandleSignatureImage,
            ["POST /api/signature/cancel"] = _ =>
            {
                _windowMonitorService.CancelActiveMemberSignature();
                return Reply.Result(200, true, "cancelled");
            },
            ["GET /api/signature/images"] = _ => Reply.Json(200, new { Success = true, Items = _signatureImageService.GetRecentFiles() }),
            ["GET /api/cashier/notice"] = _ =>
            {
                var notice = _cashierNoticeService.GetLatest();
                return Reply.Json(200, notice.HasNotice ? notice : _windowMonitorService.GetActiveMemberSignatureNotice());
            },
            ["POST /api/cashier/ack"] = request => Acknowledge(request, "noticeId", _cashierNoticeService.Acknowledge),
            ["GET /api/cashier/status"] = _ => Reply.Json(200, new { Success = true, Status = _cashierNoticeService.GetDeliveryStatus() }),
            ["GET /api/cashier/debug"] = _ => Reply.Json(200, _cashierNoticeService.GetDebugSnapshot()),
            ["GET /api/cashier/raw"] = _ => Reply.Json(200, _cashierNoticeService.GetRawSnapshot()),
            ["GET /api/cashier/logo"] = _ => _cashierNoticeService.TryLoadLogo(out var bytes, out var contentType, out var version)
                ? Reply.Bytes(bytes, contentType, ("X-Logo-Version", version.ToString()))
                : Reply.Result(404, false, "no logo"),
            ["GET /api/coupon/notice"] = _ => Reply.Json(200, _couponService.GetLatest()),
            ["POST /api/coupon/ack"] = request => Acknowledge(request, "displayId", _couponService.Acknowledge),
            ["GET /api/coupon/status"] = _ => Reply.Json(200, new { Success = true, Status = _couponService.GetDeliveryStatus() }),
            ["GET /api/coupon/asset"] = request => _couponService.TryOpenLatestAsset(request.Param("kind") ?? string.Empty, out var bytes, out var contentType, request.Param("file") ?? string.Empty)
                ? Reply.Bytes(bytes, contentType)
                : Reply.Result(404, false, "asset not found"),
            ["GET /api/window/preview"] = HandleWindowPreview,
            ["GET /api/window/targets"] = _ => Reply.Json(200, new { Success = true, Items = _windowMonitorService.GetSummaries() }),
            ["GET /api/window/debug"] = _ => Reply.Json(200, new { Success = true, Items = _windowMonitorService.GetDebugItems() }),
            ["GET /api/window/debug/raw"] = _ => Reply.Json(200, new { Success = true, Items = _windowMonitorService.GetRawDebugItems() }),
            ["GET /api/window/debug/best"] = _ => Reply.Json(200, _windowMonitorService.GetBestPreviewDebug()),
            ["GET /api/ads"] = _ => Reply.Json(200, new { Success = true, Items = _adMediaService.GetItems() }),
            ["GET /api/ads/file"] = HandleAdFile,
        };
    }

    public bool IsRunning
    {
        get
        {
            lock (_syncRoot)
            {
                return _listener is { IsListening: true };
            }
        }
    }

    /// <summary>
    /// Does nothing while already running. A failure to listen (port in use, no URL reservation)
    /// is thrown as the HttpListenerException MainForm describes to the user.
    /// </summary>
    public void Start()
    {
        lock (_syncRoot)
        {
            if (_listener is { IsListening: true })
            {
                return;
            }

            var listener = new HttpListener();
            foreach (var prefix in _prefixes)
            {
                listener.Prefixes.Add(prefix);
            }

            try
            {
                listener.Start();
            }
            catch
            {
                listener.Close();
                throw;
            }

            _listener = listener;
            _acceptThread = new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "HttpServer" };
            _acceptThread.Start();
        }
    }

    /// <summary>
    /// Closes the listener, which frees the port and ends the accept loop; requests already being
    /// served finish on their own threads.
    /// </summary>
    public void Stop()
    {
        HttpListener? listener;
        Thread? acceptThread;
        lock (_syncRoot)
        {
            listener = _listener;
            acceptThread = _acceptThread;
            _listener = null;
            _acceptThread = null;
        }

        if (listener is null)
        {
            return;
        }

        // Stop before Close: under Mono only Stop clears IsListening, which ends the accept loop.
        try
        {
            listener.Stop();
            listener.Close();
        }
        catch (ObjectDisposedException)
        {
        }

        acceptThread?.Join(TimeSpan.FromSeconds(2));
    }

    private void AcceptLoop(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (Exception ex)
            {
                // Stopping the listener ends the loop; any other failure concerns one connection
                // that broke before its request was read.
                if (ex is ObjectDisposedException || !listener.IsListening)
                {
                    return;
                }

                continue;
            }

            ThreadPool.QueueUserWorkItem(_ => Serve(context));
        }
    }

    private void Serve(HttpListenerContext context)
    {
        Reply reply;
        try
        {
            reply = Dispatch(new Request(context.Request));
        }
        catch (Exception ex)
        {
            reply = Reply.Result(500, false, ex.Message);
        }

        try
        {
            var response = context.Response;
            response.StatusCode = reply.StatusCode;
            response.ContentType = reply.ContentType;
            foreach (var (name, value) in reply.Headers)
            {
                response.AddHeader(name, value);
            }

            response.ContentLength64 = reply.Body.Length;
            response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            response.Close();
        }
        catch (Exception)
        {
            // The handheld went away before the answer was written.
            try
            {
                context.Response.Abort();
            }
            catch (Exception)
            {
            }
        }
    }

    private Reply Dispatch(Request request)
    {
        if (request.JsonError is not null)
        {
            return Reply.Result(400, false, "invalid json: " + request.JsonError);
        }

        var path = (request.Path.TrimEnd('/') is { Length: > 0 } trimmed ? trimmed : "/").ToLowerInvariant();
        var key = request.Method + " " + path;
        if (key != "GET /api/ping")
        {
            var denied = CheckToken(request.Token);
            if (denied is not null)
            {
                return Reply.Json(denied);
            }
        }

        return _routes.TryGetValue(key, out var handler)
            ? handler(request)
            : Reply.Result(404, false, "not found");
    }

    /// <summary>
    /// Uses ApiRequestProcessor's own token check: a scan without a code answers 401 for a blank or
    /// wrong token and 400 otherwise, and types nothing either way. Returns the 401 result, or null
    /// when the token is right.
    /// </summary>
    private ApiResult? CheckToken(string? token)
    {
        var result = _processor.HandleScan(new ScanRequest { Token = token ?? string.Empty, Code = string.Empty });
        return result.StatusCode == 401 ? result : null;
    }

    private Reply HandleScan(Request request)
    {
        var scan = request.Body<ScanRequest>();
        scan.Token = request.Token ?? string.Empty;
        return Reply.Json(_processor.HandleScan(scan));
    }

    private Reply HandleKeypad(Request request)
    {
        var input = request.Body<KeypadInputRequest>();
        input.Token = request.Token ?? string.Empty;
        return Reply.Json(_processor.HandleKeypadInput(input));
    }

    /// <summary>
    /// The body is the image itself. It is saved and logged, and the cashier popup it signs is
    /// completed; the answer's message is the saved file name.
    /// </summary>
    private Reply HandleSignatureImage(Request request)
    {
        var path = _signatureImageService.Save(request.Param("fileName"), request.RawBody);
        _processor.LogSignatureImage(path);
        _windowMonitorService.CompleteActiveMemberSignature();
        return Reply.Result(200, true, Path.GetFileName(path));
    }

    private static Reply Acknowledge(Request request, string idName, Func<long, bool> acknowledge)
    {
        if (!long.TryParse(request.Param(idName), out var id))
        {
            return Reply.Result(400, false, "invalid " + idName);
        }

        return acknowledge(id)
            ? Reply.Result(200, true, "acknowledged")
            : Reply.Result(200, false, "not current");
    }

    /// <summary>
    /// With a ruleId the window of that rule is captured, otherwise the best-matching one; the
    /// X-Rule-Id header names the rule. 404 when no window matches or capturing fails.
    /// </summary>
    private Reply HandleWindowPreview(Request request)
    {
        var ruleId = request.Param("ruleId");
        byte[] bytes;
        bool captured;
        if (string.IsNullOrWhiteSpace(ruleId))
        {
            captured = _windowMonitorService.TryCaptureBestPreview(out bytes, out var rule);
            ruleId = rule?.Id;
        }
        else
        {
            captured = _windowMonitorService.TryCapturePreview(ruleId!, out bytes);
        }

        return captured
            ? Reply.Bytes(bytes, "image/jpeg", ("X-Rule-Id", ruleId ?? string.Empty))
            : Reply.Result(404, false, "no window");
    }

    private Reply HandleAdFile(Request request)
    {
        return _adMediaService.TryOpenFile(request.Param("id") ?? string.Empty, out var bytes, out var contentType)
            ? Reply.Bytes(bytes, contentType)
            : Reply.Result(404, false, "ad not found");
    }

    /// <summary>
    /// What a handler needs from one request. Only a body that starts with "{" is parsed as JSON,
    /// so image uploads never are; its values stand in for query parameters.
    /// </summary>
    private sealed class Request
    {
        private readonly NameValueCollection _query;
        private readonly string? _tokenHeader;
        private readonly JObject? _json;

        public Request(HttpListenerRequest request)
        {
            Method = request.HttpMethod.ToUpperInvariant();
            Path = request.Url?.AbsolutePath ?? "/";
            _query = request.QueryString;
            _tokenHeader = request.Headers["X-Token"];
            using var buffer = new MemoryStream();
            if (request.HasEntityBody)
            {
                request.InputStream.CopyTo(buffer);
            }

            RawBody = buffer.ToArray();
            // Skips a byte-order mark and white space before looking for the brace.
            var start = 0;
            while (start < RawBody.Length && (RawBody[start] is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n' or 0xEF or 0xBB or 0xBF))
            {
                start++;
            }

            if (start < RawBody.Length && RawBody[start] == (byte)'{')
            {
                try
                {
                    _json = JObject.Parse(Encoding.UTF8.GetString(RawBody, start, RawBody.Length - start));
                }
                catch (JsonException ex)
                {
                    JsonError = ex.Message;
                }
            }
        }

        public string Method { get; }

        public string Path { get; }

        public byte[] RawBody { get; }

        /// <summary>
        /// Why a body that looked like JSON could not be parsed; null when it was fine or absent.
        /// </summary>
        public string? JsonError { get; }

        public string? Token => Param("token") ?? _tokenHeader;

        /// <summary>
        /// A value from the JSON body (names compared case-insensitively), else from the query.
        /// </summary>
        public string? Param(string name)
        {
            var value = _json?.GetValue(name, StringComparison.OrdinalIgnoreCase);
            if (value is not null && value.Type != JTokenType.Null)
            {
                return value.Type == JTokenType.String ? value.Value<string>() : value.ToString(Formatting.None);
            }

            return _query[name];
        }

        /// <summary>
        /// The body as T, or a new T when there is no JSON body.
        /// </summary>
        public T Body<T>() where T : class, new() => _json?.ToObject<T>() ?? new T();
    }

    private sealed class Reply
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        private Reply(int statusCode, byte[] body, string contentType, (string Name, string Value)[] headers)
        {
            StatusCode = statusCode;
            Body = body;
            ContentType = contentType;
            Headers = headers;
        }

        public int StatusCode { get; }

        public byte[] Body { get; }

        public string ContentType { get; }

        public (string Name, string Value)[] Headers { get; }

        public static Reply Json(int statusCode, object value) =>
            new(statusCode, Utf8.GetBytes(JsonConvert.SerializeObject(value)), "application/json; charset=utf-8", []);

        public static Reply Json(ApiResult result) => Json(result.StatusCode, result);

        public static Reply Result(int statusCode, bool success, string message) =>
            Json(new ApiResult { StatusCode = statusCode, Success = success, Message = message });

        public static Reply Bytes(byte[] bytes, string contentType, params (string Name, string Value)[] headers) =>
            new(200, bytes, contentType, headers);
    }
}
