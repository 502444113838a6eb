/*
 * Finds the on-screen window that best fits one of the saved window rules, captures it as a JPEG
 * for mirroring, and runs the member-signature popup lifecycle. Rules are loaded once from
 * WindowTargetStore into a lock-guarded list, and GetRules hands out normalized clones so the
 * shared list is never exposed. Matching enumerates top-level windows, wraps each in a
 * CandidateWindowSnapshot and scores it against every rule, then applies a minimum score that
 * depends on the rule kind. TryCaptureBestPreview tries a QR-titled priority window first, then
 * two short-lived caches, then a full search. For signatures, GetActiveMemberSignatureNotice
 * records the offered popup, and CompleteActiveMemberSignature or CancelActiveMemberSignature then
 * marks it completed or dismissed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Forms;
using ScanReceiver.Models;

namespace ScanReceiver.Services
{
    /// <summary>
    /// Holds four separate groups of state, each with its own lock: rules plus options (_sync), the
    /// projection cache, completed signature keys, and the active/dismissed signature window.
    /// Window enumeration always runs outside these locks on copied data.
    /// </summary>
    public sealed class WindowMonitorService
    {
        /// <summary>
        /// Read once in the constructor; after that it is only written, with the whole rule list,
        /// by SaveRule and RemoveRule.
        /// </summary>
        private readonly WindowTargetStore _store;
        /// <summary>
        /// Guards _rules and the five member-signature option fields; callers copy values out under
        /// the lock and work on the copies.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Guards only the swap of the _projectionCache reference. A published cache object is
        /// never mutated afterwards, so readers copy the reference under the lock and inspect it
        /// without holding it.
        /// </summary>
        private readonly object _projectionCacheSync = new object();
        private ProjectionPreviewCache _projectionCache = ProjectionPreviewCache.Empty;
        /// <summary>
        /// Kept lowercase because BuildTitleSignature lowercases the title before filtering; a
        /// token equal to one of these is dropped from the signature.
        /// </summary>
        private static readonly string[] TitleNoiseTokens = new[]
        {
            "windows", "microsoft", "window", "dialog", "prompt"
        };
        /// <summary>
        /// Any of these (prompt, payment, recharge, checkout, spending, balance, member, amount
        /// paid) anywhere in a candidate title adds 20 points in ScoreCandidateForRule.
        /// </summary>
        private static readonly string[] BusinessPopupKeywords = new[]
        {
            "提示", "支付", "充值", "结账", "消费", "余额", "会员", "实付"
        };
        /// <summary>
        /// Each entry is used as a line signature by IsOrderedLineMatch. The first one therefore
        /// needs a line containing 手动查询 followed later by a line containing 支付结果; a single line
        /// holding both also fails, because each candidate line can satisfy only one expected line.
        /// </summary>
        private static readonly string[] PaymentWindowLineAnchors = new[]
        {
            "手动查询\n支付结果",
            "扫一扫向商家付款",
            "请出示付款码"
        };
        /// <summary>
        /// These are counted as plain substrings of a candidate's line signature, not as ordered
        /// lines; IsRechargeCandidateWindow needs at least three of them.
        /// </summary>
        private static readonly string[] RechargeWindowLineAnchors = new[]
        {
            "卡号",
            "充值",
            "赠送",
            "欠款",
            "确认",
            "确定"
        };
        /// <summary>
        /// The label must start the text or a line, after optional whitespace. For example
        /// "余额：¥120.50" yields "120.50", while "消费后余额 80" does not match because other text
        /// precedes 余额 on that line. At most two decimals are captured, so "120.505" yields
        /// "120.50".
        /// </summary>
        private static readonly Regex BalanceAmountRegex = new Regex(
            @"(?:^|\n)\s*(?:余额)\s*[:：]?\s*[¥￥]?\s*(?<value>\d+(?:\.\d{1,2})?)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Not anchored, so the first occurrence anywhere wins; "优惠：3.5" yields "3.5" and "优惠金额
        /// ¥10" yields "10".
        /// </summary>
        private static readonly Regex DiscountAmountRegex = new Regex(
            @"(?:优惠金额|优惠)\s*[:：]?\s*[¥￥]?\s*(?<value>\d+(?:\.\d{1,2})?)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Same shape as the discount pattern; "实收金额：88" yields "88". Only the first match is used.
        /// </summary>
        private static readonly Regex PaidAmountRegex = new Regex(
            @"(?:实付金额|实付|实收金额)\s*[:：]?\s*[¥￥]?\s*(?<value>\d+(?:\.\d{1,2})?)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Replaced or edited only under _sync and never returned directly; GetRules clones each
        /// entry.
        /// </summary>
        private List<WindowMonitorRule> _rules;
        /// <summary>
        /// These five options are written together by UpdateMemberSignatureOptions and read
        /// together under _sync by GetActiveMemberSignatureNotice, so one notice never mixes old
        /// and new settings.
        /// </summary>
        private bool _memberSignatureEnabled;
        private bool _memberConsumptionConfirmOnly;
        private bool _signaturePhotoEnabled = true;
        private string _shopName = string.Empty;
        /// <summary>
        /// Holds only "none" or "standard"; UpdateMemberSignatureOptions maps every other input to
        /// "none".
        /// </summary>
        private string _signatureImageCompressionMode = "none";
        private readonly object _completedSignatureSync = new object();
        /// <summary>
        /// Maps a signature key to the UTC time it was completed. Entries older than
        /// CompletedSignatureKeyLifetime are purged lazily whenever a key is checked or marked.
        /// Ordinal comparison matches the ordinal key comparisons used elsewhere.
        /// </summary>
        private readonly Dictionary<string, DateTime> _completedSignatureKeys = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// A key completed 1 hour 59 minutes ago still suppresses the notice; after 2 hours the
        /// next check purges it and the same popup content can be offered again.
        /// </summary>
        private static readonly TimeSpan CompletedSignatureKeyLifetime = TimeSpan.FromHours(2);
        /// <summary>
        /// A preview captured less than 220 ms ago is returned as is; at 230 ms
        /// TryCaptureBestPreview moves on to recapturing.
        /// </summary>
        private static readonly TimeSpan ProjectionByteCacheLifetime = TimeSpan.FromMilliseconds(220);
        /// <summary>
        /// A matched handle younger than 700 ms is recaptured without re-enumerating windows. Each
        /// successful recapture resets WindowMatchedAtUtc through UpdateProjectionCache, so a
        /// handle polled more often than every 700 ms keeps being reused until a check or capture
        /// fails.
        /// </summary>
        private static readonly TimeSpan ProjectionHandleReuseLifetime = TimeSpan.FromMilliseconds(700);
        /// <summary>
        /// Longer side of a projection JPEG in pixels; smaller captures are not scaled up.
        /// </summary>
        private const int ProjectionPreviewMaxSide = 1280;
        /// <summary>
        /// Quality on the 0–100 scale of the JPEG encoder parameter; it is used only when a JPEG
        /// encoder is found.
        /// </summary>
        private const long ProjectionPreviewJpegQuality = 78;
        private readonly object _activeSignatureWindowSync = new object();
        /// <summary>
        /// The window handle and signature key last offered by GetActiveMemberSignatureNotice. This
        /// pair and the dismissed pair are guarded by _activeSignatureWindowSync.
        /// </summary>
        private IntPtr _activeSignatureWindowHandle = IntPtr.Zero;
        private string _activeSignatureKey = string.Empty;
        /// <summary>
        /// Set by CancelActiveMemberSignature. Notices are suppressed only while both the same
        /// handle and the same key are seen again.
        /// </summary>
        private IntPtr _dismissedSignatureWindowHandle = IntPtr.Zero;
        private string _dismissedSignatureKey = string.Empty;

        /// <summary>
        /// The loaded rules are stored as they come and are normalized later by CloneRule whenever
        /// GetRules runs; the store is not read again.
        /// </summary>
        public WindowMonitorService(WindowTargetStore store)
        {
            _store = store;
            _rules = _store.Load().ToList();
        }

        /// <summary>
        /// Every returned rule is a fresh normalized clone, so derived fields missing in stored
        /// rules are filled in, and a caller editing the result never changes _rules.
        /// </summary>
        public IReadOnlyList<WindowMonitorRule> GetRules()
        {
            lock (_sync)
            {
                return _rules.Select(CloneRule).ToArray();
            }
        }

        /// <summary>
        /// Runs a full top-level window enumeration for each rule, so the cost grows with rules
        /// times windows. Matched is true when TryFindWindowWithScore found a window that reaches
        /// the rule's minimum score.
        /// </summary>
        public IReadOnlyList<WindowTargetSummary> GetSummaries()
        {
            return GetRules().Select(rule =>
            {
                var match = TryFindWindowWithScore(rule, out var hwnd);
                return new WindowTargetSummary
                {
                    Id = rule.Id,
                    Title = rule.Title,
                    TitleSignature = string.IsNullOrWhiteSpace(rule.TitleSignature) ? BuildTitleSignature(rule.Title) : rule.TitleSignature,
                    ClassName = rule.ClassName,
                    ProcessName = rule.ProcessName,
                    ExePath = rule.ExePath,
                    Matched = match != null
                };
            }).ToArray();
        }

        /// <summary>
        /// The shop name is trimmed and null becomes empty. The compression mode becomes "standard"
        /// only for a case-insensitive "standard"; null or any other text becomes "none". Changes
        /// apply from the next GetActiveMemberSignatureNotice.
        /// </summary>
        public void UpdateMemberSignatureOptions(bool enabled, bool confirmConsumptionOnly, string shopName, string signatureImageCompressionMode, bool signaturePhotoEnabled)
        {
            lock (_sync)
            {
                _memberSignatureEnabled = enabled;
                _memberConsumptionConfirmOnly = confirmConsumptionOnly;
                _signaturePhotoEnabled = signaturePhotoEnabled;
                _shopName = (shopName ?? string.Empty).Trim();
                _signatureImageCompressionMode = string.Equals(signatureImageCompressionMode, "standard", StringComparison.OrdinalIgnoreCase)
                    ? "standard"
                    : "none";
            }
        }

        /// <summary>
        /// Blocks the calling UI thread for up to 15 seconds, pumping messages with DoEvents and
        /// polling the mouse about every 25 ms, so the instruction popup stays responsive while the
        /// user clicks the target window.
        /// </summary>
        public WindowMonitorRule PickRuleFromNextClick(IWin32Window owner)
        {
            using var popup = new WindowPickInstructionForm();
            popup.Show(owner);
            popup.BringToFront();

            var popupHandle = popup.Handle;
            var ownerHandle = owner?.Handle ?? IntPtr.Zero;
            var start = DateTime.UtcNow;
            var leftButtonWasDown = false;
            var selectedWindow = IntPtr.Zero;

            while ((DateTime.UtcNow - start).TotalSeconds < 15)
            {
                Application.DoEvents();
                Thread.Sleep(25);
                // Virtual key 0x01 is the left mouse button, and the 0x8000 bit of
                // GetAsyncKeyState means it is down now. Comparing with leftButtonWasDown reacts
                // only to an up-to-down change, so holding the button fires once, not on every 25
                // ms poll.
                var leftButtonDown = (NativeMethods.GetAsyncKeyState(0x01) & 0x8000) != 0;
                if (leftButtonDown && !leftButtonWasDown)
                {
                    var point = new NativeMethods.POINT
                    {
                        X = Cursor.Position.X,
                        Y = Cursor.Position.Y
                    };
                    selectedWindow = NativeMethods.WindowFromPoint(point);
                    // GA_ROOT climbs from the control under the cursor to its top-level window, so
                    // the rule describes the whole popup rather than a button or label inside it.
                    selectedWindow = NativeMethods.GetAncestor(selectedWindow, NativeMethods.GA_ROOT);
                    // Clicks on the instruction popup or the owner form don't end the loop and
                    // don't count as a choice; only another top-level window does.
                    if (selectedWindow != IntPtr.Zero && selectedWindow != popupHandle && selectedWindow != ownerHandle)
                    {
                        break;
                    }

                    selectedWindow = IntPtr.Zero;
                }

                leftButtonWasDown = leftButtonDown;
            }

            popup.Close();

            // When no click on another window was seen within 15 seconds, selectedWindow is zero
            // and no rule is built.
            if (selectedWindow == IntPtr.Zero)
            {
                return null;
            }

            return CreateRuleFromWindow(selectedWindow);
        }

        /// <summary>
        /// Upsert by Id, compared case-insensitively. A clone is stored so later edits by the
        /// caller don't leak into _rules, and the whole list is persisted under the lock. A null
        /// rule or blank Id is ignored.
        /// </summary>
        public void SaveRule(WindowMonitorRule rule)
        {
            if (rule == null || string.IsNullOrWhiteSpace(rule.Id))
            {
                return;
            }

            lock (_sync)
            {
                _rules.RemoveAll(item => string.Equals(item.Id, rule.Id, StringComparison.OrdinalIgnoreCase));
                _rules.Add(CloneRule(rule));
                _store.Save(_rules);
            }
            // Clearing after any rule change stops TryCaptureBestPreview from reusing a handle and
            // rule matched under the old rule set.
            ClearProjectionCache();
        }

        /// <summary>
        /// An unknown id leaves the list unchanged, but the list is still written back to the store
        /// and the cache still cleared.
        /// </summary>
        public void RemoveRule(string id)
        {
            lock (_sync)
            {
                _rules.RemoveAll(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
                _store.Save(_rules);
            }

            ClearProjectionCache();
        }

        /// <summary>
        /// Produces a full-resolution JPEG with the default encoder quality through CaptureWindow,
        /// whose desktop-copy fallbacks are enabled. It neither reads nor updates the projection
        /// cache. Returns false for an unknown rule id, when no window reaches the rule's minimum
        /// score, or when every capture method fails.
        /// </summary>
        public bool TryCapturePreview(string ruleId, out byte[] bytes)
        {
            bytes = Array.Empty<byte>();
            var rule = GetRules().FirstOrDefault(item => string.Equals(item.Id, ruleId, StringComparison.OrdinalIgnoreCase));
            if (rule == null)
            {
                return false;
            }

            if (TryFindWindowWithScore(rule, out var hwnd) is null)
            {
                return false;
            }

            using var bitmap = CaptureWindow(hwnd);
            if (bitmap == null)
            {
                return false;
            }

            using var ms = new MemoryStream();
            bitmap.Save(ms, ImageFormat.Jpeg);
            bytes = ms.ToArray();
            return true;
        }

        /// <summary>
        /// Tries cheaper sources in a fixed order. The priority search runs first on every call,
        /// before both caches, so a window titled exactly 二维码 (QR code) from a rule's program takes
        /// over the projection at once. Then comes the 220 ms byte cache, then the 700 ms handle
        /// cache, then a full scored search.
        /// </summary>
        public bool TryCaptureBestPreview(out byte[] bytes, out WindowMonitorRule matchedRule)
        {
            bytes = Array.Empty<byte>();
            matchedRule = null;

            if (TryFindPriorityProjectionWindow(out var priorityRule, out var priorityHwnd)
                && priorityRule != null
                && TryCaptureAndCacheProjection(priorityHwnd, priorityRule, out bytes))
            {
                matchedRule = priorityRule;
                return true;
            }

            // 短时间内反复调用时复用最近一次截图结果。
            if (TryGetFreshCachedProjectionPreview(out bytes, out matchedRule))
            {
                return true;
            }

            // 保留窗口命中缓存，降低连续调用时重复枚举和语义匹配的成本。
            if (TryCaptureFromCachedProjectionWindow(out bytes, out matchedRule))
            {
                return true;
            }

            // On a full-search miss the cache is cleared, so no later call can reuse a handle from
            // before the miss.
            if (!TryFindBestMatchedWindow(out var resolvedRule, out var hwnd) || resolvedRule == null)
            {
                ClearProjectionCache();
                return false;
            }

            matchedRule = resolvedRule;
            return TryCaptureAndCacheProjection(hwnd, resolvedRule, out bytes);
        }

        /// <summary>
        /// The returned byte array is the cached array itself, while the rule is cloned. Example: a
        /// capture at t=0 is returned to a call at t=150 ms; a call at t=230 ms gets false.
        /// </summary>
        private bool TryGetFreshCachedProjectionPreview(out byte[] bytes, out WindowMonitorRule matchedRule)
        {
            bytes = Array.Empty<byte>();
            matchedRule = null;

            ProjectionPreviewCache cache;
            lock (_projectionCacheSync)
            {
                cache = _projectionCache;
            }

            if (!cache.HasPreview || cache.MatchedRule == null || cache.Bytes.Length == 0)
            {
                return false;
            }

            if (DateTime.UtcNow - cache.CapturedAtUtc > ProjectionByteCacheLifetime)
            {
                return false;
            }

            bytes = cache.Bytes;
            matchedRule = CloneRule(cache.MatchedRule);
            return true;
        }

        /// <summary>
        /// Recaptures the cached window only while its match is younger than 700 ms, the handle is
        /// still a visible window with a positive size, and its current title doesn't contain
        /// 生成二维码. Any failed check or capture clears the cache, so the next call does a full
        /// search.
        /// </summary>
        private bool TryCaptureFromCachedProjectionWindow(out byte[] bytes, out WindowMonitorRule matchedRule)
        {
            bytes = Array.Empty<byte>();
            matchedRule = null;

            ProjectionPreviewCache cache;
            lock (_projectionCacheSync)
            {
                cache = _projectionCache;
            }

            if (!cache.HasWindow || cache.MatchedRule == null || cache.WindowHandle == IntPtr.Zero)
            {
                return false;
            }

            if (DateTime.UtcNow - cache.WindowMatchedAtUtc > ProjectionHandleReuseLifetime)
            {
                return false;
            }

            if (!IsWindowAliveAndVisible(cache.WindowHandle))
            {
                ClearProjectionCache();
                return false;
            }

            // Re-reads the title as it is now, so a cached window whose title has changed to
            // include 生成二维码 is dropped, just as the full search would skip it.
            if (ShouldSkipProjectionCandidateTitle(NativeMethods.GetWindowTitle(cache.WindowHandle)))
            {
                ClearProjectionCache();
                return false;
            }

            if (TryCaptureAndCacheProjection(cache.WindowHandle, cache.MatchedRule, out bytes))
            {
                matchedRule = CloneRule(cache.MatchedRule);
                return true;
            }

            ClearProjectionCache();
            return false;
        }

        /// <summary>
        /// Only visible, not-too-large windows whose trimmed title is exactly 二维码 are considered,
        /// and they are matched only by exe path, process name or class name, without the
        /// title/content scoring of ScoreCandidateForRule. The 2000 base applies only within this
        /// search and is never compared with ScoreCandidateForRule scores.
        /// </summary>
        private bool TryFindPriorityProjectionWindow(out WindowMonitorRule matchedRule, out IntPtr hwnd)
        {
            matchedRule = null;
            hwnd = IntPtr.Zero;

            var rules = GetRules()
                .Where(rule => rule != null && !ShouldSkipRuleForProjection(rule))
                .ToArray();
            if (rules.Length == 0)
            {
                return false;
            }

            var bestScore = int.MinValue;
            var bestWindow = IntPtr.Zero;
            WindowMonitorRule bestRule = null;

            NativeMethods.EnumWindows(delegate (IntPtr candidate, IntPtr _)
            {
                if (!NativeMethods.IsWindowVisible(candidate))
                {
                    return true;
                }

                var candidateTitle = NativeMethods.GetWindowTitle(candidate);
                if (!IsPriorityProjectionTitle(candidateTitle))
                {
                    return true;
                }

                if (!NativeMethods.TryGetWindowBounds(candidate, out var candidateBounds))
                {
                    return true;
                }

                if (IsTooLargeForPopup(candidateBounds))
                {
                    return true;
                }

                var className = NativeMethods.GetWindowClassName(candidate);
                NativeMethods.GetWindowThreadProcessId(candidate, out var processId);

                var processName = string.Empty;
                var exePath = string.Empty;
                try
                {
                    // Any exception while resolving the process or its MainModule skips this
                    // window here, unlike TryFindBestMatchedWindow, which keeps such windows with
                    // empty names.
                    using var process = Process.GetProcessById((int)processId);
                    processName = process.ProcessName;
                    exePath = process.MainModule?.FileName ?? string.Empty;
                }
                catch
                {
                    return true;
                }

                foreach (var rule in rules)
                {
                    var exeMatched = !string.IsNullOrWhiteSpace(rule.ExePath)
                                      && string.Equals(rule.ExePath, exePath, StringComparison.OrdinalIgnoreCase);
                    var processMatched = !string.IsNullOrWhiteSpace(rule.ProcessName)
                                         && string.Equals(rule.ProcessName, processName, StringComparison.OrdinalIgnoreCase);
                    var classMatched = !string.IsNullOrWhiteSpace(rule.ClassName)
                                       && string.Equals(rule.ClassName, className, StringComparison.Ordinal);

                    if (!exeMatched && !processMatched && !classMatched)
                    {
                        continue;
                    }

                    // Worked example: exe and process match on a 500x320 window gives
                    // 2000+80+40=2120, minus |500-320|/4=45 and |160000-160000|/12000=0, for 2075.
                    // A 1000x600 window with the same matches loses 100 and 440000/12000=36
                    // (integer division), for 1984, so the smaller window wins.
                    var score = 2000;
                    if (exeMatched) score += 80;
                    if (processMatched) score += 40;
                    if (classMatched) score += 20;

                    // 优先选择更“紧凑”的弹窗窗口，避免匹中整屏容器窗口
                    score -= Math.Abs(candidateBounds.Width - candidateBounds.Height) / 4;
                    score -= Math.Abs((candidateBounds.Width * candidateBounds.Height) - 160000) / 12000;

                    // On equal scores the smaller window wins; GetWindowArea re-reads the current
                    // best window's bounds for the comparison.
                    if (score > bestScore || (score == bestScore
                                              && bestWindow != IntPtr.Zero
                                              && candidateBounds.Width * candidateBounds.Height < GetWindowArea(bestWindow)))
                    {
                        bestScore = score;
                        bestWindow = candidate;
                        bestRule = rule;
                    }
                }

                return true;
            }, IntPtr.Zero);

            if (bestWindow == IntPtr.Zero)
            {
                return false;
            }
            if (bestRule == null)
            {
                return false;
            }

            matchedRule = CloneRule(bestRule);
            hwnd = bestWindow;
            return true;
        }

        /// <summary>
        /// Captures without the desktop-copy fallbacks, scales down to at most 1280 px, and encodes
        /// at quality 78 (or with default settings if no JPEG encoder exists). It then publishes a
        /// new cache entry with both timestamps set to now.
        /// </summary>
        private bool TryCaptureAndCacheProjection(IntPtr hwnd, WindowMonitorRule matchedRule, out byte[] bytes)
        {
            bytes = Array.Empty<byte>();
            using var bitmap = CaptureWindowForProjection(hwnd);
            if (bitmap == null)
            {
                return false;
            }

            using var preparedBitmap = PrepareProjectionBitmap(bitmap);
            using var ms = new MemoryStream();
            var encoder = GetJpegCodec();
            if (encoder == null)
            {
                preparedBitmap.Save(ms, ImageFormat.Jpeg);
            }
            else
            {
                using var parameters = new EncoderParameters(1);
                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, ProjectionPreviewJpegQuality);
                preparedBitmap.Save(ms, encoder, parameters);
            }
            bytes = ms.ToArray();
            UpdateProjectionCache(hwnd, matchedRule, bytes);
            return true;
        }

        /// <summary>
        /// Always returns a new bitmap that the caller owns, cloning when no scaling is needed, so
        /// the caller can dispose both source and result. Example: 1920x1080 gives scale
        /// 1280/1920≈0.667 and a 1280x720 result; 800x600 is cloned unchanged.
        /// </summary>
        private static Bitmap PrepareProjectionBitmap(Bitmap source)
        {
            if (source.Width <= 0 || source.Height <= 0)
            {
                return (Bitmap)source.Clone();
            }

            var maxSide = Math.Max(source.Width, source.Height);
            if (maxSide <= ProjectionPreviewMaxSide)
            {
                return (Bitmap)source.Clone();
            }

            var scale = (double)ProjectionPreviewMaxSide / maxSide;
            var targetWidth = Math.Max(1, (int)Math.Round(source.Width * scale));
            var targetHeight = Math.Max(1, (int)Math.Round(source.Height * scale));
            var prepared = new Bitmap(targetWidth, targetHeight);
            using var graphics = Graphics.FromImage(prepared);
            // SourceCopy writes the scaled pixels without blending with the new bitmap's empty
            // background.
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighSpeed;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
            graphics.DrawImage(source, 0, 0, targetWidth, targetHeight);
            return prepared;
        }

        /// <summary>
        /// Scans the installed GDI+ encoders on every call and returns null when none reports the
        /// image/jpeg MIME type.
        /// </summary>
        private static ImageCodecInfo GetJpegCodec()
        {
            return ImageCodecInfo.GetImageEncoders()
                .FirstOrDefault(codec => string.Equals(codec.MimeType, "image/jpeg", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The rule is cloned before taking the lock. A whole new cache object replaces the old
        /// one, so readers still holding the old reference see a consistent snapshot.
        /// </summary>
        private void UpdateProjectionCache(IntPtr hwnd, WindowMonitorRule matchedRule, byte[] bytes)
        {
            var ruleCopy = CloneRule(matchedRule);
            lock (_projectionCacheSync)
            {
                _projectionCache = new ProjectionPreviewCache
                {
                    WindowHandle = hwnd,
                    MatchedRule = ruleCopy,
                    Bytes = bytes ?? Array.Empty<byte>(),
                    CapturedAtUtc = DateTime.UtcNow,
                    WindowMatchedAtUtc = DateTime.UtcNow
                };
            }
        }

        private void ClearProjectionCache()
        {
            lock (_projectionCacheSync)
            {
                _projectionCache = ProjectionPreviewCache.Empty;
            }
        }

        /// <summary>
        /// Shared by the projection cache and the signature state: a handle counts as alive only if
        /// it is still a window, visible, and has a readable, non-empty size.
        /// </summary>
        private static bool IsWindowAliveAndVisible(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
            {
                return false;
            }

            if (!NativeMethods.IsWindow(hwnd) || !NativeMethods.IsWindowVisible(hwnd))
            {
                return false;
            }

            return NativeMethods.TryGetWindowBounds(hwnd, out var bounds)
                   && bounds.Width > 0
                   && bounds.Height > 0;
        }

        /// <summary>
        /// Scores every visible top-level window whose title lacks 生成二维码 against every rule.
        /// Windows too large for a popup are kept only for payment rules that pass
        /// ShouldAllowLargeCandidate. A score must reach the rule's minimum, and the strict
        /// greater-than keeps the first window and rule found when scores tie.
        /// </summary>
        private bool TryFindBestMatchedWindow(out WindowMonitorRule matchedRule, out IntPtr hwnd)
        {
            matchedRule = null;
            hwnd = IntPtr.Zero;
            var rules = GetRules();
            if (rules.Count == 0)
            {
                return false;
            }

            var bestScore = int.MinValue;
            var bestWindow = IntPtr.Zero;
            WindowMonitorRule bestMatchedRule = null;

            NativeMethods.EnumWindows(delegate (IntPtr candidate, IntPtr _)
            {
                if (!NativeMethods.IsWindowVisible(candidate))
                {
                    return true;
                }

                var candidateTitle = NativeMethods.GetWindowTitle(candidate);
                if (ShouldSkipProjectionCandidateTitle(candidateTitle))
                {
                    return true;
                }

                var className = NativeMethods.GetWindowClassName(candidate);
                NativeMethods.GetWindowThreadProcessId(candidate, out var processId);
                // The result isn't checked: on failure bounds stays an empty rectangle, which
                // IsTooLargeForPopup treats as small and the size checks treat as no match.
                NativeMethods.TryGetWindowBounds(candidate, out var bounds);
                var isPopup = NativeMethods.IsPopupWindow(candidate);
                var processName = string.Empty;
                var exePath = string.Empty;

                // Lookup failures are swallowed, leaving empty process and exe names, so such a
                // window can still match a rule by class name alone.
                try
                {
                    using var process = Process.GetProcessById((int)processId);
                    processName = process.ProcessName;
                    exePath = process.MainModule?.FileName ?? string.Empty;
                }
                catch
                {
                }

                // One snapshot per window lets its lazily built content signatures, which
                // enumerate child windows, be shared by all rules scored against it.
                var snapshot = new CandidateWindowSnapshot(candidate, candidateTitle, className, processName, exePath, bounds, isPopup);
                foreach (var rule in rules)
                {
                    if (ShouldSkipRuleForProjection(rule))
                    {
                        continue;
                    }

                    if (IsTooLargeForPopup(bounds) && !ShouldAllowLargeCandidate(rule, candidate, candidateTitle))
                    {
                        continue;
                    }

                    var score = ScoreCandidateForRule(rule, snapshot);
                    if (score < GetMinimumAcceptableScore(rule))
                    {
                        continue;
                    }

                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestWindow = candidate;
                        bestMatchedRule = rule;
                    }
                }

                return true;
            }, IntPtr.Zero);

            if (bestWindow == IntPtr.Zero || bestMatchedRule == null)
            {
                return false;
            }

            matchedRule = bestMatchedRule;
            hwnd = bestWindow;
            return true;
        }

        /// <summary>
        /// Static variant over a given rule list: too-large windows are skipped outright, ties go
        /// to the smaller window, and the winner is captured at full size with default JPEG
        /// settings through CaptureWindow, without touching the projection cache.
        /// </summary>
        private static bool TryCapturePopupFamilyPreview(IReadOnlyList<WindowMonitorRule> rules, out byte[] bytes, out WindowMonitorRule matchedRule)
        {
            bytes = Array.Empty<byte>();
            matchedRule = null;
            if (rules == null || rules.Count == 0)
            {
                return false;
            }

            var activeRules = rules.Where(rule => rule != null && !ShouldSkipRuleForProjection(rule)).ToArray();
            if (activeRules.Length == 0)
            {
                return false;
            }

            var bestWindow = IntPtr.Zero;
            WindowMonitorRule bestRule = null;
            var bestScore = int.MinValue;

            NativeMethods.EnumWindows(delegate (IntPtr candidate, IntPtr _)
            {
                if (!NativeMethods.IsWindowVisible(candidate))
                {
                    return true;
                }

                var candidateTitle = NativeMethods.GetWindowTitle(candidate);
                if (ShouldSkipProjectionCandidateTitle(candidateTitle))
                {
                    return true;
                }

                var className = NativeMethods.GetWindowClassName(candidate);
                if (!NativeMethods.TryGetWindowBounds(candidate, out var bounds))
                {
                    return true;
                }

                var isPopup = NativeMethods.IsPopupWindow(candidate);
                if (IsTooLargeForPopup(bounds))
                {
                    return true;
                }

                NativeMethods.GetWindowThreadProcessId(candidate, out var processId);
                var processName = string.Empty;
                var exePath = string.Empty;
                try
                {
                    using var process = Process.GetProcessById((int)processId);
                    processName = process.ProcessName;
                    exePath = process.MainModule?.FileName ?? string.Empty;
                }
                catch
                {
                    return true;
                }

                foreach (var rule in activeRules)
                {
                    var score = ScoreCandidateForRule(rule, candidate, candidateTitle, className, processName, exePath, bounds, isPopup);
                    if (score < GetMinimumAcceptableScore(rule))
                    {
                        continue;
                    }

                    if (score > bestScore || (score == bestScore
                                              && bestWindow != IntPtr.Zero
                                              && bounds.Width * bounds.Height < GetWindowArea(bestWindow)))
                    {
                        bestScore = score;
                        bestWindow = candidate;
                        bestRule = rule;
                    }
                }

                return true;
            }, IntPtr.Zero);

            if (bestWindow == IntPtr.Zero || bestRule == null)
            {
                return false;
            }

            using var bitmap = CaptureWindow(bestWindow);
            if (bitmap == null)
            {
                return false;
            }

            using var ms = new MemoryStream();
            bitmap.Save(ms, ImageFormat.Jpeg);
            bytes = ms.ToArray();
            matchedRule = bestRule;
            return true;
        }

        /// <summary>
        /// Runs one full enumeration per rule and keeps the highest score. OrderByDescending is a
        /// stable sort, so on equal scores the rule earlier in the list wins.
        /// </summary>
        public bool TryGetBestMatch(out WindowMonitorRule matchedRule, out IntPtr hwnd)
        {
            matchedRule = null;
            hwnd = IntPtr.Zero;
            var best = GetRules()
                .Select(rule =>
                {
                    var matched = TryFindWindowWithScore(rule, out var currentHwnd);
                    return new { Rule = rule, Match = matched, Hwnd = currentHwnd, Score = matched?.Score ?? int.MinValue };
                })
                .Where(x => x.Hwnd != IntPtr.Zero)
                .OrderByDescending(x => x.Score)
                .FirstOrDefault();

            if (best == null)
            {
                return false;
            }

            matchedRule = best.Rule;
            hwnd = best.Hwnd;
            return true;
        }

        /// <summary>
        /// A diagnostic listing. It keeps every window-rule pair with any score other than
        /// int.MinValue, including scores below the acceptance threshold, and returns the 20
        /// highest. ContentLines is rebuilt for each pair, so a window matching several rules is
        /// enumerated several times.
        /// </summary>
        public WindowDebugItem[] GetDebugItems()
        {
            var rules = GetRules();
            var items = new List<WindowDebugItem>();
            NativeMethods.EnumWindows(delegate (IntPtr candidate, IntPtr _)
            {
                if (!NativeMethods.IsWindowVisible(candidate))
                {
                    return true;
                }

                var title = NativeMethods.GetWindowTitle(candidate);
                var className = NativeMethods.GetWindowClassName(candidate);

                if (!NativeMethods.TryGetWindowBounds(candidate, out var bounds))
                {
                    return true;
                }

                // 过滤掉大窗口，避免 debug 返回很多无关项
                if (IsTooLargeForPopup(bounds))
                {
                    return true;
                }

                NativeMethods.GetWindowThreadProcessId(candidate, out var processId);
                var processName = string.Empty;
                var exePath = string.Empty;

                try
                {
                    using var process = Process.GetProcessById((int)processId);
                    processName = process.ProcessName;
                    exePath = process.MainModule?.FileName ?? string.Empty;
                }
                catch
                {
                    return true;
                }

                var isPopup = NativeMethods.IsPopupWindow(candidate);
                foreach (var rule in rules)
                {
                    var score = ScoreCandidateForRule(rule, candidate, title, className, processName, exePath, bounds, isPopup);
                    if (score == int.MinValue)
                    {
                        continue;
                    }

                    items.Add(new WindowDebugItem
                    {
                        RuleId = rule.Id,
                        RuleTitle = rule.Title,
                        WindowTitle = title,
                        ClassName = className,
                        ProcessName = processName,
                        Width = bounds.Width,
                        Height = bounds.Height,
                        Score = score,
                        ContentLines = BuildWindowContentLineSignature(candidate)
                    });
                }

                return true;
            }, IntPtr.Zero);

            // 只保留前20条最有价值的调试结果
            return items.OrderByDescending(item => item.Score).Take(20).ToArray();
        }

        /// <summary>
        /// Unlike GetDebugItems, invisible and oversized windows are included, but only windows of
        /// one fixed process name (compared case-insensitively). Each window appears once, with its
        /// best rule by score; int.MinValue with an empty rule means no rule's identity fields
        /// matched.
        /// </summary>
        public WindowDebugItem[] GetRawDebugItems()
        {
            var rules = GetRules();
            var items = new List<WindowDebugItem>();

            NativeMethods.EnumWindows(delegate (IntPtr candidate, IntPtr _)
            {
                var isVisible = NativeMethods.IsWindowVisible(candidate);
                var title = NativeMethods.GetWindowTitle(candidate);
                var className = NativeMethods.GetWindowClassName(candidate);
                if (!NativeMethods.TryGetWindowBounds(candidate, out var bounds))
                {
                    return true;
                }

                NativeMethods.GetWindowThreadProcessId(candidate, out var processId);

                var processName = string.Empty;
                var exePath = string.Empty;

                try
                {
                    using var process = Process.GetProcessById((int)processId);
                    processName = process.ProcessName;
                    exePath = process.MainModule?.FileName ?? string.Empty;
                }
                catch
                {
                }

                // A failed process lookup leaves processName empty, so such windows are always
                // dropped here.
                if (!string.Equals(processName, "JalveLin", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                var isPopup = NativeMethods.IsPopupWindow(candidate);
                var bestScore = int.MinValue;
                var bestRuleId = string.Empty;
                var bestRuleTitle = string.Empty;
                var matchedAnyRule = false;

                foreach (var rule in rules)
                {
                    var score = ScoreCandidateForRule(rule, candidate, title, className, processName, exePath, bounds, isPopup);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestRuleId = rule.Id;
                        bestRuleTitle = rule.Title;
                    }

                    if (score >= GetMinimumAcceptableScore(rule))
                    {
                        matchedAnyRule = true;
                    }
                }

                var captureSucceeded = false;
                var captureReason = string.Empty;
                if (matchedAnyRule)
                {
                    // The capture only tests whether capturing works and is disposed at once.
                    // captureReason is "no-bounds", "capture-failed", "capture-timeout" or empty;
                    // it stays empty when the capture threw on the helper thread.
                    using var bitmap = CaptureWindow(candidate, out captureReason);
                    captureSucceeded = bitmap != null;
                }

                items.Add(new WindowDebugItem
                {
                    RuleId = bestRuleId,
                    RuleTitle = bestRuleTitle,
                    WindowTitle = title,
                    ClassName = className,
                    ProcessName = processName,
                    Width = bounds.Width,
                    Height = bounds.Height,
                    Score = bestScore,
                    ContentLines = BuildWindowContentLineSignature(candidate),
                    Visible = isVisible,
                    IsPopup = isPopup,
                    RuleMatched = matchedAnyRule,
                    CaptureSucceeded = captureSucceeded,
                    CaptureReason = captureReason,
                    Handle = candidate.ToInt64()
                });
                return true;
            }, IntPtr.Zero);

            return items
                .OrderByDescending(item => item.Score)
                .ToArray();
        }

        /// <summary>
        /// Runs the same full search as the projection path, then captures with desktop fallbacks
        /// enabled, reporting the result and failure reason instead of image bytes.
        /// </summary>
        public WindowBestDebugResponse GetBestPreviewDebug()
        {
            var response = new WindowBestDebugResponse();
            if (!TryFindBestMatchedWindow(out var rule, out var hwnd) || rule == null)
            {
                response.Matched = false;
                response.CaptureReason = "no-best-match";
                return response;
            }

            response.Matched = true;
            response.RuleId = rule.Id;
            response.RuleTitle = rule.Title;
            using var bitmap = CaptureWindow(hwnd, out var reason);
            response.CaptureSucceeded = bitmap != null;
            response.CaptureReason = reason;
            return response;
        }

        /// <summary>
        /// Builds the text of the best-matched window, parses it as member spending through
        /// CashierNoticeService.TryParseMemberConsumption, and offers a signature unless the same
        /// window and key were dismissed or the key was completed within two hours. Every outcome
        /// returns Success = true; only HasNotice and RequiresSignature signal a popup.
        /// </summary>
        public CashierNoticeResponse GetActiveMemberSignatureNotice()
        {
            bool memberSignatureEnabled;
            bool memberConsumptionConfirmOnly;
            bool signaturePhotoEnabled;
            string shopName;
            string signatureImageCompressionMode;
            // The options are copied under _sync so one response uses a single consistent set even
            // if UpdateMemberSignatureOptions runs at the same time.
            lock (_sync)
            {
                memberSignatureEnabled = _memberSignatureEnabled;
                memberConsumptionConfirmOnly = _memberConsumptionConfirmOnly;
                signaturePhotoEnabled = _signaturePhotoEnabled;
                shopName = _shopName;
                signatureImageCompressionMode = _signatureImageCompressionMode;
            }

            if (!memberSignatureEnabled)
            {
                return new CashierNoticeResponse
                {
                    Success = true,
                    HasNotice = false,
                    RequiresSignature = false
                };
            }

            if (!TryFindBestMatchedWindow(out var rule, out var hwnd) || rule == null || hwnd == IntPtr.Zero)
            {
                return new CashierNoticeResponse
                {
                    Success = true,
                    HasNotice = false,
                    RequiresSignature = false
                };
            }

            var title = NativeMethods.GetWindowTitle(hwnd);
            // The window title, the rule's saved title and the line signature are joined with
            // newlines, skipping blanks. The line signature starts with the window title again, so
            // the title appears as its own line, which the line-anchored balance pattern can use.
            var content = string.Join("\n", new[]
            {
                title,
                rule.Title,
                BuildWindowContentLineSignature(hwnd)
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

            if (!CashierNoticeService.TryParseMemberConsumption(
                    content,
                    string.Empty,
                    out var memberCardNumber,
                    out var consumptionAmount,
                    out var postBalance))
            {
                // A dismissed key is never blank (Cancel copies it only from a non-blank active
                // key), so this empty key clears any dismissal. A popup that stops parsing and
                // later parses again is offered anew.
                ClearDismissedSignatureWindowIfChanged(hwnd, string.Empty);
                return new CashierNoticeResponse
                {
                    Success = true,
                    HasNotice = false,
                    RequiresSignature = false
                };
            }

            // Each value is empty when its label isn't present; only the card number, spending
            // amount and post-balance come from the parser.
            var balance = MatchWindowValue(BalanceAmountRegex, content);
            var discountAmount = MatchWindowValue(DiscountAmountRegex, content);
            var paidAmount = MatchWindowValue(PaidAmountRegex, content);
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Example: card 8001, amount 35.00, post-balance 65.00 and title 提示 give
            // "8001|35.00|65.00|提示". A popup with exactly the same four values within two hours of
            // completion is treated as already signed.
            var signatureKey = BuildActiveSignatureContentKey(memberCardNumber, consumptionAmount, postBalance, title);
            // Checked before ClearDismissedSignatureWindowIfChanged, so a dismissed popup whose
            // handle and content are unchanged stays suppressed and keeps its dismissal.
            if (IsDismissedSignatureWindow(hwnd, signatureKey))
            {
                return new CashierNoticeResponse
                {
                    Success = true,
                    HasNotice = false,
                    RequiresSignature = false
                };
            }

            // Now called with the real key: a dismissal for another window, changed content, or a
            // window that has gone away is forgotten.
            ClearDismissedSignatureWindowIfChanged(hwnd, signatureKey);
            if (IsCompletedSignatureKey(signatureKey))
            {
                return new CashierNoticeResponse
                {
                    Success = true,
                    HasNotice = false,
                    RequiresSignature = false
                };
            }
            // Repeated polls of the same popup overwrite the active pair with the same values and
            // return the same NoticeId, since it derives only from the key.
            SetActiveSignatureWindow(hwnd, signatureKey);
            return new CashierNoticeResponse
            {
                Success = true,
                HasNotice = true,
                RequiresSignature = true,
                ConfirmConsumptionOnly = memberConsumptionConfirmOnly,
                SignaturePhotoEnabled = signaturePhotoEnabled,
                NoticeId = BuildStableNoticeId(signatureKey),
                Title = string.IsNullOrWhiteSpace(title) ? rule.Title : title,
                Message = content,
                Amount = consumptionAmount,
                NoticeType = "member-signature",
                Channel = "会员消费",
                Timestamp = timestamp,
                ShopName = shopName,
                MemberCardNumber = memberCardNumber,
                ConsumptionAmount = consumptionAmount,
                Balance = balance,
                DiscountAmount = discountAmount,
                PaidAmount = paidAmount,
                PostBalance = postBalance,
                SignatureImageCompressionMode = signatureImageCompressionMode
            };
        }

        /// <summary>
        /// Re-reads the active window and re-parses it; only if the rebuilt key still equals the
        /// stored one is the key marked completed and the checkout button pressed. If the popup
        /// closed, stopped parsing or changed, nothing happens and the active pair is left as it
        /// was.
        /// </summary>
        public void CompleteActiveMemberSignature()
        {
            IntPtr activeHwnd;
            string activeKey;
            lock (_activeSignatureWindowSync)
            {
                activeHwnd = _activeSignatureWindowHandle;
                activeKey = _activeSignatureKey;
            }

            if (activeHwnd == IntPtr.Zero || string.IsNullOrWhiteSpace(activeKey) || !IsWindowAliveAndVisible(activeHwnd))
            {
                return;
            }

            var title = NativeMethods.GetWindowTitle(activeHwnd);
            // The second slot is empty where GetActiveMemberSignatureNotice put the rule title;
            // the key uses only the parsed values and the window title.
            var content = string.Join("\n", new[]
            {
                title,
                string.Empty,
                BuildWindowContentLineSignature(activeHwnd)
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

            if (!CashierNoticeService.TryParseMemberConsumption(
                    content,
                    string.Empty,
                    out var memberCardNumber,
                    out var consumptionAmount,
                    out var postBalance))
            {
                return;
            }

            var currentKey = BuildActiveSignatureContentKey(memberCardNumber, consumptionAmount, postBalance, title);
            if (!string.Equals(currentKey, activeKey, StringComparison.Ordinal))
            {
                return;
            }

            // Marked before clicking, so even if the click does nothing and the popup stays open,
            // the next poll won't offer a signature for it again.
            MarkCompletedSignatureKey(activeKey);
            TryClickCompletionButton(activeHwnd);
            // Clears only if the active key is still this one, so a newer popup recorded meanwhile
            // is left in place.
            ClearActiveSignatureWindow(activeKey);
        }

        /// <summary>
        /// Moves a non-blank active pair into the dismissed pair and always clears the active pair;
        /// with nothing active, an earlier dismissal is kept.
        /// </summary>
        public void CancelActiveMemberSignature()
        {
            lock (_activeSignatureWindowSync)
            {
                if (_activeSignatureWindowHandle != IntPtr.Zero && !string.IsNullOrWhiteSpace(_activeSignatureKey))
                {
                    _dismissedSignatureWindowHandle = _activeSignatureWindowHandle;
                    _dismissedSignatureKey = _activeSignatureKey;
                }
                _activeSignatureWindowHandle = IntPtr.Zero;
                _activeSignatureKey = string.Empty;
            }
        }

        /// <summary>
        /// Snapshots every field the scorer compares. A failed process lookup leaves names empty,
        /// and failed bounds leave size and centre at zero. Example: Left 760 and Width 400 give
        /// CenterX 960. The Id is a GUID in "N" format, 32 hex digits without hyphens.
        /// </summary>
        private static WindowMonitorRule CreateRuleFromWindow(IntPtr hwnd)
        {
            var title = NativeMethods.GetWindowTitle(hwnd);
            var className = NativeMethods.GetWindowClassName(hwnd);
            NativeMethods.GetWindowThreadProcessId(hwnd, out var processId);
            NativeMethods.TryGetWindowBounds(hwnd, out var bounds);

            var processName = string.Empty;
            var exePath = string.Empty;
            try
            {
                using var process = Process.GetProcessById((int)processId);
                processName = process.ProcessName;
                exePath = process.MainModule?.FileName ?? string.Empty;
            }
            catch
            {
            }

            var contentSignature = BuildWindowContentSignature(hwnd);
            var contentLineSignature = BuildWindowContentLineSignature(hwnd);

            return new WindowMonitorRule
            {
                Id = Guid.NewGuid().ToString("N"),
                Title = title,
                TitleSignature = BuildTitleSignature(title),
                ClassName = className,
                ProcessName = processName,
                ExePath = exePath,
                Width = bounds.Width,
                Height = bounds.Height,
                TitleTokenCount = CountTitleTokens(title),
                TitleLineCount = CountTitleLines(title),
                ContentSignature = contentSignature,
                ContentTokenCount = CountSignatureTokens(contentSignature),
                ContentLineSignature = contentLineSignature,
                IsPopup = NativeMethods.IsPopupWindow(hwnd),
                CenterX = bounds.Left + (bounds.Width / 2),
                CenterY = bounds.Top + (bounds.Height / 2),
                CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
        }

        /// <summary>
        /// Expects a non-null rule, since its fields are read directly. Derived fields missing in
        /// older stored rules are rebuilt from the title and signatures. IsPopup is ORed with
        /// LooksLikePopupRule, so once SaveRule stores a clone the flag stays true. A missing
        /// centre becomes the primary screen's centre only for popup-looking rules; otherwise it
        /// stays 0, which disables the position check.
        /// </summary>
        private static WindowMonitorRule CloneRule(WindowMonitorRule rule)
        {
            var fallbackCenter = GetFallbackPopupCenter(rule);
            return new WindowMonitorRule
            {
                Id = rule.Id,
                Title = rule.Title,
                TitleSignature = string.IsNullOrWhiteSpace(rule.TitleSignature) ? BuildTitleSignature(rule.Title) : rule.TitleSignature,
                ClassName = rule.ClassName,
                ProcessName = rule.ProcessName,
                ExePath = rule.ExePath,
                Width = rule.Width,
                Height = rule.Height,
                TitleTokenCount = rule.TitleTokenCount > 0 ? rule.TitleTokenCount : CountTitleTokens(rule.Title),
                TitleLineCount = rule.TitleLineCount > 0 ? rule.TitleLineCount : CountTitleLines(rule.Title),
                ContentSignature = string.IsNullOrWhiteSpace(rule.ContentSignature) ? string.Empty : rule.ContentSignature,
                ContentTokenCount = rule.ContentTokenCount > 0 ? rule.ContentTokenCount : CountSignatureTokens(rule.ContentSignature),
                ContentLineSignature = string.IsNullOrWhiteSpace(rule.ContentLineSignature) ? string.Empty : rule.ContentLineSignature,
                IsPopup = rule.IsPopup || LooksLikePopupRule(rule),
                CenterX = rule.CenterX > 0 ? rule.CenterX : fallbackCenter.X,
                CenterY = rule.CenterY > 0 ? rule.CenterY : fallbackCenter.Y,
                CreatedAt = rule.CreatedAt
            };
        }

        /// <summary>
        /// Finds the best window for one rule: visible, title without 生成二维码, not too large unless
        /// the payment exception applies, and scoring at least the rule's minimum. Ties go to the
        /// smaller window. Returns null and a zero handle when nothing qualifies.
        /// </summary>
        private static MatchResult TryFindWindowWithScore(WindowMonitorRule rule, out IntPtr hwnd)
        {
            hwnd = IntPtr.Zero;
            if (ShouldSkipRuleForProjection(rule))
            {
                return null;
            }
            var bestScore = int.MinValue;
            var bestWindow = IntPtr.Zero;

            NativeMethods.EnumWindows(delegate (IntPtr candidate, IntPtr _)
            {
                if (!NativeMethods.IsWindowVisible(candidate))
                {
                    return true;
                }

                var title = NativeMethods.GetWindowTitle(candidate);
                if (ShouldSkipProjectionCandidateTitle(title))
                {
                    return true;
                }
                var className = NativeMethods.GetWindowClassName(candidate);
                NativeMethods.GetWindowThreadProcessId(candidate, out var processId);
                NativeMethods.TryGetWindowBounds(candidate, out var bounds);
                var isPopup = NativeMethods.IsPopupWindow(candidate);

                if (IsTooLargeForPopup(bounds) && !ShouldAllowLargeCandidate(rule, candidate, title))
                {
                    return true;
                }

                var processName = string.Empty;
                var exePath = string.Empty;

                try
                {
                    using var process = Process.GetProcessById((int)processId);
                    processName = process.ProcessName;
                    exePath = process.MainModule?.FileName ?? string.Empty;
                }
                catch
                {
                }

                var score = ScoreCandidateForRule(rule, candidate, title, className, processName, exePath, bounds, isPopup);

                if (score < GetMinimumAcceptableScore(rule))
                {
                    return true;
                }

                if (score > bestScore || (score == bestScore && bestWindow != IntPtr.Zero && (bounds.Width * bounds.Height) < GetWindowArea(bestWindow)))
                {
                    bestScore = score;
                    bestWindow = candidate;
                }

                return true;
            }, IntPtr.Zero);

            if (bestWindow == IntPtr.Zero)
            {
                return null;
            }

            hwnd = bestWindow;
            return new MatchResult(bestWindow, bestScore);
        }

        /// <summary>
        /// Only payment rules (title or title signature containing 网络支付) may match a window too
        /// large for a popup. The window must have 网络支付 in its title, or its lines must hold a
        /// payment anchor in order, or contain both 手动查询 and 支付结果 anywhere.
        /// </summary>
        private static bool ShouldAllowLargeCandidate(WindowMonitorRule rule, IntPtr candidate, string title)
        {
            if (!IsPaymentWindowRule(rule))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(title)
                && title.IndexOf("网络支付", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // Child windows are enumerated only when the title check fails, so this cost hits only
            // large windows tested against payment rules.
            var contentLines = BuildWindowContentLineSignature(candidate);
            return ContainsAnyOrderedAnchor(contentLines, PaymentWindowLineAnchors)
                || (contentLines.IndexOf("手动查询", StringComparison.OrdinalIgnoreCase) >= 0
                    && contentLines.IndexOf("支付结果", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// 检查候选窗口大小是否与规则窗口大小相似（允许一定误差）
        /// </summary>
        private static bool IsReasonablySameSize(WindowMonitorRule rule, Rectangle bounds)
        {
            // Missing size on either side gives false, so it simply earns no bonus in scoring
            // rather than rejecting the window.
            if (rule.Width <= 0 || rule.Height <= 0 || bounds.Width <= 0 || bounds.Height <= 0)
            {
                return false;
            }

            // 允许约45%的误差
            double widthDiffRatio = (double)Math.Abs(bounds.Width - rule.Width) / Math.Max(rule.Width, 1);
            // Example: rule 400x300 against candidate 560x300 gives 160/400=0.40 and 0, within
            // 0.45; a 600-wide candidate gives 0.50 and fails.
            double heightDiffRatio = (double)Math.Abs(bounds.Height - rule.Height) / Math.Max(rule.Height, 1);

            return widthDiffRatio <= 0.45 && heightDiffRatio <= 0.45;
        }

        /// <summary>
        /// 检查候选窗口中心是否与规则中心接近
        /// </summary>
        private static bool IsReasonablySamePosition(WindowMonitorRule rule, Rectangle bounds)
        {
            // A rule without a stored centre, or a window with no size, counts as the same
            // position, so missing data never blocks a match.
            if (rule.CenterX <= 0 || rule.CenterY <= 0 || bounds.Width <= 0 || bounds.Height <= 0)
            {
                return true;
            }

            int centerX = bounds.Left + (bounds.Width / 2);
            int centerY = bounds.Top + (bounds.Height / 2);

            // Example: rule centre (960,540) and candidate centre (1200,700) differ by 240 and
            // 160, within 260 and 220, so this is true.
            int diffX = Math.Abs(centerX - rule.CenterX);
            int diffY = Math.Abs(centerY - rule.CenterY);

            // 给弹窗一定位移空间
            return diffX <= 260 && diffY <= 220;
        }

        /// <summary>
        /// 检查窗口是否太大（排除主程序大窗口）
        /// </summary>
        private static bool IsTooLargeForPopup(Rectangle bounds)
        {
            // 如果宽度或高度超过屏幕的80%，认为是大窗口，不是弹窗
            var screenBounds = Screen.PrimaryScreen?.WorkingArea ?? Rectangle.Empty;
            // Without a usable primary screen, a fixed 800 px limit on either side is used.
            if (screenBounds.Width <= 0 || screenBounds.Height <= 0)
            {
                return bounds.Width > 800 || bounds.Height > 800;
            }

            // Example: a 1920x1040 working area makes a window too large at width ≥1536 or height
            // ≥832. An empty rectangle is never too large.
            return bounds.Width >= screenBounds.Width * 0.8 || bounds.Height >= screenBounds.Height * 0.8;
        }

        /// <summary>
        /// 获取窗口面积
        /// </summary>
        private static int GetWindowArea(IntPtr hwnd)
        {
            // int.MaxValue for unreadable bounds makes any readable candidate count as smaller in
            // the tie-breaks.
            if (!NativeMethods.TryGetWindowBounds(hwnd, out var bounds))
            {
                return int.MaxValue;
            }
            return bounds.Width * bounds.Height;
        }

        /// <summary>
        /// Scores 0 to 4 on the level of whole tokens: 4 when the full expected signature appears
        /// inside the candidate signature, otherwise the count of expected tokens found as
        /// substrings. A five-token rule can thus reach 5 through token matches, above the
        /// containment score of 4.
        /// </summary>
        private static int CalculateSignatureScore(string expectedSignature, string candidateSignature)
        {
            if (string.IsNullOrWhiteSpace(expectedSignature) || string.IsNullOrWhiteSpace(candidateSignature))
            {
                return 0;
            }

            var expectedTokens = expectedSignature
                .Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(token => token.Trim())
                .Where(token => token.Length > 1)
                .ToArray();

            if (expectedTokens.Length == 0)
            {
                return 0;
            }

            // Example: "会员|消费" inside "会员|消费|提示" gives 4; "消费|会员" isn't contained there, so each
            // token is counted, for 2.
            if (candidateSignature.IndexOf(expectedSignature, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 4;
            }

            return expectedTokens.Count(token => candidateSignature.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// 检查候选窗口的token数量是否与规则相似
        /// </summary>
        private static bool IsReasonablySameTokenCount(WindowMonitorRule rule, string title)
        {
            // Allows ±2 tokens. Example: a rule with 3 tokens matches a title with 5 but not one
            // with 6; zero on either side gives false.
            if (rule.TitleTokenCount <= 0)
            {
                return false;
            }

            var currentTokenCount = CountTitleTokens(title);
            if (currentTokenCount <= 0)
            {
                return false;
            }

            // 允许±2的误差
            return Math.Abs(currentTokenCount - rule.TitleTokenCount) <= 2;
        }

        /// <summary>
        /// Line counts must be exactly equal, and a rule or title without lines never counts as
        /// matching.
        /// </summary>
        private static bool IsReasonablySameLineCount(WindowMonitorRule rule, string title)
        {
            if (rule.TitleLineCount <= 0)
            {
                return false;
            }

            var currentLineCount = CountTitleLines(title);
            return currentLineCount > 0 && currentLineCount == rule.TitleLineCount;
        }

        /// <summary>
        /// Turns a title into up to six distinct tokens joined by '|'. Example: "会员消费提示 No.12"
        /// becomes "会员消费提示 no.12" after lowercasing, then "会员消费提示 no" after removing digits and
        /// punctuation, giving "会员消费提示|no". Single-character tokens and the noise words are
        /// dropped.
        /// </summary>
        private static string BuildTitleSignature(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return string.Empty;
            }

            // FormKC folds full-width Latin letters to ASCII before lowercasing, so "ＶＩＰ" becomes
            // "vip" and survives the a-z filter.
            var normalized = title.Trim().Normalize(NormalizationForm.FormKC).ToLowerInvariant();
            normalized = normalized.Replace('\r', ' ').Replace('\n', ' ');
            // URLs and drive paths are removed before the character filter so their fragments
            // don't turn into tokens.
            normalized = Regex.Replace(normalized, @"https?://\S+", " ");
            normalized = Regex.Replace(normalized, @"[a-z]:\\[^\s]+", " ");
            normalized = Regex.Replace(normalized, @"\d+", " ");
            // Only CJK unified ideographs and a-z survive; kana, Hangul, other letters and all
            // punctuation become spaces and split tokens.
            normalized = Regex.Replace(normalized, @"[^\p{IsCJKUnifiedIdeographs}a-z]+", " ");
            normalized = Regex.Replace(normalized, @"\s+", " ").Trim();

            var tokens = normalized.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(token => token.Length > 1 && !TitleNoiseTokens.Contains(token))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(6)
                .ToArray();

            if (tokens.Length > 0)
            {
                return string.Join("|", tokens);
            }

            return string.Empty;
        }

        /// <summary>
        /// Counts the signature's tokens, so the result is never more than six.
        /// </summary>
        private static int CountTitleTokens(string title)
        {
            var signature = BuildTitleSignature(title);
            if (string.IsNullOrWhiteSpace(signature))
            {
                return 0;
            }

            return signature.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        private static int CountTitleLines(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return 0;
            }

            return title
                .Replace("\r\n", "\n")
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Length;
        }

        private static int CountSignatureTokens(string signature)
        {
            if (string.IsNullOrWhiteSpace(signature))
            {
                return 0;
            }

            return signature.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        /// <summary>
        /// Joins the window title and every visible child window's text (EnumChildWindows also
        /// visits nested children) and tokenizes them as one title. Only the first six distinct
        /// tokens of all that text are kept.
        /// </summary>
        private static string BuildWindowContentSignature(IntPtr hwnd)
        {
            var parts = new List<string>();
            var mainTitle = NativeMethods.GetWindowTitle(hwnd);
            if (!string.IsNullOrWhiteSpace(mainTitle))
            {
                parts.Add(mainTitle);
            }

            NativeMethods.EnumChildWindows(hwnd, delegate (IntPtr child, IntPtr _)
            {
                if (!NativeMethods.IsWindowVisible(child))
                {
                    return true;
                }

                var childTitle = NativeMethods.GetWindowTitle(child);
                if (!string.IsNullOrWhiteSpace(childTitle))
                {
                    parts.Add(childTitle);
                }

                return true;
            }, IntPtr.Zero);

            return BuildTitleSignature(string.Join(" ", parts));
        }

        /// <summary>
        /// One normalized line per text line of the window title and each visible child window,
        /// with case-insensitive duplicates removed. IsOrderedLineMatch compares these lines
        /// against a rule's saved lines.
        /// </summary>
        private static string BuildWindowContentLineSignature(IntPtr hwnd)
        {
            var parts = new List<string>();
            AddNormalizedLine(parts, NativeMethods.GetWindowTitle(hwnd));

            NativeMethods.EnumChildWindows(hwnd, delegate (IntPtr child, IntPtr _)
            {
                if (!NativeMethods.IsWindowVisible(child))
                {
                    return true;
                }

                AddNormalizedLine(parts, NativeMethods.GetWindowTitle(child));
                return true;
            }, IntPtr.Zero);

            return string.Join("\n", parts.Distinct(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Splits on CRLF, CR or LF, collapses whitespace runs and trims, skipping empty results.
        /// Example: "  实付  ¥ 35 \r\n\r\n余额" adds "实付 ¥ 35" and "余额".
        /// </summary>
        private static void AddNormalizedLine(List<string> parts, string text)
        {
            if (parts == null || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var normalized = text.Normalize(NormalizationForm.FormKC);
            var segments = normalized
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var segment in segments)
            {
                var value = Regex.Replace(segment, @"\s+", " ").Trim();
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                parts.Add(value);
            }
        }

        /// <summary>
        /// 判断规则本身是否应识别为弹窗。
        /// </summary>
        private static bool LooksLikePopupRule(WindowMonitorRule rule)
        {
            // Example: a 400x300 rule titled 会员消费提示 counts as a popup, since it contains 提示; a
            // 1000x700 rule never does, whatever its title.
            if (rule == null)
            {
                return false;
            }

            // 如果窗口标题包含弹窗相关关键字，并且尺寸较小，判定为弹窗
            if (rule.Width > 0 && rule.Width <= 900 && rule.Height > 0 && rule.Height <= 900)
            {
                var title = rule.Title ?? string.Empty;
                if (title.IndexOf("提示", StringComparison.OrdinalIgnoreCase) >= 0
                    || title.IndexOf("支付", StringComparison.OrdinalIgnoreCase) >= 0
                    || title.IndexOf("充值", StringComparison.OrdinalIgnoreCase) >= 0
                    || title.IndexOf("结账", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 判断标题是否含有业务弹窗常见关键词。
        /// </summary>
        private static bool ContainsBusinessPopupKeyword(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return false;
            }

            return title.IndexOf("提示", StringComparison.OrdinalIgnoreCase) >= 0
                || title.IndexOf("支付", StringComparison.OrdinalIgnoreCase) >= 0
                || title.IndexOf("充值", StringComparison.OrdinalIgnoreCase) >= 0
                || title.IndexOf("消费", StringComparison.OrdinalIgnoreCase) >= 0
                || title.IndexOf("余额", StringComparison.OrdinalIgnoreCase) >= 0
                || title.IndexOf("会员", StringComparison.OrdinalIgnoreCase) >= 0
                || title.IndexOf("实付", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Only null rules are skipped; every non-null rule takes part in projection matching.
        /// </summary>
        private static bool ShouldSkipRuleForProjection(WindowMonitorRule rule)
        {
            if (rule == null)
            {
                return true;
            }
            return false;
        }

        private static bool IsPriorityProjectionTitle(string title)
        {
            // The title must be exactly 二维码 after trimming; longer titles that merely contain it
            // don't count.
            return string.Equals((title ?? string.Empty).Trim(), "二维码", StringComparison.OrdinalIgnoreCase);
        }

        private static bool ShouldSkipProjectionCandidateTitle(string title)
        {
            // Windows whose title contains 生成二维码 are excluded from the scored searches and from
            // reuse of the cached handle.
            return (title ?? string.Empty).Trim().IndexOf("生成二维码", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// 为疑似弹窗的规则提供主屏工作区中心作为默认中心点。
        /// </summary>
        private static Point GetFallbackPopupCenter(WindowMonitorRule rule)
        {
            // Any failure reading the screen falls through to Point.Empty; a zero centre disables
            // the position check in IsReasonablySamePosition.
            try
            {
                var screenBounds = Screen.PrimaryScreen?.WorkingArea ?? Rectangle.Empty;
                if (screenBounds.Width > 0 && screenBounds.Height > 0 && LooksLikePopupRule(rule))
                {
                    return new Point(
                        screenBounds.Left + (screenBounds.Width / 2),
                        screenBounds.Top + (screenBounds.Height / 2));
                }
            }
            catch
            {
            }

            return Point.Empty;
        }

        private static int ScoreCandidateForRule(WindowMonitorRule rule, IntPtr candidate, string title, string className, string processName, string exePath, Rectangle bounds, bool isPopup)
        {
            return ScoreCandidateForRule(rule, new CandidateWindowSnapshot(candidate, title, className, processName, exePath, bounds, isPopup));
        }

        /// <summary>
        /// Requires a match on at least one of exe path, process name or class name. It then
        /// rejects windows unrelated to the rule's title, content, lines or size, and adds weighted
        /// bonuses. int.MinValue means rejected; callers compare the rest with
        /// GetMinimumAcceptableScore.
        /// </summary>
        private static int ScoreCandidateForRule(WindowMonitorRule rule, CandidateWindowSnapshot candidate)
        {
            if (rule == null)
            {
                return int.MinValue;
            }

            var exeMatched = !string.IsNullOrWhiteSpace(rule.ExePath)
                              && string.Equals(candidate.ExePath, rule.ExePath, StringComparison.OrdinalIgnoreCase);
            var processMatched = !string.IsNullOrWhiteSpace(rule.ProcessName)
                                  && string.Equals(candidate.ProcessName, rule.ProcessName, StringComparison.OrdinalIgnoreCase);
            var classMatched = !string.IsNullOrWhiteSpace(rule.ClassName)
                                && string.Equals(candidate.ClassName, rule.ClassName, StringComparison.Ordinal);

            if (!exeMatched && !processMatched && !classMatched)
            {
                return int.MinValue;
            }

            var score = 0;
            if (exeMatched) score += 50;
            if (processMatched) score += 25;
            if (classMatched) score += 20;
            // Equal popup flags add 20; a popup rule against a non-popup window loses 6; a
            // non-popup rule against a popup window gets neither.
            if (rule.IsPopup == candidate.IsPopup) score += 20;
            else if (rule.IsPopup) score -= 6;

            var ruleTitleSignature = string.IsNullOrWhiteSpace(rule.TitleSignature)
                ? BuildTitleSignature(rule.Title)
                : rule.TitleSignature;
            var candidateTitleSignature = BuildTitleSignature(candidate.Title);
            var titleScore = CalculateSignatureScore(ruleTitleSignature, candidateTitleSignature);
            var exactTitle = !string.IsNullOrWhiteSpace(rule.Title)
                && string.Equals(rule.Title.Trim(), candidate.Title?.Trim(), StringComparison.OrdinalIgnoreCase);
            var ruleContentSignature = string.IsNullOrWhiteSpace(rule.ContentSignature) ? string.Empty : rule.ContentSignature;
            var candidateContentSignature = candidate.GetContentSignature();
            var contentScore = CalculateSignatureScore(ruleContentSignature, candidateContentSignature);
            var hasStrongContentMatch = IsStrongContentMatch(ruleContentSignature, candidateContentSignature);
            var ruleLineSignature = string.IsNullOrWhiteSpace(rule.ContentLineSignature)
                ? string.Empty
                : rule.ContentLineSignature;
            var candidateLineSignature = candidate.GetContentLineSignature();
            var hasOrderedLineMatch = IsOrderedLineMatch(ruleLineSignature, candidateLineSignature);
            var isPaymentRule = IsPaymentWindowRule(rule);
            var hasPaymentAnchors = isPaymentRule && ContainsAnyOrderedAnchor(candidateLineSignature, PaymentWindowLineAnchors);
            var candidateTitle = candidate.Title ?? string.Empty;
            var isRechargeRule = IsRechargeWindowRule(rule);
            var candidateLooksLikeRechargeWindow = isRechargeRule
                                                   && IsRechargeCandidateWindow(
                                                       candidateTitle,
                                                       candidateLineSignature,
                                                       candidate.Bounds,
                                                       candidate.IsPopup);
            var sameSize = IsReasonablySameSize(rule, candidate.Bounds);
            var sameTokenCount = IsReasonablySameTokenCount(rule, candidateTitle);
            var sameLineCount = IsReasonablySameLineCount(rule, candidateTitle);
            var sameContentTokenCount = IsReasonablySameContentTokenCount(rule, candidateContentSignature);
            var samePosition = IsReasonablySamePosition(rule, candidate.Bounds);

            // With no title, content, size, count, line, payment or recharge similarity at all, a
            // match on class or process alone is rejected.
            if (titleScore <= 0 && contentScore <= 0 && !sameSize && !sameTokenCount && !sameLineCount && !sameContentTokenCount && !hasOrderedLineMatch && !hasPaymentAnchors && !candidateLooksLikeRechargeWindow)
            {
                // 完全无法关联时，不匹配，避免退化成只看类名/进程名的假匹配
                return int.MinValue;
            }

            // A rule with a content signature needs a strong content match, unless payment
            // anchors, a recharge-looking window, or a payment rule with an exact title stands in
            // for it.
            if (!string.IsNullOrWhiteSpace(ruleContentSignature) && !hasStrongContentMatch && !hasPaymentAnchors && !candidateLooksLikeRechargeWindow && !(isPaymentRule && exactTitle))
            {
                return int.MinValue;
            }

            // The same escape hatches apply to rules that saved content lines: otherwise the
            // rule's lines must appear in order in the window.
            if (!string.IsNullOrWhiteSpace(ruleLineSignature) && !hasOrderedLineMatch && !hasPaymentAnchors && !candidateLooksLikeRechargeWindow && !(isPaymentRule && exactTitle))
            {
                return int.MinValue;
            }

            // A popup rule with no title and no content overlap is accepted only when the window
            // has both about the same size and about the same position.
            if (rule.IsPopup && titleScore <= 0 && contentScore <= 0 && (!sameSize || !samePosition))
            {
                return int.MinValue;
            }

            // A popup rule whose title doesn't overlap also needs at least one of same position,
            // same size or same title line count.
            if (rule.IsPopup && !samePosition && !sameSize && !sameLineCount && titleScore <= 0)
            {
                return int.MinValue;
            }

            // Worked example: a popup rule matching only by exe path with equal popup flags starts
            // at 50+20=70; one shared title token adds 12, same position 16, and a non-empty title
            // 6, for 104, which clears the popup threshold of 48.
            score += titleScore * 12;
            if (exactTitle)
            {
                score += 40;
            }
            score += contentScore * 14;
            if (sameSize) score += 15;
            if (sameTokenCount) score += 12;
            if (sameLineCount) score += 24;
            if (sameContentTokenCount) score += 18;
            if (hasOrderedLineMatch) score += 30;
            if (hasPaymentAnchors) score += 36;
            if (candidateLooksLikeRechargeWindow) score += 34;
            if (samePosition) score += 16;
            if (HasMeaningfulTitle(candidateTitle)) score += 6;
            if (ContainsBusinessPopupKeywordNormalized(candidateTitle)) score += 20;

            return score;
        }

        /// <summary>
        /// Example: a non-popup rule matching only by process name with equal popup flags has
        /// 25+20=45 and needs 25 more from similarity bonuses to reach 70.
        /// </summary>
        private static int GetMinimumAcceptableScore(WindowMonitorRule rule)
        {
            // 主窗口规则阈值保持较高；弹窗规则阈值较低。
            if (rule == null || !rule.IsPopup)
            {
                return 70;
            }

            return 48;
        }

        /// <summary>
        /// Allows ±3 content tokens, and content signatures hold at most six tokens. Example: 2
        /// against 5 passes, 1 against 5 fails.
        /// </summary>
        private static bool IsReasonablySameContentTokenCount(WindowMonitorRule rule, string candidateContentSignature)
        {
            if (rule.ContentTokenCount <= 0)
            {
                return false;
            }

            var currentTokenCount = CountSignatureTokens(candidateContentSignature);
            return currentTokenCount > 0 && Math.Abs(currentTokenCount - rule.ContentTokenCount) <= 3;
        }

        /// <summary>
        /// A single expected token must appear. Otherwise at least max(2, ceil(60% of tokens))
        /// must: 2 tokens need 2, 3 need 2, 5 need 3, 6 need 4.
        /// </summary>
        private static bool IsStrongContentMatch(string expectedSignature, string candidateSignature)
        {
            if (string.IsNullOrWhiteSpace(expectedSignature) || string.IsNullOrWhiteSpace(candidateSignature))
            {
                return false;
            }

            var expectedTokens = expectedSignature
                .Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            if (expectedTokens.Length == 0)
            {
                return false;
            }

            var matchedCount = expectedTokens.Count(token => candidateSignature.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0);
            if (expectedTokens.Length == 1)
            {
                return matchedCount >= 1;
            }

            return matchedCount >= Math.Max(2, (int)Math.Ceiling(expectedTokens.Length * 0.6));
        }

        /// <summary>
        /// Each expected line must appear, as a substring and in order, in a later candidate line
        /// than the previous one. Example: expected "卡号\n充值" matches candidate lines "标题", "卡号: 1",
        /// "充值金额", but not the same lines with 充值 before 卡号.
        /// </summary>
        private static bool IsOrderedLineMatch(string expectedSignature, string candidateSignature)
        {
            if (string.IsNullOrWhiteSpace(expectedSignature) || string.IsNullOrWhiteSpace(candidateSignature))
            {
                return false;
            }

            var expectedLines = expectedSignature
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .ToArray();
            var candidateLines = candidateSignature
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .ToArray();

            if (expectedLines.Length == 0 || candidateLines.Length == 0)
            {
                return false;
            }

            // The index only moves forward and each candidate line satisfies at most one expected
            // line, so two expected lines can never be met by one candidate line.
            var candidateIndex = 0;
            foreach (var expectedLine in expectedLines)
            {
                var matched = false;
                while (candidateIndex < candidateLines.Length)
                {
                    if (candidateLines[candidateIndex].IndexOf(expectedLine, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        matched = true;
                        candidateIndex++;
                        break;
                    }

                    candidateIndex++;
                }

                if (!matched)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True as soon as any one anchor matches as an ordered line signature; an empty signature
        /// or null anchor list gives false.
        /// </summary>
        private static bool ContainsAnyOrderedAnchor(string candidateSignature, IEnumerable<string> anchors)
        {
            if (string.IsNullOrWhiteSpace(candidateSignature) || anchors == null)
            {
                return false;
            }

            foreach (var anchor in anchors)
            {
                if (IsOrderedLineMatch(anchor, candidateSignature))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A rule is a payment rule when 网络支付 appears in its saved title or title signature; this
        /// unlocks large windows and the payment anchor bonus.
        /// </summary>
        private static bool IsPaymentWindowRule(WindowMonitorRule rule)
        {
            if (rule == null)
            {
                return false;
            }

            var title = rule.Title ?? string.Empty;
            var titleSignature = rule.TitleSignature ?? string.Empty;
            return title.IndexOf("网络支付", StringComparison.OrdinalIgnoreCase) >= 0
                || titleSignature.IndexOf("网络支付", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A rule is a recharge rule when its title has 充值 or 办卡, or its saved lines contain 充值, 赠送
        /// or 欠款.
        /// </summary>
        private static bool IsRechargeWindowRule(WindowMonitorRule rule)
        {
            if (rule == null)
            {
                return false;
            }

            var title = rule.Title ?? string.Empty;
            var lineSignature = rule.ContentLineSignature ?? string.Empty;
            return title.IndexOf("充值", StringComparison.OrdinalIgnoreCase) >= 0
                   || title.IndexOf("办卡", StringComparison.OrdinalIgnoreCase) >= 0
                   || lineSignature.IndexOf("充值", StringComparison.OrdinalIgnoreCase) >= 0
                   || lineSignature.IndexOf("赠送", StringComparison.OrdinalIgnoreCase) >= 0
                   || lineSignature.IndexOf("欠款", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Example: lines "卡号", "充值金额", "赠送", "确定" hit four anchors and contain a confirm word. The
        /// window also passes if it is at most 520x520 and is a popup or has 提示 in its title.
        /// </summary>
        private static bool IsRechargeCandidateWindow(string title, string candidateLineSignature, Rectangle bounds, bool isPopup)
        {
            if (string.IsNullOrWhiteSpace(candidateLineSignature))
            {
                return false;
            }

            var normalizedTitle = title ?? string.Empty;
            // Titles containing 充值办卡 are never treated as this recharge popup, whatever their
            // content.
            if (normalizedTitle.IndexOf("充值办卡", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            var anchorHits = RechargeWindowLineAnchors.Count(anchor => candidateLineSignature.IndexOf(anchor, StringComparison.OrdinalIgnoreCase) >= 0);
            if (anchorHits < 3)
            {
                return false;
            }

            var hasConfirmButton = candidateLineSignature.IndexOf("确认", StringComparison.OrdinalIgnoreCase) >= 0
                                   || candidateLineSignature.IndexOf("确定", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!hasConfirmButton)
            {
                return false;
            }

            if (bounds.Width > 520 || bounds.Height > 520)
            {
                return false;
            }

            return isPopup || normalizedTitle.IndexOf("提示", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool HasMeaningfulTitle(string title)
        {
            return !string.IsNullOrWhiteSpace(title);
        }

        private static bool ContainsBusinessPopupKeywordNormalized(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return false;
            }

            return BusinessPopupKeywords.Any(keyword => title.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Hashes each UTF-16 code unit in turn (XOR, then multiply) with unchecked wrap-around, so
        /// the id depends only on the key text and the same key gives the same id on every call.
        /// Masking with long.MaxValue clears the sign bit, so the id is never negative.
        /// </summary>
        private static long BuildStableNoticeId(string value)
        {
            unchecked
            {
                var hash = 14695981039346656037UL;
                var safeValue = value ?? string.Empty;
                for (var index = 0; index < safeValue.Length; index++)
                {
                    hash ^= safeValue[index];
                    hash *= 1099511628211UL;
                }

                return (long)hash & long.MaxValue;
            }
        }

        private static string MatchWindowValue(Regex regex, string text)
        {
            // Only the first match counts; null text or no match gives an empty string.
            var match = regex.Match(text ?? string.Empty);
            if (!match.Success)
            {
                return string.Empty;
            }

            return match.Groups["value"].Value.Trim();
        }

        /// <summary>
        /// Purges expired keys first (taking the same lock briefly), so a key older than two hours
        /// reads as not completed even before any other cleanup.
        /// </summary>
        private bool IsCompletedSignatureKey(string key)
        {
            CleanupCompletedSignatureKeys();
            lock (_completedSignatureSync)
            {
                return _completedSignatureKeys.ContainsKey(key ?? string.Empty);
            }
        }

        /// <summary>
        /// Blank keys are ignored; completing the same key again restarts its two-hour lifetime.
        /// </summary>
        private void MarkCompletedSignatureKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            CleanupCompletedSignatureKeys();
            lock (_completedSignatureSync)
            {
                _completedSignatureKeys[key] = DateTime.UtcNow;
            }
        }

        private void SetActiveSignatureWindow(IntPtr hwnd, string key)
        {
            lock (_activeSignatureWindowSync)
            {
                _activeSignatureWindowHandle = hwnd;
                _activeSignatureKey = key ?? string.Empty;
            }
        }

        /// <summary>
        /// Compares the key under the lock, so a key captured earlier can't wipe out a newer active
        /// window.
        /// </summary>
        private void ClearActiveSignatureWindow(string key)
        {
            lock (_activeSignatureWindowSync)
            {
                if (!string.Equals(_activeSignatureKey, key, StringComparison.Ordinal))
                {
                    return;
                }

                _activeSignatureWindowHandle = IntPtr.Zero;
                _activeSignatureKey = string.Empty;
            }
        }

        private bool IsDismissedSignatureWindow(IntPtr hwnd, string key)
        {
            lock (_activeSignatureWindowSync)
            {
                // Suppression needs the same non-zero handle and the same key; a new popup reusing
                // a handle with different content is not suppressed.
                return hwnd != IntPtr.Zero
                       && hwnd == _dismissedSignatureWindowHandle
                       && string.Equals(key ?? string.Empty, _dismissedSignatureKey, StringComparison.Ordinal);
            }
        }

        private void ClearDismissedSignatureWindowIfChanged(IntPtr hwnd, string key)
        {
            lock (_activeSignatureWindowSync)
            {
                if (_dismissedSignatureWindowHandle == IntPtr.Zero)
                {
                    return;
                }

                // The dismissal is dropped once the dismissed window is gone or hidden, or a
                // different window or different key is seen, so it can only ever block the popup
                // it was made for.
                if (!IsWindowAliveAndVisible(_dismissedSignatureWindowHandle)
                    || hwnd != _dismissedSignatureWindowHandle
                    || !string.Equals(key ?? string.Empty, _dismissedSignatureKey, StringComparison.Ordinal))
                {
                    _dismissedSignatureWindowHandle = IntPtr.Zero;
                    _dismissedSignatureKey = string.Empty;
                }
            }
        }

        private static string BuildActiveSignatureContentKey(string memberCardNumber, string consumptionAmount, string postBalance, string title)
        {
            // Null parts become empty, so the key always has four '|'-separated fields in the
            // order card, amount, post-balance, title.
            return string.Join("|", new[]
            {
                memberCardNumber ?? string.Empty,
                consumptionAmount ?? string.Empty,
                postBalance ?? string.Empty,
                title ?? string.Empty
            });
        }

        private void CleanupCompletedSignatureKeys()
        {
            lock (_completedSignatureSync)
            {
                if (_completedSignatureKeys.Count == 0)
                {
                    return;
                }

                // Anything completed before now minus two hours is removed; the keys are collected
                // first because a Dictionary can't be changed while it is being enumerated.
                var cutoff = DateTime.UtcNow - CompletedSignatureKeyLifetime;
                var expiredKeys = _completedSignatureKeys
                    .Where(item => item.Value < cutoff)
                    .Select(item => item.Key)
                    .ToArray();
                foreach (var expiredKey in expiredKeys)
                {
                    _completedSignatureKeys.Remove(expiredKey);
                }
            }
        }

        private static void TryClickCompletionButton(IntPtr hwnd)
        {
            try
            {
                // Searches all UI Automation descendants of the popup for buttons whose trimmed
                // name is exactly 结账 (checkout) and invokes the first one that supports
                // InvokePattern. Any exception is swallowed, so a failed click just leaves the
                // popup open.
                var root = AutomationElement.FromHandle(hwnd);
                if (root == null)
                {
                    return;
                }

                var buttons = root.FindAll(
                    TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button));

                foreach (AutomationElement button in buttons)
                {
                    var buttonText = (button.Current.Name ?? string.Empty).Trim();
                    if (!IsCompletionButtonText(buttonText))
                    {
                        continue;
                    }

                    if (button.TryGetCurrentPattern(InvokePattern.Pattern, out var invokePatternObject)
                        && invokePatternObject is InvokePattern invokePattern)
                    {
                        invokePattern.Invoke();
                        return;
                    }
                }
            }
            catch
            {
            }
        }

        private static bool IsCompletionButtonText(string text)
        {
            return string.Equals(text, "结账", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Capture with desktop-copy fallbacks enabled and the failure reason discarded.
        /// </summary>
        private static Bitmap CaptureWindow(IntPtr hwnd)
        {
            return CaptureWindow(hwnd, out _);
        }

        /// <summary>
        /// On an STA thread it captures directly; otherwise it runs the capture on a new background
        /// STA thread and waits up to 220 ms. A timeout or an exception gives null. Desktop-copy
        /// fallbacks are off, so other windows covering the target never appear in the projected
        /// image.
        /// </summary>
        private static Bitmap CaptureWindowForProjection(IntPtr hwnd)
        {
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                return CaptureWindowCore(hwnd, out _, false);
            }

            Bitmap result = null;
            Exception error = null;
            var completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var thread = new Thread(() =>
            {
                try
                {
                    result = CaptureWindowCore(hwnd, out _, false);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                finally
                {
                    completed.TrySetResult(true);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            // A timed-out helper thread keeps running in the background; this call returns null
            // without waiting for it, and the bitmap it makes later is disposed when it finishes.
            if (!completed.Task.Wait(220) || error != null)
            {
                completed.Task.ContinueWith(_ => result?.Dispose());
                return null;
            }

            return result;
        }

        private static Bitmap CaptureWindow(IntPtr hwnd, out string failureReason)
        {
            failureReason = string.Empty;

            // GDI 截图在 MTA 线程中不稳定，必要时切换到 STA 线程执行。
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                return CaptureWindowCore(hwnd, out failureReason, true);
            }

            Bitmap result = null;
            Exception error = null;
            string localFailureReason = string.Empty;
            var completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var thread = new Thread(() =>
            {
                try
                {
                    result = CaptureWindowCore(hwnd, out localFailureReason, true);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                finally
                {
                    completed.TrySetResult(true);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            // On timeout the reason is "capture-timeout"; if the helper threw, null is returned
            // with an empty reason.
            if (!completed.Task.Wait(220))
            {
                failureReason = "capture-timeout";
                completed.Task.ContinueWith(_ => result?.Dispose());
                return null;
            }
            if (error != null)
            {
                return null;
            }
            failureReason = localFailureReason;
            return result;
        }

        /// <summary>
        /// Tries in order: PrintWindow, PrintWindow with PW_RENDERFULLCONTENT, BitBlt from the
        /// window's own DC, and, when allowed, two copies from the screen at the window's position.
        /// The first success returns the bitmap, which the caller owns; if all fail it is disposed
        /// and the reason set to "capture-failed".
        /// </summary>
        private static Bitmap CaptureWindowCore(IntPtr hwnd, out string failureReason, bool allowDesktopFallback)
        {
            failureReason = string.Empty;
            if (!NativeMethods.TryGetWindowBounds(hwnd, out var rect))
            {
                failureReason = "no-bounds";
                return null;
            }

            var bitmap = new Bitmap(rect.Width, rect.Height);
            using var graphics = Graphics.FromImage(bitmap);
            var hdc = graphics.GetHdc();
            try
            {
                // PrintWindow asks the window to paint itself into the bitmap, which works even
                // when other windows cover it. The PW_RENDERFULLCONTENT retry asks for full
                // content rendering, which can include composited or hardware-drawn content.
                if (NativeMethods.PrintWindow(hwnd, hdc, 0))
                {
                    return bitmap;
                }

                if (NativeMethods.PrintWindow(hwnd, hdc, NativeMethods.PW_RENDERFULLCONTENT))
                {
                    return bitmap;
                }
            }
            catch
            {
            }
            finally
            {
                // The HDC must be released before the Graphics object draws or hands out a DC
                // again.
                graphics.ReleaseHdc(hdc);
            }

            try
            {
                // GetWindowDC covers the whole window, frame included, and BitBlt copies what is
                // currently rendered there.
                var windowDc = NativeMethods.GetWindowDC(hwnd);
                if (windowDc != IntPtr.Zero)
                {
                    var targetHdc = graphics.GetHdc();
                    try
                    {
                        if (NativeMethods.BitBlt(targetHdc, 0, 0, rect.Width, rect.Height, windowDc, 0, 0, NativeMethods.SRCCOPY))
                        {
                            return bitmap;
                        }

                        // The screen copy takes whatever is visible at the window's rectangle,
                        // including any window lying on top of it; this is why the projection path
                        // disables it.
                        if (allowDesktopFallback)
                        {
                            var desktopDc = NativeMethods.GetDC(IntPtr.Zero);
                            if (desktopDc != IntPtr.Zero)
                            {
                                try
                                {
                                    if (NativeMethods.BitBlt(targetHdc, 0, 0, rect.Width, rect.Height, desktopDc, rect.Left, rect.Top, NativeMethods.SRCCOPY))
                                    {
                                        return bitmap;
                                    }
                                }
                                finally
                                {
                                    NativeMethods.ReleaseDC(IntPtr.Zero, desktopDc);
                                }
                            }
                        }
                    }
                    finally
                    {
                        graphics.ReleaseHdc(targetHdc);
                        NativeMethods.ReleaseDC(hwnd, windowDc);
                    }
                }
            }
            catch
            {
            }

            try
            {
                // Reached when the window DC couldn't be obtained or an earlier step threw; it
                // retries the screen copy through a fresh Graphics on the same bitmap.
                if (allowDesktopFallback && rect.Width > 0 && rect.Height > 0)
                {
                    using var fallbackGraphics = Graphics.FromImage(bitmap);
                    var fallbackHdc = fallbackGraphics.GetHdc();
                    try
                    {
                        var desktopDc = NativeMethods.GetDC(IntPtr.Zero);
                        if (desktopDc != IntPtr.Zero)
                        {
                            try
                            {
                                if (NativeMethods.BitBlt(
                                        fallbackHdc,
                                        0,
                                        0,
                                        rect.Width,
                                        rect.Height,
                                        desktopDc,
                                        rect.Left,
                                        rect.Top,
                                        NativeMethods.SRCCOPY))
                                {
                                    return bitmap;
                                }
                            }
                            finally
                            {
                                NativeMethods.ReleaseDC(IntPtr.Zero, desktopDc);
                            }
                        }
                    }
                    finally
                    {
                        fallbackGraphics.ReleaseHdc(fallbackHdc);
                    }
                }
            }
            catch
            {
            }

            failureReason = "capture-failed";
            bitmap.Dispose();
            return null;
        }

        /// <summary>
        /// The window chosen by TryFindWindowWithScore and its score, which TryGetBestMatch uses to
        /// rank rules.
        /// </summary>
        private sealed class MatchResult
        {
            public MatchResult(IntPtr hwnd, int score)
            {
                Hwnd = hwnd;
                Score = score;
            }

            public IntPtr Hwnd { get; }
            public int Score { get; }
        }

        /// <summary>
        /// Identity fields are read once per window, with nulls turned into empty strings. The two
        /// content signatures are built only on first request and then reused for every rule scored
        /// against the same window.
        /// </summary>
        private sealed class CandidateWindowSnapshot
        {
            private string _contentSignature;
            private string _contentLineSignature;

            public CandidateWindowSnapshot(IntPtr hwnd, string title, string className, string processName, string exePath, Rectangle bounds, bool isPopup)
            {
                Hwnd = hwnd;
                Title = title ?? string.Empty;
                ClassName = className ?? string.Empty;
                ProcessName = processName ?? string.Empty;
                ExePath = exePath ?? string.Empty;
                Bounds = bounds;
                IsPopup = isPopup;
            }

            public IntPtr Hwnd { get; }
            public string Title { get; }
            public string ClassName { get; }
            public string ProcessName { get; }
            public string ExePath { get; }
            public Rectangle Bounds { get; }
            public bool IsPopup { get; }

            public string GetContentSignature()
            {
                if (_contentSignature == null)
                {
                    _contentSignature = BuildWindowContentSignature(Hwnd);
                }

                return _contentSignature;
            }

            public string GetContentLineSignature()
            {
                if (_contentLineSignature == null)
                {
                    _contentLineSignature = BuildWindowContentLineSignature(Hwnd);
                }

                return _contentLineSignature;
            }
        }

        /// <summary>
        /// Immutable after publication: it is replaced wholesale, never edited. Empty is one shared
        /// instance with a zero handle and no rule, so both HasPreview and HasWindow are false for
        /// it.
        /// </summary>
        private sealed class ProjectionPreviewCache
        {
            public IntPtr WindowHandle { get; set; } = IntPtr.Zero;
            public WindowMonitorRule MatchedRule { get; set; }
            public byte[] Bytes { get; set; } = Array.Empty<byte>();
            public DateTime CapturedAtUtc { get; set; } = DateTime.MinValue;
            public DateTime WindowMatchedAtUtc { get; set; } = DateTime.MinValue;
            /// <summary>
            /// HasPreview also needs image bytes, for the 220 ms byte reuse; HasWindow needs only a
            /// handle and rule, for the 700 ms recapture path.
            /// </summary>
            public bool HasPreview => WindowHandle != IntPtr.Zero && MatchedRule != null && Bytes.Length > 0;
            public bool HasWindow => WindowHandle != IntPtr.Zero && MatchedRule != null;
            public static ProjectionPreviewCache Empty { get; } = new ProjectionPreviewCache();
        }

        private sealed class PopupFamily
        {
            public int AverageCenterX { get; set; }
            public int AverageCenterY { get; set; }
            public int MaxWidth { get; set; }
            public int MaxHeight { get; set; }
            public string ExePath { get; set; } = string.Empty;
            public string ProcessName { get; set; } = string.Empty;
            public string ClassName { get; set; } = string.Empty;
            public WindowMonitorRule[] Rules { get; set; } = Array.Empty<WindowMonitorRule>();
        }

        /// <summary>
        /// A small topmost tool window without a taskbar entry, centred on screen.
        /// PickRuleFromNextClick ignores clicks on its handle, so it can't pick itself.
        /// </summary>
        private sealed class WindowPickInstructionForm : Form
        {
            public WindowPickInstructionForm()
            {
                FormBorderStyle = FormBorderStyle.FixedToolWindow;
                StartPosition = FormStartPosition.CenterScreen;
                TopMost = true;
                ShowInTaskbar = false;
                Width = 360;
                Height = 110;
                Text = "选择监控窗口";
                Controls.Add(new Label
                {
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Text = "请切换到目标软件并点击目标弹窗。\r\n15 秒内完成选择。"
                });
            }
        }
    }
}
