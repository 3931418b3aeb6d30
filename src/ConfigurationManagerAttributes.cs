namespace TorsaZo
{
    // ConfigurationManager-style tag; read by ConfigDiscovery when found in a setting's description tags.
    public sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Null in any nullable field means the tag leaves that option unset, not false or zero.
        /// </summary>
        public bool? Browsable;
        public bool? IsAdminOnly;
        public bool? IsAdvanced;
        public int? Order;
        public string DispName;
        public string Description;
        public string Category;
        public bool? ReadOnly;
        public bool? HideDefaultButton;
        public object DefaultValue;
        public bool? ShowRangeAsPercent;
        public bool? HideSettingName;
    }
}
