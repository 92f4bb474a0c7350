/*
 * Field-only attribute that passes its value, empty by default, to DisplayStringAttribute as a
 * ShortDisplayString.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    [AttributeUsage(AttributeTargets.Field)]
    public class ShortDisplayStringAttribute : DisplayStringAttribute
    {
        public ShortDisplayStringAttribute(string value = "") : base(value, DisplayStringType.ShortDisplayString)
        {
        }
    }
}
