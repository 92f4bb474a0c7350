using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Gives an enum member an index that differs from its value; read by AttributeSupportExtensions.GetIndex.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class IndexOfAttribute : Attribute
    {
        public readonly int Index;

        public IndexOfAttribute(int index)
        {
            Index = index;
        }
    }
}
