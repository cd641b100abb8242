/*
 * Holds the outcome of a server call as an immutable value built only through its two factories.
 * Success sets the result, with no error and not fatal. Fail leaves the result at its type's
 * default and records whether the failure is fatal, its message and an optional error code.
 */
namespace CydaNex.Services
{
    internal class DataGateResult<TResource>
    {
        public bool WasSuccess { get; }
        public bool IsFatal { get; }
        public TResource Result { get; }
        public string ErrorMessage { get; }
        public int? ErrorCode { get; }

        private DataGateResult(bool wasSuccess, bool isFatal, TResource result, string errorMessage, int? errorCode)
        {
            WasSuccess = wasSuccess;
            IsFatal = isFatal;
            Result = result;
            ErrorMessage = errorMessage;
            ErrorCode = errorCode;
        }

        public static DataGateResult<TResource> Success(TResource result)
        {
            return new DataGateResult<TResource>(true, false, result, null, null);
        }

        public static DataGateResult<TResource> Fail(bool isFatal, string errorMessage, int? errorCode)
        {
            return new DataGateResult<TResource>(false, isFatal, default, errorMessage, errorCode);
        }
    }
}
