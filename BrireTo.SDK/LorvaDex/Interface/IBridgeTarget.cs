using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// A target of the JavaScript bridge that is told which of its properties the page shows.
    /// </summary>
    public interface IBridgeTarget
    {
        Task SetDataNeeded(List<string> propertyNames);
    }
}
