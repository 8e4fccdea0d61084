/*
 * Works out the licence status once per instance. The first call records the trial start in the
 * state store if none is stored yet. A serial number the licence server confirms then gives
 * Registered; otherwise the trial end decides between Unregistered and TrialExpired. The message
 * and trial-end helpers read the cached status and end date, so they depend on that first call.
 * Each server call posts the product, serial number and store location as JSON and leaves its
 * outcome in the instance's error list and debug text.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Microsoft.Extensions.Configuration;
using Nop.Core;

namespace MelveVo.Plugin.Search.Elastic;

/// <summary>
/// The plug-in's licence check. A trial starts the first time the status is asked for (recorded in the plug-in's state
/// store) and lasts <see cref="TrialDays"/> days. A serial number counts only when the licence server, whose address is the
/// <see cref="ServerUrlSetting"/> setting, confirms it; renewing the trial is asked of the same server.
/// </summary>
public class TestDataPlugin
{
    public const int TrialDays = 30;
    public const string TrialStartKey = "licence.trial.start.utc";
    public const string ServerUrlSetting = "LicenceServer:Url";

    /// <summary>
    /// One client is shared by all instances. After 10 seconds without an answer the call throws
    /// and is reported as unreachable.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly ElasticSearchSettings _settings;
    private readonly IElasticStateStore _stateStore;
    private readonly IWebHelper _webHelper;
    private readonly IConfiguration _configuration;
    private readonly List<string> _errors = new();
    private readonly StringBuilder _debug = new();
    private LicenseStatus? _status;
    private DateTime? _trialEndUtc;

    public TestDataPlugin(ElasticSearchSettings settings, IElasticStateStore stateStore, IWebHelper webHelper, IConfiguration configuration)
    {
        _settings = settings;
        _stateStore = stateStore;
        _webHelper = webHelper;
        _configuration = configuration;
    }

    public virtual async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        // A cached result is returned as it is, so a serial number saved later is checked only by
        // a new instance.
        if (_status.HasValue)
            return _status.Value;

        var trialStartUtc = await _stateStore.GetDateAsync(TrialStartKey);
        // Only the first call with no stored date writes the start; later calls and new instances
        // reuse the stored date.
        if (!trialStartUtc.HasValue)
        {
            trialStartUtc = DateTime.UtcNow;
            await _stateStore.SetDateAsync(TrialStartKey, trialStartUtc.Value);
        }

        _trialEndUtc = trialStartUtc.Value.AddDays(TrialDays);

        // A refused serial number, or an unreachable or unset server, falls back to the trial
        // rule. For example, a trial started 10 days ago still gives Unregistered.
        if (!string.IsNullOrWhiteSpace(_settings.SerialNumber) && await AskServerAsync("verify"))
            _status = LicenseStatus.Registered;
        else
            _status = DateTime.UtcNow < _trialEndUtc ? LicenseStatus.Unregistered : LicenseStatus.TrialExpired;

        return _status.Value;
    }

    public virtual async Task<string> GetMessageAboutLicenceAsync()
    {
        // GetLicenseStatusAsync runs first, so the trial end used in the message is already set.
        return await GetLicenseStatusAsync() switch
        {
            LicenseStatus.Registered => string.Empty,
            LicenseStatus.TrialExpired => $"the trial period ended on {GetTrialPeriodEnd()}: search through the plug-in is off until a serial number is confirmed.",
            _ => $"trial version until {GetTrialPeriodEnd()}; enter a serial number on the configuration page."
        };
    }

    public virtual Task<string> GetStoreUrlAsync()
    {
        return Task.FromResult(_webHelper.GetStoreLocation());
    }

    /// <summary>
    /// The end of the trial, once the status has been asked for.
    /// </summary>
    public virtual string GetTrialPeriodEnd()
    {
        return _trialEndUtc?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;
    }

    public virtual Task<bool> RenewTrialPeriodAsync()
    {
        // Neither the cached status nor the stored trial start is changed here, whatever the
        // server answers.
        return AskServerAsync("renew-trial");
    }

    public bool HasErrors() => _errors.Count > 0;

    public IEnumerable<string> GetErrors() => _errors;

    public string GetDebug() => _debug.ToString();

    /// <summary>
    /// Sends the serial number and the store URL to the licence server; true only when it confirms.
    /// </summary>
    private async Task<bool> AskServerAsync(string action)
    {
        var serverUrl = _configuration[ServerUrlSetting];
        // Without a configured address no request is sent; the call fails with an error entry.
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            _errors.Add("The licence server address is not set.");
            return false;
        }

        // Trailing slashes are trimmed, so a setting that ends in '/' still gives one slash before
        // the action name.
        var url = serverUrl.TrimEnd('/') + "/" + action;
        try
        {
            using var response = await Client.PostAsJsonAsync(url, new
            {
                product = ElasticDefaults.SystemName,
                serialNumber = _settings.SerialNumber ?? string.Empty,
                storeUrl = await GetStoreUrlAsync()
            });
            var body = await response.Content.ReadAsStringAsync();
            _debug.AppendLine($"{url}: {(int)response.StatusCode} {body}");

            // An empty body is read as an empty object and ends in the generic refusal. A body
            // that is not JSON throws and is reported as unreachable.
            using var json = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            // Both a success status and a JSON true under "confirmed" are needed; the string
            // "true" does not count.
            if (response.IsSuccessStatusCode && json.RootElement.TryGetProperty("confirmed", out var confirmed) && confirmed.ValueKind == JsonValueKind.True)
                return true;

            // The server's own error text is preferred when it is a string; otherwise the message
            // carries the status code.
            _errors.Add(json.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                ? error.GetString()
                : $"The licence server refused the request ({(int)response.StatusCode}).");
        }
        catch (Exception ex)
        {
            _debug.AppendLine($"{url}: {ex}");
            _errors.Add("The licence server could not be reached: " + ex.Message);
        }

        return false;
    }
}
