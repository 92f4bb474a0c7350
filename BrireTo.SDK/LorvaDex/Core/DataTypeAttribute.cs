/*
 * Lets an enum, method, property or field carry one or more Type values, each kept in a readonly
 * field.
 */
using System;
using System.Security.Cryptography;

namespace BrireTo.SDK.LorvaDex.Core
{
    [AttributeUsage(
        AttributeTargets.Enum |
        AttributeTargets.Method |
        AttributeTargets.Property |
        AttributeTargets.Field,
        AllowMultiple = true)]
    public class DataTypeAttribute : Attribute
    {
        public readonly Type DataType;
        public DataTypeAttribute(Type dataType)
        {
            DataType = dataType;
        }
    }
}
