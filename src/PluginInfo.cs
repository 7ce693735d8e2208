namespace PlayerRadio
{
    /// <summary>The plug-in's identity as published to other players.</summary>
    internal static class PluginInfo
    {
        public const string PLUGIN_VERSION = Plugin.Version;
    }
}
