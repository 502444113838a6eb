/*
 * Reads and writes the watched-window rules (window-targets.json) as an indented JSON array of
 * WindowMonitorRule. WindowMonitorService loads the list once and saves the whole list after each
 * change.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using ScanReceiver.Models;

namespace ScanReceiver.Services;

public sealed class WindowTargetStore
{
    private readonly string _path;

    public WindowTargetStore(string path)
    {
        _path = path;
    }

    /// <summary>
    /// A missing file or one that is not a rule array gives an empty list, so a damaged file never
    /// stops the program from starting; the next save replaces it. Null entries are dropped.
    /// </summary>
    public List<WindowMonitorRule> Load()
    {
        if (!File.Exists(_path))
        {
            return new List<WindowMonitorRule>();
        }

        try
        {
            var rules = JsonConvert.DeserializeObject<List<WindowMonitorRule>>(File.ReadAllText(_path, Encoding.UTF8));
            return rules?.Where(rule => rule is not null).ToList() ?? new List<WindowMonitorRule>();
        }
        catch (JsonException)
        {
            return new List<WindowMonitorRule>();
        }
    }

    /// <summary>
    /// Write errors reach the caller.
    /// </summary>
    public void Save(IEnumerable<WindowMonitorRule> rules)
    {
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonConvert.SerializeObject(rules.ToList(), Formatting.Indented);
        File.WriteAllText(_path, json, new UTF8Encoding(false));
    }
}
