/*
 * The result of a query: a success flag, an error code and its message.
 */
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IQueryResponse
    {
        bool Success { get; set; }

        LDError Error { get; set; }

        string ErrorMsg { get; set; }
    }
}
