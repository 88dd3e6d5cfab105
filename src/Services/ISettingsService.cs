using PrintSharp.Models;

namespace PrintSharp.Services;

/// <summary>
/// Callers read XMLToFS and Printer straight from GetSettings without a null check.
/// </summary>
public interface ISettingsService
{
    AppSettings GetSettings();
    void SaveSettings(AppSettings settings);
    // used to update old settings from previous versions
    void UpdateOldSettings(Func<AppSettings, AppSettings?> fn);
    void RestoreDefaultSettings();
}
