using System;
using System.Text;

namespace BrireTo.SDK.LorvaDex.Extension
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The type, message and stack trace of the exception and of each inner exception, cut to
        /// maxLength characters.
        /// </summary>
        public static string ToFullExceptionString(this Exception ex, int maxLength = 4096)
        {
            var text = new StringBuilder();
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (text.Length > 0)
                {
                    text.AppendLine("--- Inner exception ---");
                }
                text.AppendLine($"{e.GetType().FullName}: {e.Message}");
                if (e.StackTrace != null)
                {
                    text.AppendLine(e.StackTrace);
                }
            }
            return text.Length > maxLength ? text.ToString(0, maxLength) : text.ToString();
        }
    }
}
