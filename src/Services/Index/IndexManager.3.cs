using MelveVo.Plugin.Search.Elastic;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Mapping;

namespace MelveVo.Plugin.Search.Elastic.Services.Index
{
    public partial class IndexManager : IIndexManager
    {
        public async Task<bool> IsIndexValidAsync(string alias, CancellationToken cancellationToken, string indexName)
        {
            var (deployments, response) = await GetLiveIndexNamesAsync(alias, EngineRequestKind.Admin, cancellationToken);
            if (deployments is null || deployments.Count != 1)
                return false;

            return string.Equals(deployments[0], indexName, StringComparison.Ordinal);
        }
        public async Task<string> EnsureIndexAsync(string? alias = null)
        {
            try
            {
                // Runtime checks use Search, not Admin.
                var (meta, targetName, existsResponse) = await ResolveTargetDeploymentAsync(alias, EngineRequestKind.Search, CancellationToken.None);

                if (!existsResponse.IsSuccess && existsResponse.StatusCode != 404)
                {
                    var reason = existsResponse.IsTransportError
                        ? "target deployment status request transport failed"
                        : "target deployment status request failed";
                    return await FailInvalidAsync(reason, Timeout, null, DescribeResponse(existsResponse));
                }

                if (meta is null || !meta.LanguageIds.Any())
                {
                    return await FailInvalidAsync("no valid meta/languages", Timeout,
                        $"Reset target '{alias}' (no valid meta/languages yet).", null);
                }

                if (meta.MappingVersion != 2)
                {
                    return await FailInvalidAsync("mapping version mismatch", Timeout,
                        $"Reset target '{alias}' (mapping version {meta.MappingVersion} != 2).", null);
                }

                var urlConvention = await GetSiteUrlConventionAsync();
                if (!SiteUrlConventionEquals(meta.SiteUrl, urlConvention))
                {
                    return await FailInvalidAsync("site-url convention mismatch", Timeout,
                        $"Reset target '{alias}' (site-url convention mismatch: deployment '{meta.SiteUrl}' vs current '{urlConvention}').", null);
                }

                if (_settings.showDebugInfo)
                    await _logger.LogMessageAsync($"[index?] target '{alias}' already exists: {targetName}, mapping version {meta.MappingVersion}, languages [{string.Join(",", meta.LanguageIds)}]");

                return Ok(true, string.Empty, meta, targetName);
            }
            catch (Exception ex)
            {
                await LogError(nameof(IndexManager), ErrorLogTimeout, "Index validation/init failed.", ex, true);
                return Ok(false, "exception", null, null);
            }
        }
    }
}
