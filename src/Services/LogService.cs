/*
 * Keeps the scan log: every ScanRecord added is shown in the main window's recent list and, unless
 * the retention setting says not to save, appended to the log file as one JSON object per line.
 * The retention setting (AppConfig.RecordRetentionDays) is 0 for "不保存", -1 for "永久保存", or a
 * day count. With 0 nothing is written, the file is deleted and the list is emptied when the
 * setting is applied, so only records added afterwards, in this session, are listed. With N days,
 * records older than N days are dropped from the list and the file whenever the setting is applied
 * and when an add finds an expired record in the file.
 * Records are kept in the order they were added, and Recent lists them newest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace ScanReceiver.Services;

public sealed class LogService
{
    /// <summary>
    /// How many records the recent list holds; older ones stay in the file only.
    /// </summary>
    private const int MaxRecentRecords = 200;
    private static readonly Encoding FileEncoding = new UTF8Encoding(false);
    private readonly string _path;
    private readonly object _syncRoot = new();
    /// <summary>
    /// Newest first, at most MaxRecentRecords entries.
    /// </summary>
    private readonly List<ScanRecord> _recent = new();
    private int _retentionDays;
    /// <summary>
    /// Time of the oldest record believed to be in the file, or null when the file holds none;
    /// lets Add decide cheaply whether the file needs pruning.
    /// </summary>
    private DateTime? _oldestPersistedTime;

    public LogService(string path, int retentionDays)
    {
        _path = path;
        _retentionDays = retentionDays;
        lock (_syncRoot)
        {
            // With 0 the file's records belong to earlier sessions and are dropped with it.
            var records = retentionDays == 0 ? new List<ScanRecord>() : ReadFile();
            _recent.AddRange(records.AsEnumerable().Reverse().Take(MaxRecentRecords));
            _oldestPersistedTime = records.Count == 0 ? null : records.Min(record => record.Time);
            ApplyRetention();
        }
    }

    /// <summary>
    /// A snapshot, newest first; later adds do not change a list already handed out.
    /// </summary>
    public IReadOnlyList<ScanRecord> Recent
    {
        get
        {
            lock (_syncRoot)
            {
                return _recent.ToArray();
            }
        }
    }

    /// <summary>
    /// The record always reaches the recent list; file errors are thrown after that, so callers
    /// that ignore them still see the record.
    /// </summary>
    public void Add(ScanRecord record)
    {
        if (record is null)
        {
            return;
        }

        lock (_syncRoot)
        {
            _recent.Insert(0, record);
            if (_recent.Count > MaxRecentRecords)
            {
                _recent.RemoveRange(MaxRecentRecords, _recent.Count - MaxRecentRecords);
            }

            if (_retentionDays == 0)
            {
                return;
            }

            // Records in the file may have expired since the last prune.
            if (_retentionDays > 0 && _oldestPersistedTime < GetCutoff())
            {
                ApplyRetention();
            }

            EnsureDirectory();
            File.AppendAllText(_path, JsonConvert.SerializeObject(record) + Environment.NewLine, FileEncoding);
            if (_oldestPersistedTime is null || record.Time < _oldestPersistedTime)
            {
                _oldestPersistedTime = record.Time;
            }
        }
    }

    /// <summary>
    /// Called on every UI refresh, so an unchanged value only prunes what has expired since.
    /// </summary>
    public void SetRetentionDays(int days)
    {
        lock (_syncRoot)
        {
            // Switching to 0 discards what was kept so far; later records stay for this session.
            if (days == 0 && _retentionDays != 0)
            {
                _recent.Clear();
            }

            _retentionDays = days;
            ApplyRetention();
        }
    }

    /// <summary>
    /// Runs under _syncRoot. Any negative value keeps everything.
    /// </summary>
    private void ApplyRetention()
    {
        if (_retentionDays < 0)
        {
            return;
        }

        if (_retentionDays == 0)
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }

            _oldestPersistedTime = null;
            return;
        }

        var cutoff = GetCutoff();
        _recent.RemoveAll(record => record.Time < cutoff);
        if (_oldestPersistedTime is null || _oldestPersistedTime >= cutoff)
        {
            return;
        }

        var kept = ReadFile().Where(record => record.Time >= cutoff).ToList();
        var tempPath = _path + ".tmp";
        File.WriteAllLines(tempPath, kept.Select(record => JsonConvert.SerializeObject(record)), FileEncoding);
        File.Delete(_path);
        File.Move(tempPath, _path);
        _oldestPersistedTime = kept.Count == 0 ? null : kept.Min(record => record.Time);
    }

    private DateTime GetCutoff() => DateTime.Now.AddDays(-_retentionDays);

    /// <summary>
    /// Returns the file's records in file order; unreadable lines are skipped.
    /// </summary>
    private List<ScanRecord> ReadFile()
    {
        var records = new List<ScanRecord>();
        if (!File.Exists(_path))
        {
            return records;
        }

        foreach (var line in File.ReadAllLines(_path, FileEncoding))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            try
            {
                var record = JsonConvert.DeserializeObject<ScanRecord>(line);
                if (record is not null)
                {
                    records.Add(record);
                }
            }
            catch (JsonException)
            {
            }
        }

        return records;
    }

    private void EnsureDirectory()
    {
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }
}
