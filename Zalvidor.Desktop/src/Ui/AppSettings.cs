using System.Text.Encodings.Web;
using System.Text.Json;

namespace Zalvidor.Desktop.Ui;

/// Small persistent key/value store for user preferences, kept in one JSON
/// file under the platform config dir. All I/O is synchronous; saves are
/// guarded by a named mutex so concurrent Save calls from separate processes
/// don't corrupt the file. Values are written atomically (temp file + rename).
public static class AppSettings
{
    /// <summary>
    /// A --settings path overrides the default location.
    /// </summary>
    private static readonly string? FilePath = SettingsArg()
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "ZALVIDOR Desktop", "settings.json");

    private static string? SettingsArg()
    {
        string[] args = Environment.GetCommandLineArgs();
        var i = Array.IndexOf(args, "--settings");
        // A trailing --settings with no value is ignored.
        return i < 0 || i + 1 >= args.Length ? null : Path.GetFullPath(args[i + 1]);
    }

    private static Dictionary<string, string>? values;

    private static Dictionary<string, string> Values
    {
        get
        {
            // Loaded lazily on the first Get or Set, then kept.
            if (values != null) return values;
            // Fresh install: seed from the Electron app's settings once, so an
            // upgrade keeps the same preferences, but only if we've never saved.
            if (!File.Exists(FilePath) && SettingsArg() == null)
            {
                values = new Dictionary<string, string>();
                // values is assigned before the loop because Set reads Values and would otherwise
                // re-enter this getter.
                foreach (var (key, value) in ElectronSettings.Read()) Set(key, value);
                return values;
            }
            try
            {
                values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath!))
                    ?? new Dictionary<string, string>();
            }
            catch
            {
                // An unreadable or corrupt file starts from empty preferences in memory.
                values = new Dictionary<string, string>();
            }
            return values;
        }
    }

    public static string? Get(string key) => Values.GetValueOrDefault(key);

    public static void Set(string key, string? value)
    {
        // Memory is updated first, so the change holds for this session even if the disk write
        // fails.
        if (value == null) Values.Remove(key);
        else Values[key] = value;
        // Merge with the on-disk copy under a cross-process lock so several
        // writers don't overwrite each other's keys.
        Mutex? mutex = null;
        var locked = false;
        try
        {
            // Waits up to 2 seconds, then writes anyway without the lock. An abandoned mutex still
            // counts as acquired.
            try { mutex = new Mutex(false, "ZalvidorDesktopSettings"); locked = mutex.WaitOne(2000); }
            catch (AbandonedMutexException) { locked = true; }
            catch { }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            Dictionary<string, string> disk;
            try
            {
                disk = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath!))
                    ?? new Dictionary<string, string>();
            }
            catch (FileNotFoundException) { disk = new Dictionary<string, string>(); }
            catch (DirectoryNotFoundException) { disk = new Dictionary<string, string>(); }
            catch
            {
                // Any other read failure (corruption, permissions): fall back to
                // the in-memory copy so the whole file isn't wiped on next write.
                disk = new Dictionary<string, string>(Values);
            }
            if (value == null) disk.Remove(key);
            else disk[key] = value;
            // The temp name is per process, so concurrent writers never share a temp file.
            var temp = $"{FilePath}.{Environment.ProcessId}.tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(disk, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }));
            File.Move(temp, FilePath!, true);
            // The merged copy replaces memory, picking up keys saved by other processes.
            values = disk;
        }
        catch { }
        finally
        {
            // Releases only a mutex actually acquired; ReleaseMutex throws when the caller is not
            // the owner.
            if (locked) try { mutex!.ReleaseMutex(); } catch { }
            mutex?.Dispose();
        }
    }
}
