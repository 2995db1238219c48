/*
 * A plain holder for an optional application-data folder and an optional local settings file name.
 */
namespace SolriRio.Models;
public class LocalSettingsOptions
{
    public string? ApplicationDataFolder { get; set; }
    public string? LocalSettingsFile { get; set; }
}
