namespace MelveVo.Plugin.Search.Elastic.Controllers;

/// <summary>Whether the alias serves searches now (see GetServingStateAsync).</summary>
public enum ServingState
{
    Serving,
    Busy,
    NotServing
}

/// <summary>The cluster health the engine reports at _cluster/health, or Unreachable.</summary>
public enum ClusterHealthState
{
    Green,
    Yellow,
    Red,
    Unreachable
}

/// <summary>How the plug-in's index is scoped; CurrentStore is replaced by CurrentStoreLanguage on save.</summary>
public enum ElasticScopeMode
{
    CurrentStore = 0,
    CurrentStoreLanguage = 10
}

/// <summary>The other search plug-in whose presence the page reports.</summary>
public static class OfficialDefaults
{
    /// <summary>Its system name is not in the code; null matches no plug-in.</summary>
    public const string ElasticPluginSystemName = null;

    /// <summary>One of its setting keys (the server URL key the controller lists).</summary>
    public const string ElasticSettingsKey = "elasticsettings.serverurl";
}
