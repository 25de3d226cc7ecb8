/*
 * Holds the API base address, application name and binaries path, each with a built-in default.
 */
namespace GalteTia.Desktop.App.Config;

public sealed class AppSettings
{
    public string ApiBaseUrl { get; set; } = "https://vpn-service.example/api";
    public string AppName { get; set; } = "GalteTia";
    public string VpnBinsPath { get; set; } = @"..\..\assets\bin\windows";
}
