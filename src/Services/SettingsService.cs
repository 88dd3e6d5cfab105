/*
 * Keeps one AppSettings in memory, backed by settings.json in an Aardvark folder under the user's
 * application data. The constructor loads that file, or writes defaults when it is missing, and
 * falls back to defaults on any error; after that, reads and writes go through one static lock.
 */
using Newtonsoft.Json;
using PrintSharp.Models;
using System.IO;

namespace PrintSharp.Services;

public class SettingsService : ISettingsService
{
    private const string _settingsFile = "settings.json";
    private const string _appDirectory = "Aardvark";
    private readonly ILogger<SettingsService> _logger;
    private readonly ICouponService _couponService;

    private readonly string _settingsFilePath = "";
    private AppSettings _settings = new();

    public SettingsService(ILogger<SettingsService> logger, ICouponService couponService)
    {
        _logger = logger;
        _couponService = couponService;

        try
        {
            var specialFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var appPath = Path.Combine(specialFolder, _appDirectory);
            Directory.CreateDirectory(appPath);
            _settingsFilePath = Path.Combine(appPath, _settingsFile);

            if (!File.Exists(_settingsFilePath))
            {
                WriteSettings(_settingsFilePath, new AppSettings());
                return;
            }

            // A file holding JSON null deserializes to null, hence the fallback to defaults.
            _settings = LoadSettings(_settingsFilePath) ?? new AppSettings();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Creating settings service");
            _settings = new AppSettings();
        }
    }

    readonly static Lock _lock = new();

    public AppSettings GetSettings()
    {
        lock (_lock)
        {
            // Returns the shared instance itself, so a caller's changes are seen by other readers
            // but reach the file only through SaveSettings.
            return _settings;
        }
    }

    public void SaveSettings(AppSettings settings)
    {
        lock (_lock)
        {
            // Writing first means a failed write throws before the in-memory settings change.
            WriteSettings(_settingsFilePath, settings);

            // Compares with the old settings before replacing them, so the scanner status is
            // logged only when it goes from disabled to enabled.
            if (!_settings.CouponScanner.Enabled && settings.CouponScanner.Enabled)
            {
                _logger.LogInformation("Coupon scanner enabled. Status: {status}", _couponService.GetStatus());
            }

            _settings = settings;
        }
    }

    public void UpdateOldSettings(Func<AppSettings, AppSettings?> fn)
    {
        lock (_lock)
        {
            // GetSettings and SaveSettings take the same lock this thread already holds, so no
            // other save can come between the read and the write; a null result from fn leaves
            // everything unchanged.
            var settings = fn.Invoke(GetSettings());
            if(settings == null)
            {
                return;
            }

            SaveSettings(settings);
        }
    }

    public void RestoreDefaultSettings()
    {
        var defaultSettings = new AppSettings();
        SaveSettings(defaultSettings);
    }

    private static AppSettings? LoadSettings(string pathToSettings)
    {
        var settingsText = File.ReadAllText(pathToSettings);
        return JsonConvert.DeserializeObject<AppSettings>(settingsText);
    }


    private static void WriteSettings(string pathToSettings, AppSettings settings)
    {
        var settingsText = JsonConvert.SerializeObject(settings);
        File.WriteAllText(pathToSettings, settingsText);
    }
}
