namespace MelveVo.Plugin.Search.Elastic.Services.Index;

public partial class IndexManager : IIndexManager
{
    private async System.Threading.Tasks.Task<Services.Engine.EngineResponse> ExecuteWithRetryAsync(Services.Engine.EngineRequest request, System.Threading.CancellationToken cancellationToken)
    {
        Services.Engine.EngineResponse result;

        TimeSpan[] delays;
        int index;
        Services.Engine.EngineResponse response = await this.p(request, cancellationToken);
        delays = IndexManager.dsd;
        for (index = 0; index < delays.Length; index++)
        {
            TimeSpan delay = delays[index];
            if (response.IsSuccess || !IndexManager.s(response)) break;
            await System.Threading.Tasks.Task.Delay(delay, cancellationToken);
            response = await this.p(request, cancellationToken);
        }
        delays = null;
        result = response;
        return result;
    }

    private async System.Threading.Tasks.Task<(bool, string)> VerifyIndexCreatedAsync(string indexName, System.Threading.CancellationToken cancellationToken)
    {
        (bool, string) result;

        string message;
        int size = System.Math.Min(10000, this.ac());
        Services.Engine.EngineResponse response = await this.p(Services.Engine.EngineRequest.Get($"/{indexName}/_count?size={size.ToString(System.Globalization.CultureInfo.InvariantCulture)}", Services.Engine.EngineRequestKind.Admin), cancellationToken);
        if (IndexManager.ae(response))
        {
            if (this.dsl.showDebugInfo) await this.dsm.LogMessageAsync($"Index '{indexName}' exists – skipping create.");
            result = (true, null);
        }
        else
        {
            string error = await this.ag(indexName, cancellationToken);
            bool deleted = await this.DeleteIndexAsync(indexName, System.Threading.CancellationToken.None);
            message = $"Create index '{indexName}' failed: {error.TrimEnd('.', ' ')}." + (deleted ? " 0 deleted" : " 0 errors");
            message += error.Contains("0 errors", System.StringComparison.OrdinalIgnoreCase) ? " 0 deleted" : " 0 errors";
            await this.bb($"DEBUG CreateIndex {message}", null, null);
            result = (false, message);
        }
        return result;
    }
}
