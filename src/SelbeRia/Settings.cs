namespace SelbeRia
{
    /// <summary>
    /// Names of settings read through SettingsProvider.
    /// </summary>
    public static class Settings
    {
        public const string KEY_GATEWAY_SERVICE_URL = "GatewayServiceUrl";
        public const string KEY_FLECT_PROCESS_DELAY_VARIES_IN_HOURS = "FlectProcessDelayVariesInHours";
    }
}
