// Stand-in for the maker's DataCore client library: the HttpClient extension methods that
// 001 Services/HttpDataGate.cs calls. Each makes one real HTTP call to the DataGate at baseUrl.
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using LANLAVIO.DataCore.Resources.Authentication;
using LANLAVIO.DataCore.Resources.PelsaDex;
using LANLAVIO.DataCore.Resources.Status;

namespace LANLAVIO.DataCore.Client
{
    public static class StatusClientExtensions
    {
        /// <summary>GET {baseUrl}/api/status</summary>
        public static Task<ApiResult<ServerStatus>> GetStatusAsync(this HttpClient client, string baseUrl)
        {
            return DataCoreHttp.SendAsync<ServerStatus>(client, DataCoreHttp.CreateRequest(HttpMethod.Get, baseUrl, "status", null));
        }
    }
}

namespace LANLAVIO.DataCore.Client.Authentication
{
    public static class AuthenticationClientExtensions
    {
        /// <summary>POST {baseUrl}/api/authentication/login with {"username","password"}</summary>
        public static Task<ApiResult<SecurityToken>> LoginAsync(this HttpClient client, string baseUrl, LoginRequest request)
        {
            HttpRequestMessage message = DataCoreHttp.CreateRequest(HttpMethod.Post, baseUrl, "authentication/login", null);
            message.Content = DataCoreHttp.JsonContent(request);
            return DataCoreHttp.SendAsync<SecurityToken>(client, message);
        }
    }
}

namespace LANLAVIO.DataCore.Client.PelsaDex
{
    public static class PelsaDexClientExtensions
    {
        /// <summary>POST {baseUrl}/api/pelsadex/surveys</summary>
        public static Task<ApiResult<SurveyCreationResult>> PostSurveyAsync(this HttpClient client, string baseUrl, string token, SurveyCreation survey)
        {
            HttpRequestMessage message = DataCoreHttp.CreateRequest(HttpMethod.Post, baseUrl, "pelsadex/surveys", token);
            message.Content = DataCoreHttp.JsonContent(survey);
            return DataCoreHttp.SendAsync<SurveyCreationResult>(client, message);
        }

        /// <summary>POST {baseUrl}/api/pelsadex/surveys/{surveyId}/measurements with a JSON array</summary>
        public static Task<ApiResult<MeasurementValuesResult>> PostMeasurementsAsync(this HttpClient client, string baseUrl, string token, int surveyId, IEnumerable<MeasurementValue> measurements)
        {
            HttpRequestMessage message = DataCoreHttp.CreateRequest(HttpMethod.Post, baseUrl, $"pelsadex/surveys/{surveyId}/measurements", token);
            message.Content = DataCoreHttp.JsonContent(new List<MeasurementValue>(measurements));
            return DataCoreHttp.SendAsync<MeasurementValuesResult>(client, message);
        }

        /// <summary>
        /// POST {baseUrl}/api/pelsadex/surveys/{surveyId}/recordings/{timestamp}, multipart/form-data
        /// with the file in part "file".
        /// </summary>
        public static async Task<ApiResult<RecordingResult>> PostRecordingAsync(this HttpClient client, string baseUrl, string token, int surveyId, long timestamp, string filePath)
        {
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(filePath);
            }
            catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException || ex is System.ArgumentException)
            {
                return DataCoreHttp.ClientError<RecordingResult>(new DataGateException("Cannot read recording " + filePath + ": " + ex.Message, ex));
            }

            var file = new ByteArrayContent(bytes);
            bool isWav = string.Equals(Path.GetExtension(filePath), ".wav", System.StringComparison.OrdinalIgnoreCase);
            file.Headers.ContentType = new MediaTypeHeaderValue(isWav ? "audio/wav" : "application/octet-stream");
            var form = new MultipartFormDataContent();
            form.Add(file, "file", Path.GetFileName(filePath));

            HttpRequestMessage message = DataCoreHttp.CreateRequest(HttpMethod.Post, baseUrl, $"pelsadex/surveys/{surveyId}/recordings/{timestamp}", token);
            message.Content = form;
            return await DataCoreHttp.SendAsync<RecordingResult>(client, message).ConfigureAwait(false);
        }
    }
}
