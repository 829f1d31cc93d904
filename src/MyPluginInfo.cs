namespace MorePlayersPlus;

/// <summary>
/// The plugin's identity: GUID, display name and version.
/// </summary>
public static class MyPluginInfo
{
    /// <summary>
    /// Used as the plugin's GUID; changing it makes the loader treat this as a different plugin.
    /// </summary>
    public const string PLUGIN_GUID = "MorePlayersPlus";
    public const string PLUGIN_NAME = "More Players Plus";
    public const string PLUGIN_VERSION = "1.1.1";
}
