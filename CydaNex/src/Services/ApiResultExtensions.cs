/*
 * Converts a library ApiResult into the app's DataGateResult. On success it carries the supplied
 * output. On failure it carries the localised error message, the given fatality flag and the
 * numeric error code, or a null code when the result has no error object.
 */
using LANLAVIO.DataCore.Client;
using CydaNex.Resources;

namespace CydaNex.Services
{
    internal static class ApiResultExtensions
    {
        public static DataGateResult<TOutput> AsDataGateResult<TResult, TOutput>(this ApiResult<TResult> result, bool isFatalOnFail, TOutput output) where TResult : class
        {
            if (result.IsSuccessful)
            {
                return DataGateResult<TOutput>.Success(output);
            }

            var errorMessage = result.GetLocalisedErrorMessage();
            return DataGateResult<TOutput>.Fail(isFatalOnFail, errorMessage, result.Error == null ? (int?)null : (int)result.Error.ErrorCode);
        }
    }

}
