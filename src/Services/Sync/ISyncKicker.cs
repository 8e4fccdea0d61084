namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

/// <summary>
/// Starts a debounced queue drain after queue writes.
/// </summary>
public interface ISyncKicker
{
    void Kick();
}
