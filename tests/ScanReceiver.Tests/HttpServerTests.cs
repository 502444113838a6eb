/*
 * Tests HttpServer route by route group over real HTTP on 127.0.0.1 and a free port, with the real
 * services built as MainForm builds them on a temporary data folder: ping and the token check,
 * scan and keypad input, the keypad/signature commands, signature upload and listing, cashier
 * notices, coupons, window previews and ads, plus a handler error (500, listener keeps running)
 * and Stop releasing the port.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ScanReceiver.Models;
using ScanReceiver.Services;
using Xunit;

namespace ScanReceiver.Tests
{
    /// <summary>
    /// Each test gets a fresh instance of this class, so the constructor builds a new data folder,
    /// a free loopback port and a started server for every test, and Dispose tears them down again.
    /// The service objects are fields and are shared with the server, so a test can set state on a
    /// service directly and then read it back over HTTP, or the other way round. Requests go
    /// through Send, which adds the pairing token as a query parameter unless told not to; SendJson
    /// and PostJson sit on top of it and parse the answer.
    /// </summary>
    public sealed class HttpServerTests : IDisposable
    {
        /// <summary>
        /// The processor's AppConfig and the default token argument of SendJson and Send both use
        /// this value, so a request passes the token check unless a test passes null or a different
        /// value.
        /// </summary>
        private const string Token = "pair-token";
        /// <summary>
        /// The tests write these bytes to disk or upload them, then compare them byte for byte with
        /// what the server stores or returns.
        /// </summary>
        private static readonly byte[] Png = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");

        /// <summary>
        /// The GUID in "N" format gives a folder name unique to this instance, so tests never share
        /// files, and Dispose deletes the folder recursively.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "http-server-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This one client is reused for every request in a test and disposed in Dispose.
        /// </summary>
        private readonly HttpClient _client = new();
        private readonly LogService _log;
        private readonly ApiRequestProcessor _processor;
        private readonly WindowMonitorService _windowMonitor;
        private readonly AdMediaService _ads;
        /// <summary>
        /// The test calls RequestOpen on this same instance and then reads the counter over HTTP,
        /// so the server must be given this object and not a copy of its own.
        /// </summary>
        private readonly KeypadCommandService _keypadCommands = new();
        private readonly CashierNoticeService _cashierNotices;
        private readonly CouponService _coupons;
        private readonly SignatureCommandService _signatureCommands = new();
        private readonly SignatureImageService _signatureImages;
        /// <summary>
        /// The port is chosen once, so a server rebuilt by CreateServer listens on the same URL
        /// that Url builds.
        /// </summary>
        private readonly int _port;
        /// <summary>
        /// This field is not readonly because StopReleasesThePortForARebuiltServer replaces it;
        /// Dispose stops whichever server is current.
        /// </summary>
        private HttpServer _server;

        public HttpServerTests()
        {
            Directory.CreateDirectory(_directory);
            // The scan and signature tests read this log back through Recent to check what the
            // handlers recorded.
            _log = new LogService(Path.Combine(_directory, "logs", "scan.log"), 30);
            // The processor checks incoming tokens against Token, and SuccessSound is off so scans
            // play no sound.
            _processor = new ApiRequestProcessor(new AppConfig { Token = Token, SuccessSound = false }, new ScanCodeInputWriter(), _log, new SoundService());
            _windowMonitor = new WindowMonitorService(new WindowTargetStore(Path.Combine(_directory, "window-targets.json")));
            _ads = new AdMediaService(Path.Combine(_directory, "ads"), Path.Combine(_directory, "ads.json"));
            _cashierNotices = new CashierNoticeService(_log);
            _coupons = new CouponService(Path.Combine(_directory, "coupons.json"), Path.Combine(_directory, "coupon-assets"));
            _signatureImages = new SignatureImageService(Path.Combine(_directory, "member-signatures"));
            // Binding to port 0 makes the OS pick a free port; the probe is stopped at once so
            // that HttpServer can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The server is started here, so every test begins with a listener already running.
            _server = CreateServer();
            _server.Start();
        }

        public void Dispose()
        {
            // The server is stopped first, so it no longer dispatches requests into services that
            // are about to be disposed or into a folder that is about to be deleted.
            _server.Stop();
            _client.Dispose();
            // Of the services built here, _cashierNotices is the only one this method disposes.
            _cashierNotices.Dispose();
            Directory.Delete(_directory, true);
        }

        [Fact]
        public async Task PingNeedsNoTokenAndEveryOtherRouteChecksIt()
        {
            // With token null, Send adds no query parameter, so a 200 here shows that ping does
            // not check the token.
            var (status, ping) = await SendJson(HttpMethod.Get, "/api/ping", token: null);
            Assert.Equal(200, status);
            Assert.True((bool)ping["Success"]);

            (status, var denied) = await SendJson(HttpMethod.Get, "/api/keypad/command", token: null);
            Assert.Equal(401, status);
            Assert.Equal("invalid token", (string)denied["Message"]);

            // No query token is sent here, only a wrong X-Token header, and the route still
            // answers 401.
            var request = new HttpRequestMessage(HttpMethod.Get, Url("/api/coupon/status"));
            request.Headers.Add("X-Token", "wrong");
            Assert.Equal(HttpStatusCode.Unauthorized, (await _client.SendAsync(request)).StatusCode);
            // An unknown route answers 404 even with a valid token, and the answer body must be
            // JSON because SendJson parses it.
            Assert.Equal(404, (await SendJson(HttpMethod.Get, "/api/nothing")).Status);
        }

        [Fact]
        public async Task ScanAndKeypadInputGoThroughTheProcessor()
        {
            // PostJson sends no query token, so the token inside the JSON body is what passes the
            // check; the handler logs the code with status "received".
            Assert.Equal(200, (await PostJson("/api/scan", new { token = Token, code = "6901234567892", deviceName = "PDA" })).Status);
            Assert.Contains(_log.Recent, record => record.Code == "6901234567892" && record.Status == "received");
            // A code made only of whitespace is rejected with 400.
            Assert.Equal(400, (await PostJson("/api/scan", new { token = Token, code = " " })).Status);
            // A wrong token in the body gives 401, because no query token is there to pass the
            // check instead.
            Assert.Equal(401, (await PostJson("/api/scan", new { token = "wrong", code = "1" })).Status);

            // The append action and then the confirm action are both accepted.
            Assert.Equal(200, (await PostJson("/api/keypad", new { token = Token, action = "append", text = "12" })).Status);
            Assert.Equal(200, (await PostJson("/api/keypad", new { token = Token, action = "confirm" })).Status);
            // An action name the handler does not know gives 400.
            Assert.Equal(400, (await PostJson("/api/keypad", new { token = Token, action = "jump" })).Status);
            // The JSON body is cut off and no token is sent, and the answer is still 400, not 500.
            Assert.Equal(400, (await Send(HttpMethod.Post, "/api/keypad", new StringContent("{\"token\":"), null)).Status);
        }

        [Fact]
        public async Task CommandsReportTheRequestCounters()
        {
            // The counters start from zero in each fresh service, so one open request should read
            // back as 1 and two cancel requests as 2.
            _keypadCommands.RequestOpen();
            _signatureCommands.RequestCancel();
            _signatureCommands.RequestCancel();
            // Newtonsoft parses JSON integers as Int64, so the value is cast to long before it is
            // compared.
            Assert.Equal(1, (long)(await SendJson(HttpMethod.Get, "/api/keypad/command")).Json["OpenRequestId"]);
            Assert.Equal(2, (long)(await SendJson(HttpMethod.Get, "/api/signature/command")).Json["CancelRequestId"]);
            Assert.Equal(200, (await SendJson(HttpMethod.Post, "/api/signature/cancel")).Status);
        }

        [Fact]
        public async Task UploadedSignatureIsSavedLoggedAndListedAndAnEmptyOneFailsWithoutStoppingTheServer()
        {
            // The path already holds "?fileName=", so Send joins the token with "&".
            var (status, body) = await Send(HttpMethod.Post, "/api/signature/image?fileName=sig-1.png", new ByteArrayContent(Png));
            Assert.Equal(200, status);
            // The upload is stored under member-signatures with the name given in the query.
            var path = Path.Combine(_directory, "member-signatures", "sig-1.png");
            Assert.Equal(Png, File.ReadAllBytes(path));
            // The log record stores the saved file's full path in its Code field.
            Assert.Contains(_log.Recent, record => record.Code == path && record.Status == "signature-saved");
            // The listing returns full paths, and exactly one is expected after one upload.
            Assert.Equal(path, (string)(await SendJson(HttpMethod.Get, "/api/signature/images")).Json["Items"].Single());

            (status, body) = await Send(HttpMethod.Post, "/api/signature/image", new ByteArrayContent(Array.Empty<byte>()));
            Assert.Equal(500, status);
            Assert.Equal("签名图片为空。", (string)JObject.Parse(Encoding.UTF8.GetString(body))["Message"]);
            // A ping after the 500 shows the listener still serves requests.
            Assert.Equal(200, (await SendJson(HttpMethod.Get, "/api/ping")).Status);
        }

        [Fact]
        public async Task CashierRoutesAnswerFromTheNoticeService()
        {
            // No notice and member signatures off: the window monitor's fallback answers, empty.
            var notice = (await SendJson(HttpMethod.Get, "/api/cashier/notice")).Json;
            Assert.True((bool)notice["Success"]);
            Assert.False((bool)notice["HasNotice"]);
            // Acknowledging a notice id that does not exist still answers with JSON, with Success
            // set to false.
            Assert.False((bool)(await SendJson(HttpMethod.Post, "/api/cashier/ack?noticeId=7")).Json["Success"]);
            // Leaving out noticeId makes the request invalid, and it is refused with 400.
            Assert.Equal(400, (await SendJson(HttpMethod.Post, "/api/cashier/ack")).Status);
            Assert.Equal("none", (string)(await SendJson(HttpMethod.Get, "/api/cashier/status")).Json["Status"]);
            Assert.True((bool)(await SendJson(HttpMethod.Get, "/api/cashier/debug")).Json["Success"]);
            Assert.Equal(200, (await SendJson(HttpMethod.Get, "/api/cashier/raw")).Status);
            // No logo has been configured yet, so the logo route answers 404.
            Assert.Equal(404, (await SendJson(HttpMethod.Get, "/api/cashier/logo")).Status);

            var logoPath = Path.Combine(_directory, "logo.png");
            File.WriteAllBytes(logoPath, Png);
            // The last argument is the logo path written above; after this call the logo route
            // serves that file's bytes unchanged.
            _cashierNotices.UpdateOptions(true, false, false, false, "none", false, "小店", string.Empty, logoPath);
            var (status, logo) = await Send(HttpMethod.Get, "/api/cashier/logo", null);
            Assert.Equal(200, status);
            Assert.Equal(Png, logo);
        }

        [Fact]
        public async Task CouponIsPolledUntilAcknowledgedAndItsAssetIsServed()
        {
            // CouponService was built with the coupon-assets folder, and the campaign names its QR
            // image only by a file name inside that folder.
            Directory.CreateDirectory(Path.Combine(_directory, "coupon-assets"));
            File.WriteAllBytes(Path.Combine(_directory, "coupon-assets", "qr.png"), Png);
            // The campaign is manual, so it reaches the notice route only through
            // PublishManualCampaign.
            _coupons.Upsert(new CouponCampaign { Id = "c1", Name = "满减", DispatchMode = "manual", QrImageFileName = "qr.png" });
            Assert.True(_coupons.PublishManualCampaign("c1"));

            // This notice's DisplayId is sent back later in the acknowledgement.
            var notice = (await SendJson(HttpMethod.Get, "/api/coupon/notice")).Json;
            Assert.True((bool)notice["HasNotice"]);
            Assert.Equal("pending", (string)(await SendJson(HttpMethod.Get, "/api/coupon/status")).Json["Status"]);
            // With kind=qr the route serves the QR file's bytes.
            Assert.Equal(Png, (await Send(HttpMethod.Get, "/api/coupon/asset?kind=qr", null)).Body);
            // The campaign has no audio asset, so kind=audio answers 404.
            Assert.Equal(404, (await SendJson(HttpMethod.Get, "/api/coupon/asset?kind=audio")).Status);

            // The acknowledgement carries the token in its JSON body; after it, the status reads
            // "acknowledged" and the notice route reports no notice.
            Assert.True((bool)(await PostJson("/api/coupon/ack", new { token = Token, displayId = (long)notice["DisplayId"] })).Json["Success"]);
            Assert.Equal("acknowledged", (string)(await SendJson(HttpMethod.Get, "/api/coupon/status")).Json["Status"]);
            Assert.False((bool)(await SendJson(HttpMethod.Get, "/api/coupon/notice")).Json["HasNotice"]);
        }

        [Fact]
        public async Task WindowRoutesAnswerWithoutRules()
        {
            // window-targets.json has never been written, so the target list is empty.
            Assert.Empty((JArray)(await SendJson(HttpMethod.Get, "/api/window/targets")).Json["Items"]);
            // Both a missing ruleId and an unknown ruleId give 404.
            Assert.Equal(404, (await SendJson(HttpMethod.Get, "/api/window/preview")).Status);
            Assert.Equal(404, (await SendJson(HttpMethod.Get, "/api/window/preview?ruleId=missing")).Status);
            Assert.False((bool)(await SendJson(HttpMethod.Get, "/api/window/debug/best")).Json["Matched"]);
            // Only the type of Items is checked here, not how many items it holds.
            Assert.IsType<JArray>((await SendJson(HttpMethod.Get, "/api/window/debug")).Json["Items"]);
        }

        [Fact]
        public async Task ImportedAdsAreListedAndDownloadable()
        {
            var source = Path.Combine(_directory, "poster.png");
            File.WriteAllBytes(source, Png);
            // The test then expects exactly one listed ad, and downloads it by the Id the listing
            // gives.
            _ads.ImportFiles(new[] { source });

            var item = (await SendJson(HttpMethod.Get, "/api/ads")).Json["Items"].Single();
            var (status, bytes) = await Send(HttpMethod.Get, "/api/ads/file?id=" + (string)item["Id"], null);
            Assert.Equal(200, status);
            Assert.Equal(Png, bytes);
            // An unknown id answers 404.
            Assert.Equal(404, (await SendJson(HttpMethod.Get, "/api/ads/file?id=missing")).Status);
        }

        [Fact]
        public async Task StopReleasesThePortForARebuiltServer()
        {
            // Once the server is stopped nothing listens on the port, so the client's connection
            // fails with an HttpRequestException.
            _server.Stop();
            Assert.False(_server.IsRunning);
            await Assert.ThrowsAnyAsync<HttpRequestException>(() => _client.GetAsync(Url("/api/ping")));

            // The new server binds the same port, so it can start and answer only if Stop released
            // the port.
            _server = CreateServer();
            _server.Start();
            Assert.True(_server.IsRunning);
            Assert.Equal(200, (await SendJson(HttpMethod.Get, "/api/ping")).Status);
        }

        /// <summary>
        /// The server is built from the shared service fields, so a rebuilt server sees the same
        /// counters, coupons and files, and it listens on a single loopback prefix.
        /// </summary>
        private HttpServer CreateServer() => new(
            new[] { $"http://127.0.0.1:{_port}/" },
            _processor,
            _windowMonitor,
            _ads,
            _keypadCommands,
            _cashierNotices,
            _coupons,
            _signatureCommands,
            _signatureImages);

        private string Url(string pathAndQuery) => $"http://127.0.0.1:{_port}{pathAndQuery}";

        /// <summary>
        /// The token is set to null, so a request made through PostJson carries the token only
        /// inside the serialized body.
        /// </summary>
        private Task<(int Status, JObject Json)> PostJson(string path, object body) =>
            SendJson(HttpMethod.Post, path, Newtonsoft.Json.JsonConvert.SerializeObject(body), null);

        /// <summary>
        /// Sends with the token as a query parameter (unless null) and parses the JSON answer.
        /// </summary>
        private async Task<(int Status, JObject Json)> SendJson(HttpMethod method, string path, string? body = null, string? token = Token)
        {
            // A request gets content only when a body is given, sent as UTF-8 JSON; the answer is
            // always parsed as a JObject, so SendJson only suits routes that answer JSON.
            var (status, bytes) = await Send(method, path, body is null ? null : new StringContent(body, Encoding.UTF8, "application/json"), token);
            return (status, JObject.Parse(Encoding.UTF8.GetString(bytes)));
        }

        private async Task<(int Status, byte[] Body)> Send(HttpMethod method, string path, HttpContent? content, string? token = Token)
        {
            // For example, "/api/cashier/ack?noticeId=7" becomes
            // "...?noticeId=7&token=pair-token", and "/api/ping" becomes
            // "/api/ping?token=pair-token".
            var url = Url(path);
            if (token is not null)
            {
                url += (path.Contains('?') ? "&" : "?") + "token=" + token;
            }

            // The status code is returned without being checked, so tests can assert on 4xx and
            // 5xx answers; the response is disposed once its body has been read.
            using var response = await _client.SendAsync(new HttpRequestMessage(method, url) { Content = content });
            return ((int)response.StatusCode, await response.Content.ReadAsByteArrayAsync());
        }
    }
}
