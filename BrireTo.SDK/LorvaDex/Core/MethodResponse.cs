using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Outcome of a method: a code and the error messages gathered on the way. A default value
    /// reports Success until a message is appended, then Error, unless a code was set.
    /// </summary>
    public struct MethodResponse
    {
        private AudCalErrorCode? _errorCode;

        public MethodResponse(AudCalErrorCode errorCode)
        {
            _errorCode = errorCode;
            ErrorMessage = null;
        }

        public AudCalErrorCode ErrorCode
        {
            get => _errorCode ?? (string.IsNullOrEmpty(ErrorMessage) ? AudCalErrorCode.Success : AudCalErrorCode.Error);
            set => _errorCode = value;
        }

        public string ErrorMessage { get; private set; }

        /// <summary>
        /// True for Success and NoData.
        /// </summary>
        public bool IsSuccess => ErrorCode == AudCalErrorCode.Success || ErrorCode == AudCalErrorCode.NoData;

        /// <summary>
        /// Adds a message on a new line; null or empty messages are skipped.
        /// </summary>
        public void AppendErrorMessage(string message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                ErrorMessage = ErrorMessage.AppendMessage(message);
            }
        }
    }
}
