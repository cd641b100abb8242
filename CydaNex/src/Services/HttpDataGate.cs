/*
 * Calls the server API through a given HttpClient and wraps each reply in a DataGateResult,
 * logging each request and its reply to the inherited debug log. Each call first requires BaseUrl
 * to be set and throws InvalidOperationException outside the try block when it is not. Exceptions
 * from the request itself become a fatal failure with the general error message and code 0.
 * GetStatusAsync caches the server version, which LoginAsync copies into the credentials, so that
 * version is null unless a status reply carrying one came first. JsonExtensions configures
 * Newtonsoft.Json globally for the log's serialisation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CydaNex.Models;
using LANLAVIO.DataCore.Client;
using LANLAVIO.DataCore.Client.Authentication;
using LANLAVIO.DataCore.Client.PelsaDex;
using LANLAVIO.DataCore.Resources.Authentication;
using LANLAVIO.DataCore.Resources.PelsaDex;
using LANLAVIO.DataCore.Resources.Status;

namespace CydaNex.Services
{
    internal class HttpDataGate : DebugLogComponentBase, IDataGate
    {
        private readonly HttpClient _client;
        /// <summary>
        /// Set by GetStatusAsync and read by LoginAsync; it stays null until a status reply carries
        /// a version.
        /// </summary>
        private string _serverVersion;

        public HttpDataGate(HttpClient client, Uri baseUri = null)
        {
            _client = client;
            BaseUrl = baseUri;
        }

        /// <summary>
        /// Can be changed after construction; each call reads it when it runs.
        /// </summary>
        public Uri BaseUrl { get; set; }

        public async Task<DataGateResult<string>> GetStatusAsync()
        {
            AddDebugEntry($"Check server status at {BaseUrl}");
            CheckBaseUrl();

            try
            {
                ApiResult<ServerStatus> statusResult = await _client.GetStatusAsync(BaseUrl.ToString());

                AddDebugEntry(statusResult.JsonSerialise());

                _serverVersion = statusResult.Result?.Version;
                // Every failure from this API is marked fatal; on success the cached version is
                // the output.
                return statusResult.AsDataGateResult(true, _serverVersion);
            }
            catch (Exception ex)
            {
                AddDebugEntry($"Exception: {ex}");
                // Code 0 with the general message is returned for any call that threw.
                return DataGateResult<string>.Fail(true, Resources.AppResources.HttpErrorGeneralError, 0);
            }
        }

        public async Task<DataGateResult<UserCredentials>> LoginAsync(string username, string password)
        {
            // Only the username is logged; the password goes into the request alone.
            AddDebugEntry("Login for username: " + username);
            CheckBaseUrl();

            var loginRequest = new LoginRequest
            {
                Username = username, 
                Password = password
            };

            try
            {
                ApiResult<SecurityToken> tokenResult = await _client.LoginAsync(BaseUrl.ToString(), loginRequest);

                AddDebugEntry($"Login successful: {tokenResult.IsSuccessful}, HTTP status: {tokenResult.HttpStatus}");

                UserCredentials cred = null;
                if (tokenResult.IsSuccessful)
                {
                    var domainAndPathFormat = BaseUrl.IsDefaultPort ? UriComponents.Host | UriComponents.Path : UriComponents.HostAndPort | UriComponents.Path;
                    var token = tokenResult.Result;
                    cred = new UserCredentials
                    {
                        Username = username,
                        FullServerUrl = BaseUrl,
                        Server = BaseUrl.GetComponents(domainAndPathFormat, UriFormat.Unescaped),
                        ServerVersion = _serverVersion,
                        Token = token.Token,
                        TokenExpiry = token.Expiry,
                        ParentAccountId = token.AccountId,
                        LastErrorCode = null
                    };
                }

                // On failure cred stays null, and the result carries the error instead.
                return tokenResult.AsDataGateResult(true, cred);
            }
            catch (Exception ex)
            {
                AddDebugEntry($"Exception: {ex}");
                return DataGateResult<UserCredentials>.Fail(true, Resources.AppResources.HttpErrorGeneralError, 0);
            }
        }

        public async Task<DataGateResult<Survey>> CreateSurveyAsync(string token, Survey survey)
        {
            AddDebugEntry("Create Survey " + survey.Name);
            CheckBaseUrl();

            var surveyCreation = new SurveyCreation
            {
                Name = survey.Name,
                DeviceSerial = survey.PelsaDexSerial,
                Notes = survey.Notes
            };

            try
            {
                ApiResult<SurveyCreationResult> createSurveyResult = await _client.PostSurveyAsync(BaseUrl.ToString(), token, surveyCreation);

                AddDebugEntry(createSurveyResult.JsonSerialise());

                if (createSurveyResult.IsSuccessful)
                {
                    // The passed survey is changed in place and returned, so the caller's own
                    // object receives the server's id.
                    survey.SurveyId = createSurveyResult.Result.SurveyId;
                }

                return createSurveyResult.AsDataGateResult(true, survey);
            }
            catch (Exception ex)
            {
                AddDebugEntry($"Exception: {ex}");
                return DataGateResult<Survey>.Fail(true, Resources.AppResources.HttpErrorGeneralError, 0);
            }
        }

        public async Task<DataGateResult<bool>> SendMeasurementsAsync(string token, int surveyId, IEnumerable<AudioMeasurement> measurements)
        {
            // The measurements are enumerated once into a list, which is then both counted for the
            // log and sent. Each TimeUTC is taken as Unix seconds, and HasRecording is true
            // whenever FileSize is non-zero.
            var measurementValues = new List<MeasurementValue>(measurements.Select(x => new MeasurementValue
            {
                TimeUTC = DateTimeOffset.FromUnixTimeSeconds((long)x.TimeUTC).UtcDateTime,
                Min = x.Min_m,
                Max = x.Max_m,
                Mean = x.Mean_m,
                Gain = x.Gain_m,
                HpFrequency = (uint)x.Hp_freq,
                LpFrequency = (uint)x.Lp_freq,
                Longitude = x.Longitude,
                Latitude = x.Latitude,
                Address = x.LocationAddress,
                HasRecording = x.FileSize != 0,
                Comment = null,
            }));

            AddDebugEntry($"Sending {measurementValues.Count} measurements");
            CheckBaseUrl();

            try
            {
                ApiResult<MeasurementValuesResult> result = await _client.PostMeasurementsAsync(BaseUrl.ToString(), token, surveyId, measurementValues);

                AddDebugEntry(result.JsonSerialise());

                var success = result.IsSuccessful;

                // The output mirrors IsSuccessful; on failure the error fields carry the detail.
                return result.AsDataGateResult(true, success);
            }
            catch (Exception ex)
            {
                AddDebugEntry($"Exception: {ex}");
                return DataGateResult<bool>.Fail(true, Resources.AppResources.HttpErrorGeneralError, 0);
            }
        }

        public async Task<DataGateResult<bool>> SendRecordingAsync(string token, int surveyId, long timestamp, string filePath)
        {
            AddDebugEntry("Sending " + filePath);

            CheckBaseUrl();

            try
            {
                ApiResult<RecordingResult> result = await _client.PostRecordingAsync(BaseUrl.ToString(), token, surveyId, timestamp, filePath);

                AddDebugEntry(result.JsonSerialise());
                var success = result.IsSuccessful;

                return result.AsDataGateResult(true, success);
            }
            catch (Exception ex)
            {
                AddDebugEntry($"Exception: {ex}");
                return DataGateResult<bool>.Fail(true, Resources.AppResources.HttpErrorGeneralError, 0);
            }
        }


        /// <summary>
        /// Throws rather than returning a failure, so a missing BaseUrl reaches the caller as an
        /// exception.
        /// </summary>
        private void CheckBaseUrl()
        {
            if (BaseUrl == null)
            {
                throw new InvalidOperationException("BaseUrl is not set");
            }
        }
    }

    public static class JsonExtensions
    {
        /// <summary>
        /// Runs once, before JsonExtensions is first used, and replaces Newtonsoft.Json's
        /// process-wide default settings. Any later JsonConvert call without its own settings
        /// therefore also writes camelCase names, omits null properties and produces unindented
        /// output.
        /// </summary>
        static JsonExtensions()
        {
            Newtonsoft.Json.JsonConvert.DefaultSettings = () =>
            {
                var contractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver
                {
                    NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy()
                };
                return new Newtonsoft.Json.JsonSerializerSettings
                {
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                    Formatting = Newtonsoft.Json.Formatting.None,
                    ContractResolver = contractResolver
                };
            };
        }

        /// <summary>
        /// Used for the debug log; for example, a status result whose Result is null leaves that
        /// property out entirely.
        /// </summary>
        public static string JsonSerialise<T>(this T obj)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(obj);
        }

        public static T JsonDeserialise<T>(this string json)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
        }
    }
}
