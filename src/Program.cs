/*
 * Keeps one running copy of the app per user session and decides where its files live. Main takes
 * a named mutex. A later launch instead writes "show" to a named pipe, and the first copy's
 * background loop passes that to the UI thread to bring the main window forward. PersistencePaths
 * tries candidate roots in order and keeps the first where it can create a folder and write a
 * file. It builds every settings, log, ad, logo, signature and coupon path from that folder, then
 * copies older files over from the program folder. PairingPayload and ScanRecord only carry data,
 * and PairingPayload maps to JSON with fixed lower-case keys.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace ScanReceiver;

/// <summary>
/// The JsonProperty attributes fix the JSON keys, so renaming a property does not change the wire
/// format. Type starts as a fixed marker string, and the other members stay empty or zero until
/// set.
/// </summary>
public sealed class PairingPayload
{
    [JsonProperty("type")]
    public string Type { get; set; } = "scan_receiver_pair";

    [JsonProperty("host")]
    public string Host { get; set; } = string.Empty;

    [JsonProperty("port")]
    public int Port { get; set; }

    [JsonProperty("token")]
    public string Token { get; set; } = string.Empty;

    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;
}

public sealed class ScanRecord
{
    /// <summary>
    /// This is filled with the local clock when the record is constructed, unless the caller
    /// assigns another time.
    /// </summary>
    public DateTime Time { get; set; } = DateTime.Now;

    public string Code { get; set; } = string.Empty;

    public string Format { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;
}

public sealed class PersistencePaths
{
    private const string AppFolderName = "ScanReceiver";

    /// <summary>
    /// The constructor is private, so instances come only from Resolve, which also runs the legacy
    /// copy. Every path is a fixed name under one folder. CopyLegacyFilesIfNeeded repeats some of
    /// these names relative to the program folder, so a rename must change both places.
    /// </summary>
    private PersistencePaths(string dataDirectory)
    {
        DataDirectory = dataDirectory;
        ConfigPath = Path.Combine(dataDirectory, "config.json");
        LogPath = Path.Combine(dataDirectory, "logs", "scan.log");
        WindowTargetsPath = Path.Combine(dataDirectory, "window-targets.json");
        AdMediaDirectory = Path.Combine(dataDirectory, "ads");
        AdMediaManifestPath = Path.Combine(dataDirectory, "ads.json");
        CashierLogoPath = Path.Combine(dataDirectory, "cashier-logo");
        SignatureImageDirectory = Path.Combine(dataDirectory, "member-signatures");
        CouponStorePath = Path.Combine(dataDirectory, "coupons.json");
        CouponAssetDirectory = Path.Combine(dataDirectory, "coupons");
    }

    public string DataDirectory { get; }
    public string ConfigPath { get; }
    public string LogPath { get; }
    public string WindowTargetsPath { get; }
    public string AdMediaDirectory { get; }
    public string AdMediaManifestPath { get; }
    public string CashierLogoPath { get; }
    public string SignatureImageDirectory { get; }
    public string CouponStorePath { get; }
    public string CouponAssetDirectory { get; }

    /// <summary>
    /// A null root falls back to the system folder. Candidates are tried in order: local app data,
    /// then roaming app data, then temp, then baseDirectory.
    /// </summary>
    public static PersistencePaths Resolve(
        string baseDirectory,
        string? localAppDataRoot = null,
        string? roamingAppDataRoot = null,
        string? tempRoot = null)
    {
        var paths = new PersistencePaths(ResolveDataDirectory(
            localAppDataRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            roamingAppDataRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            tempRoot ?? Path.GetTempPath(),
            baseDirectory));
        // The copy runs only after a writable folder is chosen. Its exceptions are not caught
        // here.
        paths.CopyLegacyFilesIfNeeded(baseDirectory);
        return paths;
    }

    private static string ResolveDataDirectory(params string[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (TryPrepareDataDirectory(candidate, out var dataDirectory))
            {
                return dataDirectory;
            }
        }

        // This is reached only when every candidate failed. It retries the system temp path, which
        // was already tried if tempRoot was null.
        if (TryPrepareDataDirectory(Path.GetTempPath(), out var tempDataDirectory))
        {
            return tempDataDirectory;
        }

        // This last fallback is not created or tested, so it may not exist or be writable.
        return Path.Combine(Environment.CurrentDirectory, AppFolderName);
    }

    /// <summary>
    /// Returns true only when root\ScanReceiver can be created and a new file opened for writing in
    /// it. The out value is set even on failure, but callers read it only on true.
    /// </summary>
    private static bool TryPrepareDataDirectory(string? root, out string dataDirectory)
    {
        dataDirectory = string.Empty;
        if (string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        var probePath = string.Empty;
        try
        {
            dataDirectory = Path.Combine(root, AppFolderName);
            Directory.CreateDirectory(dataDirectory);
            // A GUID name with CreateNew never overwrites an existing file. A clash would throw
            // IOException and count as failure.
            probePath = Path.Combine(dataDirectory, $".write-test-{Guid.NewGuid():N}.tmp");
            using var probe = File.Open(probePath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException or NotSupportedException)
        {
            return false;
        }
        finally
        {
            // The probe stream is disposed when the try block exits, before this runs, so the file
            // can be deleted. A failed delete only leaves a stray file behind.
            TryDeleteFile(probePath);
        }
    }

    private void CopyLegacyFilesIfNeeded(string baseDirectory)
    {
        if (string.IsNullOrWhiteSpace(baseDirectory))
        {
            return;
        }

        // When the fallback lands on the program folder itself, source and destination would be
        // the same files, so nothing is copied.
        if (PathsEqual(DataDirectory, baseDirectory))
        {
            return;
        }

        // Only these five files are migrated. The ads, logo, signature and coupon asset folders
        // are not.
        CopyLegacyFileIfNeeded(Path.Combine(baseDirectory, "config.json"), ConfigPath);
        CopyLegacyFileIfNeeded(Path.Combine(baseDirectory, "logs", "scan.log"), LogPath);
        CopyLegacyFileIfNeeded(Path.Combine(baseDirectory, "window-targets.json"), WindowTargetsPath);
        CopyLegacyFileIfNeeded(Path.Combine(baseDirectory, "ads.json"), AdMediaManifestPath);
        CopyLegacyFileIfNeeded(Path.Combine(baseDirectory, "coupons.json"), CouponStorePath);
    }

    private static void CopyLegacyFileIfNeeded(string legacyPath, string destinationPath)
    {
        // An existing destination always wins, so each file is copied at most once and later edits
        // are never overwritten.
        if (!File.Exists(legacyPath) || File.Exists(destinationPath))
        {
            return;
        }

        // This step matters for the log, whose logs subfolder may not exist yet.
        var destinationDirectory = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrEmpty(destinationDirectory))
        {
            Directory.CreateDirectory(destinationDirectory);
        }

        File.Copy(legacyPath, destinationPath);
    }

    private static void TryDeleteFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
    }

    internal static bool PathsEqual(string left, string right)
    {
        // For example, "C:\App\" and "c:\app" compare equal: relative paths resolve against the
        // current directory and trailing separators are trimmed.
        return string.Equals(
            NormalizePath(left),
            NormalizePath(right),
            StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizePath(string path)
    {
        return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}

internal static class Program
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current session, so each signed-in session can run
    /// its own copy.
    /// </summary>
    private const string SingleInstanceMutexName = @"Local\BraraZoInteractiveScreen.SingleInstance";
    /// <summary>
    /// Pipe names reach across sessions, so the session id keeps each session's show requests with
    /// that session's copy, as the Local\ mutex does.
    /// </summary>
    private static readonly string SingleInstancePipeName = "BraraZoInteractiveScreen.SingleInstance.Show." + System.Diagnostics.Process.GetCurrentProcess().SessionId;
    private static Mutex? _singleInstanceMutex;
    private static MainForm? _mainForm;

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [STAThread]
    private static void Main()
    {
        // Ownership is requested at creation and held until Application.Run returns. The static
        // field keeps the mutex alive for the whole run.
        _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var createdNew);
        if (!createdNew)
        {
            NotifyExistingInstanceToShow();
            return;
        }

        // DPI awareness is set before any form is constructed.
        EnableProcessDpiAwareness();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        _mainForm = new MainForm();
        // _mainForm is assigned first so a show request can find it. A request that arrives before
        // the window handle exists fails inside ShowExistingMainWindow and is ignored.
        StartSingleInstancePipeServer();
        Application.Run(_mainForm);

        // The thread that created the mutex releases it, which ReleaseMutex requires.
        _singleInstanceMutex.ReleaseMutex();
        _singleInstanceMutex.Dispose();
    }

    private static void EnableProcessDpiAwareness()
    {
        try
        {
            _ = SetProcessDPIAware();
        }
        catch
        {
        }
    }

    private static void NotifyExistingInstanceToShow()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", SingleInstancePipeName, PipeDirection.Out);
            // Waits up to 800 ms for the first instance to listen. After a timeout this launch
            // simply exits.
            client.Connect(800);
            var payload = Encoding.UTF8.GetBytes("show");
            client.Write(payload, 0, payload.Length);
        }
        catch
        {
            // If the first instance is still starting or closing, ignore this launch.
        }
    }

    /// <summary>
    /// With one allowed instance, each loop pass serves one client, disposes the pipe and opens a
    /// fresh one. ReadToEndAsync finishes when the client disposes its stream after writing. The
    /// loop runs on a thread-pool thread, so it does not keep the process alive.
    /// </summary>
    private static void StartSingleInstancePipeServer()
    {
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    using var server = new NamedPipeServerStream(
                        SingleInstancePipeName,
                        PipeDirection.In,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync().ConfigureAwait(false);
                    using var reader = new StreamReader(server, Encoding.UTF8);
                    var command = await reader.ReadToEndAsync().ConfigureAwait(false);
                    // Any other text is ignored, and the match ignores case.
                    if (string.Equals(command, "show", StringComparison.OrdinalIgnoreCase))
                    {
                        ShowExistingMainWindow();
                    }
                }
                catch
                {
                    // Keep accepting launch requests for the lifetime of the application.
                }
            }
        });
    }

    private static void ShowExistingMainWindow()
    {
        // The field is copied to a local so the checks and the call use the same reference.
        var mainForm = _mainForm;
        if (mainForm is null || mainForm.IsDisposed)
        {
            return;
        }

        try
        {
            // This runs on the pipe thread, so the call is queued onto the UI thread without
            // waiting for it.
            mainForm.BeginInvoke(new Action(mainForm.ShowClientWindowFromExternalLaunch));
        }
        catch
        {
            // If the UI is disposing, no existing window remains to activate.
        }
    }
}
