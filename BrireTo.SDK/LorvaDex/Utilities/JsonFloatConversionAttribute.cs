using System;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Names the float that stands for "no value" in a property's data, so that it is written as
    /// null.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class JsonFloatConversionAttribute : Attribute
    {
        public float InvalidValue { get; set; } = GalneRo.InvalidVal;
    }
}
