/*
 * Holds the plugin's identifier, name and version constants.
 */
namespace HandicappedCompany;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "HandicappedCompany";
    public const string PLUGIN_NAME = "HandicappedCompany";
    public const string PLUGIN_VERSION = "1.0.0";
}
