using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Kind of text held by a DisplayStringAttribute. DisplayString (0) is the attribute default.
    /// </summary>
    public enum DisplayStringType
    {
        DisplayString,
        LongDisplayString,
        ShortDisplayString,
        ConnectionString,
        Default,
        ScientificUnits,
        Tooltip
    }
}
