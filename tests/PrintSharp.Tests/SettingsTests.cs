/*
 * Exercises /api/settings on the shared fixture process. GET answers the settings as camelCase
 * JSON, POST stores them both in later answers and in a settings file with PascalCase keys, and
 * DELETE puts the defaults back in both places.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrintSharp.Tests;

public class SettingsTests(ProgramProcess program) : IClassFixture<ProgramProcess>
{
    /// <summary>
    /// The file lies under the fixture folder, which the process uses as its config home, inside an
    /// "Aardvark" subfolder.
    /// </summary>
    private string SettingsFile => Path.Combine(program.Folder, "Aardvark", "settings.json");

    private async Task<JObject> GetSettings() =>
        JObject.Parse(await program.Client.GetStringAsync("/api/settings"));

    [Fact]
    public async Task GetAnswersTheSettingsJson()
    {
        var settings = await GetSettings();

        Assert.Equal(0, (int)settings["realmId"]!);
        Assert.Equal("WNScan", (string)settings["couponScanner"]!["scanner"]!);
        Assert.False((bool)settings["xml2fs"]!["enabled"]!);
    }

    [Fact]
    public async Task PostSavesTheSettingsToTheFile()
    {
        // A partial object is posted. The file check reads "Enabled" while the request sent
        // "enabled".
        var response = await program.Client.PostAsJsonAsync("/api/settings", new { realmId = 5, printer = "PDF", xml2fs = new { enabled = true, outputDir = "/tmp" } });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("PDF", (string)(await GetSettings())["printer"]!);
        var saved = JObject.Parse(File.ReadAllText(SettingsFile));
        Assert.Equal(5, (int)saved["realmId"]!);
        Assert.True((bool)saved["xml2fs"]!["Enabled"]!);
    }

    [Fact]
    public async Task DeleteRestoresTheDefaults()
    {
        // Sets a non-default printer first so that the reset has a change to undo.
        await program.Client.PostAsJsonAsync("/api/settings", new { printer = "PDF" });

        var response = await program.Client.DeleteAsync("/api/settings");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The default printer is an empty string, both in the answer and in the file.
        Assert.Equal("", (string)(await GetSettings())["printer"]!);
        Assert.Equal("", (string)JObject.Parse(File.ReadAllText(SettingsFile))["Printer"]!);
    }
}
