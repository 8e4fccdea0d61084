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
        /// <summary>
        /// The store's search page route, which the "did you mean" link points at.
        /// </summary>
        public static string SearchRouteName => "ProductSearch";
        /// <summary>
        /// The key under which the search notice's errors are logged at most once a minute.
        /// </summary>
        public static string SearchNoticeErrorLogKey => "SearchNotice";
        public const int ReleaseVersion = 101;
        /// <summary>
        /// The date when the nopCommerce version was released.
        /// </summary>
        public static DateTime NopCommerceReleaseDate => new DateTime(2025, 10, 20);
    }
}
