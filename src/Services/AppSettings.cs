/*
 * Holds the user settings and reads or writes them as indented JSON at one fixed path under the
 * user's application-data folder. Load is static and returns a new instance, and Save writes the
 * current instance back, so callers load once, change properties, then save.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace NetDetect.Services;

/// <summary>
/// User settings kept as JSON in the application-data folder. A missing or unreadable file gives
/// the defaults, which match the services' own defaults.
/// </summary>
public class AppSettings
{
    public string PingTarget { get; set; } = "8.8.8.8";
    public bool SoundEnabled { get; set; } = true;
    public bool AutoDetect { get; set; } = true;
    public string IPerfServer { get; set; } = string.Empty;
    public int SpeedDuration { get; set; } = 15;
    public int SpeedThreads { get; set; } = 4;
    public int SpeedServerPort { get; set; } = 5201;
    public bool SpeedServerAutoStart { get; set; }

    public static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NetDetect", "settings.json");

    public static AppSettings Load()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, which the ?? turns into
            // defaults; properties absent from the JSON keep their initializer values.
            return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch
        {
            // Any failure, such as a missing folder or file or malformed JSON, yields all
            // defaults.
            return new AppSettings();
        }
    }

    public void Save()
    {
        try
        {
            // WriteAllText does not create directories, so the NetDetect folder is made first;
            // this does nothing when it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
        catch { }
    }
}
