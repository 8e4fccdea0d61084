using MelveVo.Plugin.Search.Elastic.Domain;

namespace MelveVo.Plugin.Search.Elastic.Services.Engine;

/// <summary>
/// What the connection knows about the engine it is talking to.
/// </summary>
public class EngineInfo
{
    public EngineDistribution Distribution { get; set; }
    public string Version { get; set; }
    public int Major { get; set; }
    public int Minor { get; set; }
    public string BuildFlavor { get; set; }
    public string ClusterName { get; set; }
    public bool Reachable { get; set; }
    public bool IsSupported { get; set; }
    public string Message { get; set; }
    public long ElapsedMs { get; set; }
}
