namespace MelveVo.Plugin.Search.Elastic.Services.Engine;

/// <summary>
/// What came back from the engine. The status code is the engine's own — a 404 on a document,
/// a 400 on a malformed query — whereas a transport failure means no status exists at all and
/// carries an <see cref="Error"/> with <see cref="IsTransportError"/> set instead.
/// </summary>
public class EngineResponse
{
    public int StatusCode { get; set; }
    public string Body { get; set; }
    public long ElapsedMs { get; set; }
    public string Error { get; set; }
    public bool IsTransportError { get; set; }
    public bool IsSuccess => StatusCode >= 200 && StatusCode < 300;

    public static EngineResponse Fail(string error, bool transport = true)
    {
        return new EngineResponse { StatusCode = 0, Error = error, IsTransportError = transport };
    }
}
