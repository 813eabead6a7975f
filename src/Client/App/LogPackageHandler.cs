using System.IO.Compression;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.App;

/// <summary>
/// Packs the logs, with what the session adds, into one zip file.
/// </summary>
public class LogPackageHandler
{
    /// <summary>
    /// Raised while packing with a fresh folder in the system temp folder; the handler writes its
    /// extra information there and returns the app shortcuts to include.
    /// </summary>
    public event Func<string, AppShortcutStore> OnSaveLogs;

    /// <summary>
    /// Zips the files of the log's folder and the handlers' extra files (under "extra/") into a
    /// new file in the system temp folder and returns its path.
    /// </summary>
    public string SaveLogs()
    {
        var name = $"client-logs-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}"[..40];
        var extraDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), name)).FullName;
        var zipPath = extraDir + ".zip";
        try
        {
            foreach (var handler in OnSaveLogs?.GetInvocationList().Cast<Func<string, AppShortcutStore>>() ?? [])
            {
                if (handler(extraDir) is { } shortcuts)
                {
                    File.WriteAllText(Path.Combine(extraDir, "app-shortcuts.json"), Serializer.ToJson(shortcuts));
                }
            }

            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            var logDir = string.IsNullOrEmpty(Log.LogFilePath) ? null : Path.GetDirectoryName(Path.GetFullPath(Log.LogFilePath));
            if (logDir != null && Directory.Exists(logDir))
            {
                foreach (var file in Directory.GetFiles(logDir).Where(f => f != zipPath))
                {
                    Add(zip, file, Path.GetFileName(file));
                }
            }

            foreach (var file in Directory.GetFiles(extraDir))
            {
                Add(zip, file, "extra/" + Path.GetFileName(file));
            }
        }
        finally
        {
            Directory.Delete(extraDir, true);
        }

        Log.Info($"Logs saved to {zipPath}");
        return zipPath;
    }

    private static void Add(ZipArchive zip, string file, string entryName)
    {
        // The log may be written while it is read.
        using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var target = zip.CreateEntry(entryName).Open();
        source.CopyTo(target);
    }
}
