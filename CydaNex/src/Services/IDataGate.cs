/*
 * HTTP data-service contract. It covers a status check and a login that returns UserCredentials,
 * then token-authenticated survey creation and the upload of measurements and recordings for a
 * survey id, all against BaseUrl. Every result is wrapped in DataGateResult, and a request debug
 * log comes from IDebugLog.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CydaNex.Services
{
    /// <summary>
    /// Generic interface for communicating with data services using HTTP requests.
    /// </summary>
    internal interface IDataGate : IDebugLog
    {
        Uri BaseUrl { get; set; }
        Task<DataGateResult<string>> GetStatusAsync();
        Task<DataGateResult<Models.UserCredentials>> LoginAsync(string username, string password);

        Task<DataGateResult<Models.Survey>> CreateSurveyAsync(string token, Models.Survey survey);

        Task<DataGateResult<bool>> SendMeasurementsAsync(string token, int surveyId, IEnumerable<Models.AudioMeasurement> measurements);

        Task<DataGateResult<bool>> SendRecordingAsync(string token, int surveyId, long timestamp, string filePath);
    }
}
