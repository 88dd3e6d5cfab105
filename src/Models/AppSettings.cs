/*
 * Settings model stored as JSON by Newtonsoft; RealmID and XMLToFS carry explicit JSON names, and
 * the other members keep their own names. In a freshly built instance, strings and nested objects
 * start non-null.
 */
using Newtonsoft.Json;

namespace PrintSharp.Models;

public class AppSettings
{
    [JsonProperty("realmId")]
    public int RealmID;
    public Align Align { get; set; }
    public int Alignment { get; set; }
    public float Offset { get; set; }
    public string Printer { get; set; } = "";
    public CouponScannerSettings CouponScanner { get; set; } = new();
    public Integration Aspa { get; set; } = new();

    [JsonProperty("xml2fs")]
    public XMLToFSIntegration XMLToFS { get; set; } = new();
}

public class CouponScannerSettings
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Get-only, so it is written to JSON but loading a file never changes it.
    /// </summary>
    public string Scanner { get; } = "WNScan";
}

public class Integration
{
    public bool Enabled { get; set; }
    public string OutputDir { get; set; } = "";
}

public class XMLToFSIntegration : Integration
{
    public bool PrintAndStore { get; set; }
}

public class MachineInfo
{
    [JsonProperty("uuid")]
    public string ID { get; set; } = "";

    [JsonProperty("os")]
    public string OS { get; set; } = "";
}
