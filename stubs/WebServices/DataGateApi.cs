// Stand-in for the DataGate server that the app's DataCore client calls (base URL .../webcorr):
// status, login with the users of the config, bearer tokens that expire, surveys, measurements and
// recordings; plus GET routes that read back what was stored (for tests, no token needed).
// Errors answer {"errorCode":n,"status":"text"} with the codes below.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using LANLAVIO.DataCore.Resources.PelsaDex;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;

namespace WebServices
{
    /// <summary>Error codes of the DataGate (the client's DataGateException.ErrorCode values).</summary>
    public enum ErrorCode
    {
        InvalidCredentials = 2,
        TokenExpired = 3,
        NotFound = 4,
        ValidationFailed = 5,
        ServerError = 6,
        TokenInvalid = 7
    }

    public class UserAccount
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public int AccountId { get; set; }
    }

    public class LoginBody
    {
        public string Username { get; set; }

        public string Password { get; set; }
    }

    public class SurveyBody
    {
        public string Name { get; set; }

        public string DeviceSerial { get; set; }

        public string Notes { get; set; }
    }

    public static class DataGateApi
    {
        private record Session(UserAccount User, DateTimeOffset Expiry);

        public static IResult Error(ErrorCode code, string status)
        {
            int httpStatus = code switch
            {
                ErrorCode.InvalidCredentials or ErrorCode.TokenExpired or ErrorCode.TokenInvalid => StatusCodes.Status401Unauthorized,
                ErrorCode.NotFound => StatusCodes.Status404NotFound,
                ErrorCode.ValidationFailed => StatusCodes.Status400BadRequest,
                _ => StatusCodes.Status500InternalServerError
            };
            return Results.Json(new { errorCode = (int)code, status }, statusCode: httpStatus);
        }

        public static void Map(WebApplication app, DataGateStore store, UserAccount[] users, TimeSpan tokenLifetime, string version)
        {
            var sessions = new ConcurrentDictionary<string, Session>();
            ILogger log = app.Logger;
            RouteGroupBuilder api = app.MapGroup("/webcorr/api");

            // The signed-in user of the request, or the error to answer with.
            (UserAccount user, IResult error) Authorise(HttpContext context)
            {
                string header = context.Request.Headers.Authorization.ToString();
                string token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : "";
                if (token.Length == 0 || !sessions.TryGetValue(token, out Session session))
                {
                    return (null, Error(ErrorCode.TokenInvalid, "Not logged in: token missing or unknown"));
                }
                if (session.Expiry <= DateTimeOffset.UtcNow)
                {
                    sessions.TryRemove(token, out _);
                    return (null, Error(ErrorCode.TokenExpired, "Login expired: log in again"));
                }
                return (session.User, null);
            }

            // The user's survey, or the error to answer with.
            (StoredSurvey survey, IResult error) FindSurvey(HttpContext context, int surveyId)
            {
                (UserAccount user, IResult error) = Authorise(context);
                if (error != null)
                {
                    return (null, error);
                }
                StoredSurvey survey = store.Find(surveyId);
                return survey == null || survey.AccountId != user.AccountId
                    ? (null, Error(ErrorCode.NotFound, $"Survey {surveyId} not found"))
                    : (survey, null);
            }

            api.MapGet("/status", () => Results.Json(new { version }));

            api.MapPost("/authentication/login", async (HttpContext context) =>
            {
                LoginBody body = await ReadJson<LoginBody>(context);
                if (body == null || string.IsNullOrWhiteSpace(body.Username) || string.IsNullOrEmpty(body.Password))
                {
                    return Error(ErrorCode.ValidationFailed, "Username and password are required");
                }
                UserAccount user = users.FirstOrDefault(u => string.Equals(u.Username, body.Username.Trim(), StringComparison.OrdinalIgnoreCase));
                if (user == null || user.Password != body.Password)
                {
                    log.LogInformation("Login refused for {User}", body.Username);
                    return Error(ErrorCode.InvalidCredentials, "Wrong username or password");
                }
                string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                var session = new Session(user, DateTimeOffset.UtcNow + tokenLifetime);
                sessions[token] = session;
                log.LogInformation("Login {User}, token valid until {Expiry:u}", user.Username, session.Expiry);
                return Results.Json(new { token, expiry = session.Expiry, accountId = user.AccountId });
            });

            api.MapPost("/pelsadex/surveys", async (HttpContext context) =>
            {
                (UserAccount user, IResult error) = Authorise(context);
                if (error != null)
                {
                    return error;
                }
                SurveyBody body = await ReadJson<SurveyBody>(context);
                if (body == null || string.IsNullOrWhiteSpace(body.Name))
                {
                    return Error(ErrorCode.ValidationFailed, "A survey needs a name");
                }
                StoredSurvey survey = store.CreateSurvey(body.Name.Trim(), body.DeviceSerial, body.Notes, user.Username, user.AccountId);
                log.LogInformation("Survey {Id} '{Name}' created by {User}", survey.SurveyId, survey.Name, user.Username);
                return Results.Json(new { surveyId = survey.SurveyId });
            });

            api.MapPost("/pelsadex/surveys/{surveyId:int}/measurements", async (HttpContext context, int surveyId) =>
            {
                (StoredSurvey survey, IResult error) = FindSurvey(context, surveyId);
                if (error != null)
                {
                    return error;
                }
                List<MeasurementValue> body = await ReadJson<List<MeasurementValue>>(context);
                if (body == null || body.Any(m => m == null))
                {
                    return Error(ErrorCode.ValidationFailed, "Expected a JSON array of measurements");
                }
                int count = store.AddMeasurements(surveyId, body);
                log.LogInformation("Survey {Id}: {Count} measurement(s) stored", surveyId, count);
                return Results.Json(new { surveyId, count });
            });

            api.MapPost("/pelsadex/surveys/{surveyId:int}/recordings/{timestamp:long}", async (HttpContext context, int surveyId, long timestamp) =>
            {
                (StoredSurvey survey, IResult error) = FindSurvey(context, surveyId);
                if (error != null)
                {
                    return error;
                }
                IFormFile file = context.Request.HasFormContentType ? (await context.Request.ReadFormAsync()).Files["file"] : null;
                if (file == null || file.Length == 0)
                {
                    return Error(ErrorCode.ValidationFailed, "Expected multipart/form-data with a non-empty part \"file\"");
                }
                using var bytes = new MemoryStream();
                await file.CopyToAsync(bytes);
                StoredRecording recording = store.AddRecording(surveyId, timestamp, file.FileName, file.ContentType, bytes.ToArray());
                log.LogInformation("Survey {Id}: recording {Timestamp} stored ({Size} bytes)", surveyId, timestamp, recording.Size);
                return Results.Json(new { surveyId, timestamp, size = recording.Size });
            });

            // Read-back for tests.
            api.MapGet("/pelsadex/surveys", () => Results.Json(store.All()));

            api.MapGet("/pelsadex/surveys/{surveyId:int}", (int surveyId) =>
                store.Find(surveyId) is StoredSurvey survey ? Results.Json(survey) : Error(ErrorCode.NotFound, $"Survey {surveyId} not found"));

            api.MapGet("/pelsadex/surveys/{surveyId:int}/measurements", (int surveyId) =>
                store.Find(surveyId) is StoredSurvey survey ? Results.Json(survey.Measurements) : Error(ErrorCode.NotFound, $"Survey {surveyId} not found"));

            api.MapGet("/pelsadex/surveys/{surveyId:int}/recordings", (int surveyId) =>
                store.Find(surveyId) is StoredSurvey survey ? Results.Json(survey.Recordings) : Error(ErrorCode.NotFound, $"Survey {surveyId} not found"));

            api.MapGet("/pelsadex/surveys/{surveyId:int}/recordings/{timestamp:long}", (int surveyId, long timestamp) =>
            {
                StoredRecording recording = store.Find(surveyId)?.Recordings.FirstOrDefault(r => r.Timestamp == timestamp);
                return recording == null
                    ? Error(ErrorCode.NotFound, $"Recording {timestamp} of survey {surveyId} not found")
                    : Results.File(store.RecordingPath(surveyId, recording), recording.ContentType, recording.FileName);
            });
        }

        /// <summary>The JSON body, or null when it is missing or not JSON of that shape.</summary>
        private static async Task<T> ReadJson<T>(HttpContext context) where T : class
        {
            try
            {
                return context.Request.HasJsonContentType() ? await context.Request.ReadFromJsonAsync<T>() : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
