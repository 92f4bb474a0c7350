/*
 * Marks a field with a MeterType it is supported on. AllowMultiple lets one field list several
 * types, and leaving out the argument gives MeterType.Unknown.
 */
using System;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class SupportedAttribute : Attribute, IFilterAttribute<MeterType>
    {
        public MeterType Value { get; }

        public SupportedAttribute(MeterType value = MeterType.Unknown)
        {
            Value = value;
        }
    }
}
