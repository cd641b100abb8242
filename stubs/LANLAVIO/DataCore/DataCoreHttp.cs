// Stand-in for the maker's DataCore client library: the HTTP/JSON transport shared by the client
// extension methods. URL = baseUrl + "/api/" + path; the token goes as "Authorization: Bearer".
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace LANLAVIO.DataCore.Client
{
    internal static class DataCoreHttp
    {
        // Own serializer, independent of JsonConvert.DefaultSettings (the app changes those).
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        });

        internal static HttpRequestMessage CreateRequest(HttpMethod method, string baseUrl, string path, string token)
        {
            var request = new HttpRequestMessage(method, baseUrl.TrimEnd('/') + "/api/" + path);
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            return request;
        }

        internal static HttpContent JsonContent(object body)
        {
            using (var writer = new StringWriter())
            {
                Serializer.Serialize(writer, body);
                return new StringContent(writer.ToString(), Encoding.UTF8, "application/json");
            }
        }

        /// <summary>
        /// Sends the request. Transport failures are left to the caller; replies become an ApiResult.
        /// </summary>
        internal static async Task<ApiResult<TResult>> SendAsync<TResult>(HttpClient client, HttpRequestMessage request) where TResult : class
        {
            using (request)
            using (HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var result = new ApiResult<TResult>
                {
                    HttpStatus = response.StatusCode,
                    IsSuccessful = response.IsSuccessStatusCode
                };

                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        result.Result = Deserialise<TResult>(body) ?? throw new DataGateException("Empty reply from the server");
                    }
                    catch (Exception ex)
                    {
                        return ClientError<TResult>(new DataGateException("Unreadable reply from the server: " + ex.Message, ex), result.HttpStatus);
                    }
                }
                else
                {
                    // Only a body with an "errorCode" is an ApiError; otherwise Error stays null and
                    // the app goes by HttpStatus.
                    try
                    {
                        JObject payload = string.IsNullOrWhiteSpace(body) ? null : JObject.Parse(body);
                        if (payload != null && payload["errorCode"] != null)
                        {
                            result.Error = payload.ToObject<ApiError>(Serializer);
                        }
                    }
                    catch (JsonException)
                    {
                        result.Error = null;
                    }
                }
                return result;
            }
        }

        internal static ApiResult<TResult> ClientError<TResult>(DataGateException ex, System.Net.HttpStatusCode status = 0) where TResult : class
        {
            return new ApiResult<TResult>
            {
                IsSuccessful = false,
                HttpStatus = status,
                Error = new ApiError { ErrorCode = DataGateException.ErrorCode.ClientError, Status = ex.Message }
            };
        }

        private static T Deserialise<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return default;
            }
            using (var reader = new JsonTextReader(new StringReader(json)))
            {
                return Serializer.Deserialize<T>(reader);
            }
        }
    }
}
