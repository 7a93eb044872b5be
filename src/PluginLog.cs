namespace MelveVo.Plugin.Misc.SquarePOSSync
{
    /// <summary>
    /// Represents plugin consts
    /// </summary>
    public static class PluginLog
    {
        /// <summary>
        /// Gets a plugin system name
        /// </summary>
        public static string SystemName => b.a("", 58801);

        /// <summary>
        /// Gets a plugin system name
        /// </summary>
        public static string SystemName2 => b.a("", 57945);

        /// <summary>
        /// Gets a plugin system name
        /// </summary>
        public static string SystemName3 => b.a("", 58510);

        /// <summary>
        /// Gets a plugin folder name
        /// </summary>
        public static string Folder => b.a("", 58251);

        #region Important!!!!!!!!!!!!!!!!!!
        /// <summary>
        /// Gets a release version
        /// </summary>
        public const int ReleaseVersion = 101;

        /// <summary>
        /// Gets a release date as NopCommerce version (compatibility)
        /// </summary>
        public static DateTime NopCommerceReleaseDate => new(2025, 10, 20);
        #endregion
    }
}
