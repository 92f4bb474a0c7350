/*
 * Provides fixed-width character buffers of 16, 32, 64 and 256 elements. Each holds a single char
 * array that interop marshals inline at exactly that length. This lets the buffers sit inside
 * native-layout structures that also implement ISupportByteArrayConversion.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MVVM;

#region String helper structs

namespace BrireTo.SDK.LorvaDex.Core
{
    [Serializable]
    public struct String16_t : ISupportByteArrayConversion
    {
        /// <summary>
        /// SizeConst fixes the inline marshalled length. The array is null in a default-constructed
        /// struct until it is assigned.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        public char[] value;
    }

    [Serializable]
    public struct String32_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        public char[] value;
    }

    [Serializable]
    public struct String64_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        public char[] value;
    }

    [Serializable]
    public struct String256_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        public char[] value;
    }
}

#endregion
