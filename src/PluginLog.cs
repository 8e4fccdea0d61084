using System;

namespace MelveVo.Plugin.Search.Elastic
{
    public static class PluginLog
    {
        public static string SystemName => "MelveVo.FoxSearch";
        public static string SystemName2 => "MelveVo.ElasticSearch";
        public static string SystemName2All => "MelveVo.ElasticSearch*";
        public static string SystemName3 => "Melvevo.Search.Elastic";
        public static string Folder => "MelveVo_Plugin_Search_Elastic";
        public const int ReleaseVersion = 101;
        /// <summary>
        /// The date when the nopCommerce version was released.
        /// </summary>
        public static DateTime NopCommerceReleaseDate => new DateTime(2025, 10, 20);
    }
}
