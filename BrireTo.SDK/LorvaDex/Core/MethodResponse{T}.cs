using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Outcome of a method with its data. A default value reports Success until a message is
    /// appended, then Error, unless a code was set. The constructor starts Data as a new T.
    /// </summary>
    public struct MethodResponse<T> where T : new()
    {
        private AudCalErrorCode? _errorCode;

        public MethodResponse(AudCalErrorCode errorCode)
        {
            _errorCode = errorCode;
            ErrorMessage = null;
            Data = new T();
        }

        public T Data { get; set; }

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

        public static implicit operator T(MethodResponse<T> response)
        {
            return response.Data;
        }
    }
}
