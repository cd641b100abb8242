/*
 * Turns a failed ApiResult into a user-facing message from AppResources by checking cases in a
 * fixed order. A client error comes first, then a few HTTP statuses when the error code is missing
 * or unknown, then a general message when there is no error object. Last comes a resource named
 * after the error code, falling back to the error's own status text.
 */
using LANLAVIO.DataCore.Client;
using System.Net;
using System.Reflection;
using System.Linq;
using CydaNex.Resources;

namespace CydaNex.Services
{
    public static class DataCoreExtensions
    {
        private const string DATAGATE_ERROR_PREFIX = "DataGateError";
        public static string GetLocalisedErrorMessage<TResult>(this ApiResult<TResult> result) where TResult : class
        {
            if (result.IsSuccessful)
                return string.Empty;

            if (result.Error != null && result.Error.ErrorCode == DataGateException.ErrorCode.ClientError)
                return AppResources.HttpErrorClientError;

            if (result.Error == null || result.Error.ErrorCode == DataGateException.ErrorCode.Unknown)
            {
                switch (result.HttpStatus)
                {
                    case HttpStatusCode.NotFound:
                        return AppResources.HttpErrorHttpNotFound;
                    case HttpStatusCode.BadRequest:
                        return AppResources.HttpErrorHttpBadRequest;
                    case HttpStatusCode.Unauthorized:
                        return AppResources.HttpErrorHttpUnauthorised;
                }
            }

            if (result.Error == null)
                return AppResources.HttpErrorGeneralError;

            if (!TryFindLocalisedStringForErrorCode(result, out string errorMessage))
                errorMessage = result.Error.Status;

            return errorMessage;
        }

        private static bool TryFindLocalisedStringForErrorCode<TResult>(this ApiResult<TResult> result, out string errorMessage) where TResult : class
        {
            // Finds a non-public static AppResources property whose name is the prefix plus the
            // enum name; for example, an Unknown error code looks up DataGateErrorUnknown.
            errorMessage = typeof(AppResources)
                .GetProperties(BindingFlags.NonPublic | BindingFlags.Static)
                .FirstOrDefault(k => k.Name == $"{DATAGATE_ERROR_PREFIX}{result.Error.ErrorCode}")
                ?.GetValue(null).ToString();

            // An empty resource is treated as missing, so the caller falls back to the server's
            // status text.
            if (string.IsNullOrEmpty(errorMessage))
            {
                errorMessage = null;
                return false;
            }
            return true;
        }
    }

}
