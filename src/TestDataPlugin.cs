using System.Globalization;
using System.Text;
using MelveVo.Plugin.Misc.SquarePOSSync.Services;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.SquarePOSSync
{
    /// <summary>
    /// Represents the plugin licence and trial check. A trial starts with the first check; only the licence server's
    /// answer for the saved serial number can register the plugin.
    /// </summary>
    public class TestDataPlugin
    {
        #region Constants

        /// <summary>
        /// Gets the configuration key holding the licence server address.
        /// </summary>
        protected const string LicenseServerUrlKey = "SquarePOSSync:LicenseServerUrl";

        /// <summary>
        /// Gets the licence server path that registers a serial number.
        /// </summary>
        protected const string RegisterPath = "/api/license/register";

        /// <summary>
        /// Gets the licence server path that renews the trial period.
        /// </summary>
        protected const string RenewTrialPath = "/api/license/renew-trial";

        /// <summary>
        /// Gets the setting key holding the UTC start of the trial period; it outlives an uninstall.
        /// </summary>
        protected const string TrialStartKey = "MelveVo.Misc.SquarePOSSync.LicenseTrialStartUtc";

        /// <summary>
        /// Gets the state key holding the licence server's last answer for the saved serial number.
        /// </summary>
        protected const string StatusKey = "LicenseStatus";

        #endregion

        #region Fields

        private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

        protected readonly IConfiguration _configuration;
        protected readonly ILocalizationService _localizationService;
        protected readonly ISettingService _settingService;
        protected readonly ISquarePOSSyncStateService _stateService;
        protected readonly IWebHelper _webHelper;
        protected readonly List<string> _errors = new();
        protected string _debug = string.Empty;
        protected DateTime? _trialEndUtc;

        #endregion

        #region Ctor

        public TestDataPlugin(IConfiguration configuration,
            ILocalizationService localizationService,
            ISettingService settingService,
            ISquarePOSSyncStateService stateService,
            IWebHelper webHelper)
        {
            _configuration = configuration;
            _localizationService = localizationService;
            _settingService = settingService;
            _stateService = stateService;
            _webHelper = webHelper;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Gets the end of the trial period; the first call starts the trial.
        /// </summary>
        /// <returns>The UTC end of the trial period.</returns>
        protected async Task<DateTime> GetTrialEndUtcAsync()
        {
            var start = await _settingService.GetSettingByKeyAsync<DateTime?>(TrialStartKey);
            if (start == null)
            {
                start = DateTime.UtcNow;
                await _settingService.SetSettingAsync(TrialStartKey, start);
            }

            _trialEndUtc = DateTime.SpecifyKind(start.Value, DateTimeKind.Utc).AddDays(SquarePOSSyncDefaults.TrialPeriodDays);

            return _trialEndUtc.Value;
        }

        /// <summary>
        /// Posts the serial number and the store URL to the licence server; keeps the errors and the debug text of the call.
        /// </summary>
        /// <param name="settings">Plugin settings.</param>
        /// <param name="path">Licence server path.</param>
        /// <returns>The server's answer, or null when there is none.</returns>
        protected async Task<LicenseAnswer> PostAsync(SquarePOSSyncSettings settings, string path)
        {
            _errors.Clear();
            _debug = string.Empty;

            var serverUrl = _configuration[LicenseServerUrlKey];
            if (string.IsNullOrEmpty(serverUrl))
            {
                _errors.Add($"{LicenseServerUrlKey} is not set");
                return null;
            }

            var url = serverUrl.TrimEnd('/') + path;
            var request = JsonConvert.SerializeObject(new { serialNumber = settings.SerialNumber, storeUrl = await GetStoreUrlAsync(), plugin = SquarePOSSyncDefaults.SystemName });
            var response = string.Empty;
            LicenseAnswer answer = null;

            try
            {
                using var result = await _httpClient.PostAsync(url, new StringContent(request, Encoding.UTF8, "application/json"));
                var body = await result.Content.ReadAsStringAsync();
                response = $"{(int)result.StatusCode} {body}";
                answer = JsonConvert.DeserializeObject<LicenseAnswer>(body) ?? throw new InvalidOperationException(response);

                if (!answer.Accepted)
                    _errors.Add(string.IsNullOrEmpty(answer.Message) ? response : answer.Message);
            }
            catch (Exception exception)
            {
                answer = null;
                _errors.Add(exception.Message);
            }

            if (settings.showDebugInfo)
                _debug = $"{nameof(TestDataPlugin)}: POST {url} {request} -> {response}";

            return answer;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the licence status: the licence server's answer for the saved serial number, otherwise the trial state.
        /// </summary>
        /// <returns>The licence status.</returns>
        public async Task<LicenseStatus> GetLicenseStatusAsync()
        {
            var trialEndUtc = await GetTrialEndUtcAsync();
            var settings = await _settingService.LoadSettingAsync<SquarePOSSyncSettings>();
            var status = string.IsNullOrEmpty(settings.SerialNumber)
                ? LicenseStatus.Unregistered
                : (LicenseStatus)(await _stateService.GetAsync<int?>(StatusKey) ?? (int)LicenseStatus.Unregistered);

            if (status is LicenseStatus.Registered or LicenseStatus.Expired)
                return status;

            return DateTime.UtcNow < trialEndUtc ? status : LicenseStatus.TrialExpired;
        }

        /// <summary>
        /// Gets the licence warning shown while the plugin is not registered.
        /// </summary>
        /// <returns>The localized warning, or empty when there is nothing to say.</returns>
        public async Task<string> GetMessageAboutLicenceAsync()
        {
            var status = await GetLicenseStatusAsync();
            var key = status switch
            {
                LicenseStatus.Registered => null,
                LicenseStatus.Unregistered => "License.TrialActive",
                LicenseStatus.TrialExpired => "License.TrialExpired",
                LicenseStatus.Expired => "License.Expired",
                _ => "License.NotRegistered"
            };

            if (key == null)
                return string.Empty;

            return string.Format(await _localizationService.GetResourceAsync(SquarePOSSyncDefaults.ResourcePrefix + key), GetTrialPeriodEnd(), status);
        }

        /// <summary>
        /// Gets the store URL the licence is bound to.
        /// </summary>
        /// <returns>The store URL.</returns>
        public Task<string> GetStoreUrlAsync()
        {
            return Task.FromResult(_webHelper.GetStoreLocation());
        }

        /// <summary>
        /// Gets the end of the trial period as read by the last status check.
        /// </summary>
        /// <returns>The UTC end date, or empty before a check.</returns>
        public string GetTrialPeriodEnd()
        {
            return _trialEndUtc?.ToString("d", CultureInfo.CurrentCulture) ?? string.Empty;
        }

        /// <summary>
        /// Checks the saved serial number with the licence server and stores its answer.
        /// </summary>
        public async Task RefreshRegisterAsync()
        {
            var settings = await _settingService.LoadSettingAsync<SquarePOSSyncSettings>();
            await _stateService.SetAsync<int?>(StatusKey, null);

            if (string.IsNullOrEmpty(settings.SerialNumber))
                return;

            var answer = await PostAsync(settings, RegisterPath);
            if (answer == null)
                return;

            var status = Enum.TryParse<LicenseStatus>(answer.Status, true, out var value) && Enum.IsDefined(value) ? value : LicenseStatus.BadSerialNumber;
            await _stateService.SetAsync<int?>(StatusKey, (int)status);
        }

        /// <summary>
        /// Asks the licence server to renew the trial period; a renewal starts the trial anew.
        /// </summary>
        /// <returns>True when the server renewed the trial.</returns>
        public async Task<bool> RenewTrialPeriodAsync()
        {
            var answer = await PostAsync(await _settingService.LoadSettingAsync<SquarePOSSyncSettings>(), RenewTrialPath);
            if (answer?.Accepted != true)
                return false;

            await _settingService.SetSettingAsync<DateTime?>(TrialStartKey, DateTime.UtcNow);

            return true;
        }

        /// <summary>
        /// Gets the request and response of the last licence server call, when debug information is on.
        /// </summary>
        /// <returns>The debug text.</returns>
        public string GetDebug()
        {
            return _debug;
        }

        /// <summary>
        /// Gets a value indicating whether the last licence server call reported errors.
        /// </summary>
        /// <returns>True when there are errors.</returns>
        public bool HasErrors()
        {
            return _errors.Any();
        }

        /// <summary>
        /// Gets the errors of the last licence server call.
        /// </summary>
        /// <returns>The errors.</returns>
        public IEnumerable<string> GetErrors()
        {
            return _errors;
        }

        #endregion

        #region Nested classes

        /// <summary>
        /// Represents the licence server's answer.
        /// </summary>
        protected class LicenseAnswer
        {
            /// <summary>
            /// Gets or sets a value indicating whether the server granted the request.
            /// </summary>
            public bool Accepted { get; set; }

            /// <summary>
            /// Gets or sets the licence status the server gives the serial number.
            /// </summary>
            public string Status { get; set; }

            /// <summary>
            /// Gets or sets the server's message.
            /// </summary>
            public string Message { get; set; }
        }

        #endregion
    }
}
