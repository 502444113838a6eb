/*
 * Chooses and publishes coupon screens from cashier notices or manual requests, and keeps
 * campaigns and ignored payment amounts in one JSON file. A notice passes signature and
 * ignore-list checks and is matched against campaigns in stored order. It then passes a random
 * share and becomes the single latest notice, holding resolved asset paths and a display id.
 * Pollers fetch it through GetLatest, which resends it every few seconds until Acknowledge gets
 * its id or the retry window ends; after five minutes it is cleared. All mutable state is guarded
 * by _syncRoot, and methods ending in Unsafe expect the caller to hold it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using ScanReceiver.Models;

namespace ScanReceiver.Services;

public sealed class CouponService
{
    /// <summary>
    /// Shared by campaign selection and audio picking; every use locks on it because Random is not
    /// thread-safe.
    /// </summary>
    private static readonly Random RandomSource = new();
    /// <summary>
    /// Age after which the latest notice is cleared entirely, counted from its creation or last
    /// manual redisplay.
    /// </summary>
    private static readonly TimeSpan LatestNoticeTtl = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Minimum gap between two deliveries of the same unacknowledged notice through GetLatest.
    /// </summary>
    private static readonly TimeSpan NoticeRetryInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Once an unacknowledged notice is this old, GetLatest marks it failed and stops delivering
    /// it.
    /// </summary>
    private static readonly TimeSpan NoticeRetryWindow = TimeSpan.FromMinutes(1);
    private static readonly string[] AudioExtensions = [".mp3", ".wav", ".ogg"];
    private readonly string _storePath;
    private readonly string _assetDirectory;
    /// <summary>
    /// These three flags track the latest notice's delivery: acknowledged by the display, discarded
    /// after failure or a one-time redisplay, or waiting to be delivered once as a manual
    /// redisplay.
    /// </summary>
    private bool _latestAcknowledged;
    private bool _latestDiscarded;
    private bool _latestManualRedisplayPending;
    /// <summary>
    /// Raised after a notice is published, outside the lock, with a copy of the latest notice.
    /// </summary>
    public event EventHandler<CouponNoticeResponse>? NoticePublished;
    private readonly object _syncRoot = new();
    private List<CouponCampaign> _campaigns = [];
    private List<string> _ignoredPaymentAmounts = [];
    private CouponNoticeResponse _latest = new();
    /// <summary>
    /// MinValue in these three timestamps means not set, and the checks in GetLatest and
    /// IsLatestExpired skip a timestamp holding it.
    /// </summary>
    private DateTime _latestCreatedUtc = DateTime.MinValue;
    private DateTime _latestFirstDeliveredUtc = DateTime.MinValue;
    private DateTime _latestNextDeliveryUtc = DateTime.MinValue;
    /// <summary>
    /// One of none, pending, acknowledged, failed, manual-redisplay or redisplayed, read through
    /// GetDeliveryStatus.
    /// </summary>
    private string _latestDeliveryStatus = "none";
    /// <summary>
    /// Copied into each new notice and, through UpdateDisplayTimeout, into the current one.
    /// </summary>
    private int _displayTimeoutSeconds = 30;

    public CouponService(string storePath, string assetDirectory)
    {
        _storePath = storePath;
        _assetDirectory = assetDirectory;
        // The store is read before any other call, so a missing or unreadable file leaves empty
        // lists instead of failing construction.
        Load();
    }

    public IReadOnlyList<CouponCampaign> GetCampaigns()
    {
        lock (_syncRoot)
        {
            // Returns copies so callers can edit campaigns without changing stored state until
            // they save.
            return _campaigns.Select(Clone).ToArray();
        }
    }

    public IReadOnlyList<CouponCampaign> GetManualCampaigns(string hotkey)
    {
        // A blank hotkey matches nothing, even campaigns whose hotkey is also blank.
        if (string.IsNullOrWhiteSpace(hotkey))
        {
            return Array.Empty<CouponCampaign>();
        }

        lock (_syncRoot)
        {
            // Only manual campaigns are returned, comparing both mode and hotkey
            // case-insensitively.
            return _campaigns
                .Where(campaign => string.Equals(campaign.DispatchMode, "manual", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(campaign.ManualHotkey, hotkey, StringComparison.OrdinalIgnoreCase))
                .Select(Clone)
                .ToArray();
        }
    }

    public void SaveCampaigns(IEnumerable<CouponCampaign> campaigns)
    {
        lock (_syncRoot)
        {
            // Replaces the whole list: campaigns with a blank name are dropped and a null argument
            // clears all campaigns. The file is written while still holding the lock, so the
            // stored and in-memory lists stay equal.
            _campaigns = (campaigns ?? Enumerable.Empty<CouponCampaign>())
                .Select(Clone)
                .Where(campaign => !string.IsNullOrWhiteSpace(campaign.Name))
                .ToList();
            Persist();
        }
    }

    public IReadOnlyList<string> GetIgnoredPaymentAmounts()
    {
        lock (_syncRoot)
        {
            return _ignoredPaymentAmounts.ToArray();
        }
    }

    public void SaveIgnoredPaymentAmounts(IEnumerable<string> amounts)
    {
        lock (_syncRoot)
        {
            // Amounts are normalized, deduplicated and sorted before saving, so " 20.00" and "20"
            // are stored as one "20".
            _ignoredPaymentAmounts = NormalizeIgnoredAmounts(amounts).ToList();
            Persist();
        }
    }

    public void Upsert(CouponCampaign campaign)
    {
        if (campaign == null)
        {
            return;
        }

        lock (_syncRoot)
        {
            var next = Clone(campaign);
            // Ids compare case-insensitively; a campaign with a new id is appended, which places
            // it last in automatic matching order.
            var index = _campaigns.FindIndex(item => string.Equals(item.Id, next.Id, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                _campaigns[index] = next;
            }
            else
            {
                _campaigns.Add(next);
            }
            Persist();
        }
    }

    public CouponNoticeResponse GetLatest()
    {
        lock (_syncRoot)
        {
            // Expiry runs first, so a notice older than five minutes is wiped before any delivery
            // decision.
            ClearLatestIfExpiredUnsafe();
            if (!_latest.HasNotice || _latestAcknowledged || _latestDiscarded)
            {
                return new CouponNoticeResponse();
            }

            var now = DateTime.UtcNow;
            // Worked timing: a notice created at 0 s is returned by the first poll, say at 0 s,
            // which sets the next delivery to 3 s. Polls at 1 s and 2 s get an empty response and
            // the poll at 3 s gets it again. This repeats until it is acknowledged or a poll at 60
            // s or later marks it failed.
            if (_latestCreatedUtc != DateTime.MinValue && now - _latestCreatedUtc >= NoticeRetryWindow)
            {
                _latestDiscarded = true;
                _latestDeliveryStatus = "failed";
                return new CouponNoticeResponse();
            }

            if (_latestNextDeliveryUtc != DateTime.MinValue && now < _latestNextDeliveryUtc)
            {
                return new CouponNoticeResponse();
            }

            // Records only the first delivery; later deliveries leave it unchanged.
            if (_latestFirstDeliveredUtc == DateTime.MinValue)
            {
                _latestFirstDeliveredUtc = now;
            }

            var response = Clone(_latest);
            // A manual redisplay is handed out exactly once and then discarded, with no retries.
            if (_latestManualRedisplayPending)
            {
                _latestManualRedisplayPending = false;
                _latestDiscarded = true;
                _latestDeliveryStatus = "redisplayed";
            }
            else
            {
                _latestNextDeliveryUtc = now.Add(NoticeRetryInterval);
                _latestDeliveryStatus = "pending";
            }
            return response;
        }
    }

    public bool Acknowledge(long displayId)
    {
        lock (_syncRoot)
        {
            // Only the current display id is accepted, so acknowledging an older notice returns
            // false and does not stop delivery of a newer one.
            if (!_latest.HasNotice || _latest.DisplayId != displayId)
            {
                return false;
            }

            _latestAcknowledged = true;
            // Clearing the discard flag lets PeekLatestForLocalDisplay keep returning the
            // acknowledged notice until it expires.
            _latestDiscarded = false;
            _latestManualRedisplayPending = false;
            _latestDeliveryStatus = "acknowledged";
            return true;
        }
    }

    public string GetDeliveryStatus()
    {
        lock (_syncRoot)
        {
            return _latestDeliveryStatus;
        }
    }

    public void UpdateDisplayTimeout(int timeoutSeconds)
    {
        lock (_syncRoot)
        {
            // Stored without range checks; the current notice takes the value too, while copies
            // already handed out keep the old one.
            _displayTimeoutSeconds = timeoutSeconds;
            if (_latest.HasNotice)
            {
                _latest.TimeoutSeconds = timeoutSeconds;
            }
        }
    }

    public void RequestRedisplayLatest()
    {
        lock (_syncRoot)
        {
            ClearLatestIfExpiredUnsafe();
            if (!_latest.HasNotice)
            {
                return;
            }

            // A new display id keeps the redisplay distinct from the acknowledged notice.
            // Resetting the creation time restarts both the five-minute expiry and the one-minute
            // retry window.
            _latest.DisplayId = CreateNextDisplayId(_latest.DisplayId);
            _latestCreatedUtc = DateTime.UtcNow;
            _latestFirstDeliveredUtc = DateTime.MinValue;
            _latestNextDeliveryUtc = DateTime.MinValue;
            _latestAcknowledged = false;
            _latestDiscarded = false;
            _latestManualRedisplayPending = true;
            _latestDeliveryStatus = "manual-redisplay";
        }
    }

    public bool TryOpenLatestAsset(string kind, out byte[] bytes, out string contentType, string fileName = "")
    {
        bytes = Array.Empty<byte>();
        contentType = "application/octet-stream";
        string? path;
        lock (_syncRoot)
        {
            ClearLatestIfExpiredUnsafe();
            // Only the path is chosen under the lock, and the file is read afterwards without it.
            // For layers, Path.GetFileName keeps only the final part of the name, so only a file
            // directly in the asset directory is looked up.
            path = kind switch
            {
                "qr" => _latest.QrImagePath,
                "background" => _latest.BackgroundImagePath,
                "audio" => _latest.AudioPath,
                "layer" => ResolveAssetPath(Path.GetFileName(fileName ?? string.Empty)),
                _ => string.Empty
            };
        }
        // Unknown kinds, unresolved assets and files removed since publishing all return false.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }
        bytes = File.ReadAllBytes(path);
        contentType = GetContentType(path);
        // An empty file also returns false, though the content type is still set.
        return bytes.Length > 0;
    }

    public void HandleCashierNotice(CashierNoticeResponse notice)
    {
        if (notice == null || !notice.HasNotice)
        {
            return;
        }

        // Notices that need a signature never produce a coupon.
        if (notice.RequiresSignature)
        {
            return;
        }

        var isGroupBuyNotice = string.Equals(notice.NoticeType, "groupbuy", StringComparison.OrdinalIgnoreCase);
        // Unparseable amounts become 0; group-buy notices skip both the ignore list and amount
        // matching.
        var amount = ParseDecimal(notice.Amount);
        if (!isGroupBuyNotice && IsIgnoredPaymentAmount(amount))
        {
            return;
        }

        // Falls back to the current local time when the timestamp does not parse, so schedule
        // checks then use the arrival time.
        var paymentTime = ParseDateTime(notice.Timestamp);
        var campaigns = GetCampaigns()
            .Where(campaign => MatchesCampaign(campaign, amount, paymentTime, isGroupBuyNotice))
            .ToList();
        if (campaigns.Count == 0)
        {
            return;
        }

        // The first match in stored order wins; later matches are not tried even when the random
        // share below rejects the first.
        var campaign = campaigns[0];
        // Example: with RandomRatio 30, a roll from 1 to 100 publishes only on 1 to 30, about 30
        // percent of the time. A ratio of 0 never publishes and 100 or more skips the roll. Only
        // auto campaigns are rolled, so group-buy campaigns always publish.
        if (string.Equals(campaign.DispatchMode, "auto", StringComparison.OrdinalIgnoreCase) && campaign.RandomRatio < 100)
        {
            int roll;
            lock (RandomSource)
            {
                roll = RandomSource.Next(1, 101);
            }
            if (roll > campaign.RandomRatio)
            {
                return;
            }
        }

        // Asset paths are resolved before taking the lock because they touch the file system;
        // missing files become empty paths.
        var qrImagePath = ResolveAssetPath(campaign.QrImageFileName);
        var backgroundImagePath = ResolveAssetPath(campaign.BackgroundImageFileName);
        var audioPath = ResolveCampaignAudioPath(campaign);
        lock (_syncRoot)
        {
            // Replacing _latest drops any pending or unacknowledged notice, and the reset starts
            // the new one as pending.
            var displayId = CreateNextDisplayId(_latest.DisplayId);
            _latest = CreateNotice(campaign, qrImagePath, backgroundImagePath, audioPath, displayId);
            _latestCreatedUtc = DateTime.UtcNow;
            ResetDeliveryStateUnsafe();
        }
        // Handlers get a fresh copy rather than the stored object, so they cannot change the
        // stored notice.
        NoticePublished?.Invoke(this, PeekLatestForLocalDisplay());
    }

    public bool PublishManualCampaign(string campaignId)
    {
        if (string.IsNullOrWhiteSpace(campaignId))
        {
            return false;
        }

        CouponCampaign? campaign;
        lock (_syncRoot)
        {
            // Any campaign with this id is published, whatever its dispatch mode, schedule or
            // random share.
            campaign = _campaigns.FirstOrDefault(item => string.Equals(item.Id, campaignId, StringComparison.OrdinalIgnoreCase));
        }
        if (campaign == null)
        {
            return false;
        }

        var qrImagePath = ResolveAssetPath(campaign.QrImageFileName);
        var backgroundImagePath = ResolveAssetPath(campaign.BackgroundImageFileName);
        var audioPath = ResolveCampaignAudioPath(campaign);
        lock (_syncRoot)
        {
            var displayId = CreateNextDisplayId(_latest.DisplayId);
            _latest = CreateNotice(campaign, qrImagePath, backgroundImagePath, audioPath, displayId);
            _latestCreatedUtc = DateTime.UtcNow;
            ResetDeliveryStateUnsafe();
        }
        NoticePublished?.Invoke(this, PeekLatestForLocalDisplay());
        return true;
    }

    public CouponNoticeResponse PeekLatestForLocalDisplay()
    {
        lock (_syncRoot)
        {
            ClearLatestIfExpiredUnsafe();
            // A discarded notice, whether failed or already redisplayed, is hidden here too, while
            // acknowledged ones still show.
            return _latest.HasNotice && !_latestDiscarded
                ? Clone(_latest)
                : new CouponNoticeResponse();
        }
    }

    private bool MatchesCampaign(CouponCampaign campaign, decimal amount, DateTime paymentTime, bool isGroupBuyNotice)
    {
        // A group-buy campaign matches only group-buy notices, and every other campaign matches
        // only payment notices.
        var isGroupBuyCampaign = string.Equals(campaign.DispatchMode, "groupbuy", StringComparison.OrdinalIgnoreCase);
        if (isGroupBuyCampaign != isGroupBuyNotice)
        {
            return false;
        }

        if (!isGroupBuyCampaign && !MatchesAmount(campaign, amount))
        {
            return false;
        }
        if (!MatchesSchedule(campaign, paymentTime))
        {
            return false;
        }
        // Manual campaigns pass the other checks but are always rejected here, so they are reached
        // only through hotkeys or PublishManualCampaign.
        return !string.Equals(campaign.DispatchMode, "manual", StringComparison.OrdinalIgnoreCase);
    }

    private static bool MatchesAmount(CouponCampaign campaign, decimal amount)
    {
        // Any mode other than eq means at least. With PaymentAmount 30, a payment of 45 matches,
        // while eq needs exactly 30.
        return string.Equals(campaign.PaymentMatchMode, "eq", StringComparison.OrdinalIgnoreCase)
            ? amount == campaign.PaymentAmount
            : amount >= campaign.PaymentAmount;
    }

    private static bool MatchesSchedule(CouponCampaign campaign, DateTime paymentTime)
    {
        if (!MatchesTimeRanges(campaign.TimeRanges, paymentTime))
        {
            return false;
        }

        // Schedule types compare case-sensitively, and any value other than weekly or monthly
        // needs only the time window. For monthly, days past the month's end fall on its last day:
        // day 31 in a 28-day February matches the 28th, and both 30 and 31 match April 30.
        return campaign.ScheduleType switch
        {
            "weekly" => campaign.Weekdays.Contains(NormalizeWeekday(paymentTime.DayOfWeek)),
            "monthly" => campaign.MonthDays.Any(day => Math.Min(day, DateTime.DaysInMonth(paymentTime.Year, paymentTime.Month)) == paymentTime.Day),
            _ => true
        };
    }

    private static bool MatchesTimeRanges(string ranges, DateTime paymentTime)
    {
        // No ranges means any time of day matches.
        if (string.IsNullOrWhiteSpace(ranges))
        {
            return true;
        }

        var time = paymentTime.TimeOfDay;
        // Entries are split on line breaks, semicolons, or a full-width comma or period, and each
        // entry is one range such as 09:00-11:30 or 14:00~17:00.
        foreach (var item in ranges.Split(['\r', '\n', ';', '，', '。'], StringSplitOptions.RemoveEmptyEntries))
        {
            var text = item.Trim();
            if (text.Length == 0)
            {
                continue;
            }

            // Both ends are inclusive and compared on time of day only, so a range whose start is
            // later than its end matches no time. Entries that do not split in two or do not parse
            // are skipped, and if none matches the result is false.
            var parts = text.Split(['-', '—', '~', '～'], 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2
                && TryParseTime(parts[0], out var start)
                && TryParseTime(parts[1], out var end)
                && time >= start
                && time <= end)
            {
                return true;
            }
        }
        return false;
    }

    private static bool TryParseTime(string value, out TimeSpan time)
    {
        // Plain forms such as 9:00 parse as a TimeSpan; anything else is tried as a date-time in
        // the current culture and its time of day is used.
        if (TimeSpan.TryParse(value.Trim(), out time))
        {
            return true;
        }
        if (DateTime.TryParse(value.Trim(), out var dateTime))
        {
            time = dateTime.TimeOfDay;
            return true;
        }
        time = TimeSpan.Zero;
        return false;
    }

    private static int NormalizeWeekday(DayOfWeek dayOfWeek)
    {
        // Maps Monday through Sunday to 1 through 7, the numbering Weekdays is compared with.
        return dayOfWeek == DayOfWeek.Sunday ? 7 : (int)dayOfWeek;
    }

    private string ResolveAssetPath(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return string.Empty;
        }

        var filePath = Path.Combine(_assetDirectory, fileName);
        // Returns an empty path when the file is missing, so notices carry only paths that existed
        // at publish time.
        return File.Exists(filePath) ? filePath : string.Empty;
    }

    private string ResolveCampaignAudioPath(CouponCampaign campaign)
    {
        // Path.GetFileName keeps only the last segment of the configured name, so the folder is
        // always looked for directly under the asset directory.
        var folderName = Path.GetFileName((campaign.AudioDirectoryName ?? string.Empty).Trim());
        if (!string.IsNullOrWhiteSpace(folderName))
        {
            var folderPath = Path.Combine(_assetDirectory, folderName);
            if (Directory.Exists(folderPath))
            {
                // Only top-level .mp3, .wav and .ogg files count, and sorting gives the random
                // index a stable order to pick from.
                var files = Directory.GetFiles(folderPath, "*.*", SearchOption.TopDirectoryOnly)
                    .Where(path => AudioExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                if (files.Length > 0)
                {
                    lock (RandomSource)
                    {
                        return files[RandomSource.Next(files.Length)];
                    }
                }
            }
        }

        // Used when no folder is set, or the folder is missing or holds no audio.
        return ResolveAssetPath(campaign.AudioFileName);
    }

    private CouponNoticeResponse CreateNotice(
        CouponCampaign campaign,
        string qrImagePath,
        string backgroundImagePath,
        string audioPath,
        long displayId)
    {
        // Layers are copied so later campaign edits do not reach the published notice, and the
        // timeout comes from the current setting, not the campaign.
        return new CouponNoticeResponse
        {
            Success = true,
            HasNotice = true,
            CampaignId = campaign.Id,
            CampaignName = campaign.Name,
            QrImageFileName = campaign.QrImageFileName,
            QrOffsetX = campaign.QrOffsetX,
            QrOffsetY = campaign.QrOffsetY,
            QrImagePath = qrImagePath,
            BackgroundImagePath = backgroundImagePath,
            AudioPath = audioPath,
            TopText = campaign.TopText,
            BottomText = campaign.BottomText,
            TextLayers = CloneLayers(campaign.TextLayers),
            BackgroundColor = campaign.BackgroundColor,
            TextColor = campaign.TextColor,
            TimeoutSeconds = _displayTimeoutSeconds,
            DisplayId = displayId
        };
    }

    private void Load()
    {
        lock (_syncRoot)
        {
            if (!File.Exists(_storePath))
            {
                _campaigns = [];
                _ignoredPaymentAmounts = [];
                return;
            }

            try
            {
                // A null result, such as from an empty file, gives empty lists.
                var state = JsonConvert.DeserializeObject<CouponConfigState>(File.ReadAllText(_storePath));
                // Campaigns are taken as deserialized, without the blank-name filter applied when
                // saving.
                _campaigns = state?.Campaigns ?? [];
                _ignoredPaymentAmounts = NormalizeIgnoredAmounts(state?.IgnoredPaymentAmounts).ToList();
            }
            catch (Exception exception)
            {
                WriteRuntimeLog("coupon-config-load-failed", $"{_storePath}|{exception.GetType().Name}|{exception.Message}");
                // The unreadable file is copied aside and left in place, and the next save
                // overwrites it.
                BackupInvalidStoreFile();
                _campaigns = [];
                _ignoredPaymentAmounts = [];
            }
        }
    }

    /// <summary>
    /// Called with _syncRoot held; it writes the full state and creates the directory on first
    /// save.
    /// </summary>
    private void Persist()
    {
        var directory = Path.GetDirectoryName(_storePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }
        var content = JsonConvert.SerializeObject(new CouponConfigState
        {
            Campaigns = _campaigns,
            IgnoredPaymentAmounts = _ignoredPaymentAmounts
        }, Formatting.Indented);
        // Write failures are not caught and reach the caller of the save method, after the
        // in-memory lists were already replaced.
        File.WriteAllText(_storePath, content);
    }

    private void BackupInvalidStoreFile()
    {
        try
        {
            if (!File.Exists(_storePath))
            {
                return;
            }

            // The timestamp has one-second resolution and overwrite is off, so a second backup
            // within the same second fails and is only logged.
            var backupPath = _storePath + ".invalid-" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".bak";
            File.Copy(_storePath, backupPath, false);
            WriteRuntimeLog("coupon-config-invalid-backup", backupPath);
        }
        catch (Exception exception)
        {
            WriteRuntimeLog("coupon-config-invalid-backup-failed", exception.GetType().Name + "|" + exception.Message);
        }
    }

    private static void WriteRuntimeLog(string status, string message)
    {
        // Any failure while logging is swallowed, so logging never interrupts loading.
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ScanReceiver",
                "logs",
                "app-runtime.log");
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // Line breaks in the message are escaped, so each entry stays on one tab-separated
            // line.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\t{status}\t{(message ?? string.Empty).Replace("\r", "\\r").Replace("\n", "\\n")}";
            File.AppendAllLines(path, [line], new UTF8Encoding(false));
        }
        catch
        {
        }
    }

    private bool IsIgnoredPaymentAmount(decimal amount)
    {
        // Both sides use the same normalized text, so a payment of 20.00 matches a stored "20".
        var normalized = NormalizeAmount(amount);
        return _ignoredPaymentAmounts.Any(item => string.Equals(item, normalized, StringComparison.OrdinalIgnoreCase));
    }

    private static IEnumerable<string> NormalizeIgnoredAmounts(IEnumerable<string>? amounts)
    {
        // Unparseable entries normalize to empty text and are dropped before sorting, so the
        // numeric sort sees only parseable values.
        return (amounts ?? Enumerable.Empty<string>())
            .Select(NormalizeAmountText)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(item => decimal.Parse(item, CultureInfo.InvariantCulture))
            .ToArray();
    }

    private static string NormalizeAmountText(string value)
    {
        var text = value?.Trim() ?? string.Empty;
        // Invariant culture with NumberStyles.Number accepts thousands separators and a leading
        // sign, so "1,000.50" becomes "1000.5".
        if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
        {
            return string.Empty;
        }

        return NormalizeAmount(amount);
    }

    private static string NormalizeAmount(decimal amount)
    {
        // Keeps at most two decimals and drops trailing zeros: 12.50 gives "12.5" and 20.00 gives
        // "20".
        return amount.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private static decimal ParseDecimal(string value)
    {
        // Parses in the current culture, unlike the ignore list, and gives 0 when parsing fails.
        return decimal.TryParse(value, out var parsed) ? parsed : 0m;
    }

    private static DateTime ParseDateTime(string value)
    {
        return DateTime.TryParse(value, out var parsed) ? parsed : DateTime.Now;
    }

    private static CouponCampaign Clone(CouponCampaign source)
    {
        // Makes a deep copy: arrays and text layers are new, and null Weekdays or MonthDays become
        // empty arrays.
        return new CouponCampaign
        {
            Id = source.Id,
            Name = source.Name,
            PaymentAmount = source.PaymentAmount,
            PaymentMatchMode = source.PaymentMatchMode,
            DispatchMode = source.DispatchMode,
            RandomRatio = source.RandomRatio,
            ManualHotkey = source.ManualHotkey,
            QrImageFileName = source.QrImageFileName,
            QrOffsetX = source.QrOffsetX,
            QrOffsetY = source.QrOffsetY,
            ScheduleType = source.ScheduleType,
            Weekdays = source.Weekdays?.ToArray() ?? [],
            MonthDays = source.MonthDays?.ToArray() ?? [],
            TimeRanges = source.TimeRanges,
            TopText = source.TopText,
            BottomText = source.BottomText,
            TextLayers = CloneLayers(source.TextLayers),
            BackgroundImageFileName = source.BackgroundImageFileName,
            BackgroundColor = source.BackgroundColor,
            TextColor = source.TextColor,
            AudioFileName = source.AudioFileName,
            AudioDirectoryName = source.AudioDirectoryName
        };
    }

    private static CouponNoticeResponse Clone(CouponNoticeResponse source)
    {
        // Used for every notice handed to pollers and event handlers, so they cannot change the
        // stored notice.
        return new CouponNoticeResponse
        {
            Success = source.Success,
            HasNotice = source.HasNotice,
            CampaignId = source.CampaignId,
            CampaignName = source.CampaignName,
            QrImageFileName = source.QrImageFileName,
            QrOffsetX = source.QrOffsetX,
            QrOffsetY = source.QrOffsetY,
            QrImagePath = source.QrImagePath,
            BackgroundImagePath = source.BackgroundImagePath,
            AudioPath = source.AudioPath,
            TopText = source.TopText,
            BottomText = source.BottomText,
            TextLayers = CloneLayers(source.TextLayers),
            BackgroundColor = source.BackgroundColor,
            TextColor = source.TextColor,
            TimeoutSeconds = source.TimeoutSeconds,
            DisplayId = source.DisplayId
        };
    }

    private static long CreateNextDisplayId(long previous)
    {
        var current = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Ids follow the clock in milliseconds but always exceed the previous id: with a previous
        // id of 1000, a clock reading of 1000 gives 1001, while 1500 gives 1500.
        return current <= previous ? previous + 1 : current;
    }

    /// <summary>
    /// Called with _syncRoot held; it marks the notice as pending, with no delivery times and no
    /// acknowledgement, as for a newly published notice.
    /// </summary>
    private void ResetDeliveryStateUnsafe()
    {
        _latestFirstDeliveredUtc = DateTime.MinValue;
        _latestNextDeliveryUtc = DateTime.MinValue;
        _latestAcknowledged = false;
        _latestDiscarded = false;
        _latestManualRedisplayPending = false;
        _latestDeliveryStatus = "pending";
    }

    private static CouponTextLayer[] CloneLayers(CouponTextLayer[]? layers)
    {
        // A blank layer kind is stored as text, and a null array becomes empty.
        return (layers ?? []).Select(layer => new CouponTextLayer
        {
            Text = layer.Text,
            Kind = string.IsNullOrWhiteSpace(layer.Kind) ? "text" : layer.Kind,
            ImageFileName = layer.ImageFileName,
            X = layer.X,
            Y = layer.Y,
            Width = layer.Width,
            Height = layer.Height,
            DesignWidth = layer.DesignWidth,
            DesignHeight = layer.DesignHeight,
            FontSize = layer.FontSize,
            Rotation = layer.Rotation,
            LetterSpacing = layer.LetterSpacing,
            Color = layer.Color,
            Bold = layer.Bold,
            Italic = layer.Italic,
            Visible = layer.Visible
        }).ToArray();
    }

    private bool IsLatestExpired()
    {
        // Age counts from _latestCreatedUtc, which RequestRedisplayLatest resets, so a redisplay
        // gets another five minutes.
        return _latest.HasNotice
            && _latestCreatedUtc != DateTime.MinValue
            && DateTime.UtcNow - _latestCreatedUtc >= LatestNoticeTtl;
    }

    private void ClearLatestIfExpiredUnsafe()
    {
        if (!IsLatestExpired())
        {
            return;
        }

        // Clears the notice itself, so later lookups by kind find no path.
        _latest = new CouponNoticeResponse();
        _latestCreatedUtc = DateTime.MinValue;
        ResetDeliveryStateUnsafe();
        _latestDeliveryStatus = "none";
    }

    private static string GetContentType(string path)
    {
        // Any extension not listed, including .png, is served as image/png.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".mp3" => "audio/mpeg",
            ".wav" => "audio/wav",
            ".ogg" => "audio/ogg",
            _ => "image/png"
        };
    }
}
