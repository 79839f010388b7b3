namespace MelveVo.Plugin.Payments.EXactHostedCheckout
{
    /// <summary>
    /// Represents the plugin's system name, used for its log and its views' folder
    /// </summary>
    public static class PluginLog
    {
        public const string SystemName = "Payments.EXactHostedCheckout";
    }
}
