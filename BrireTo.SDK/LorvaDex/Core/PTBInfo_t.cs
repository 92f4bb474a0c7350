/*
 * Marshals five 4-byte fields in declaration order, three UInt32 values then two floats, for 20
 * bytes with no padding.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Agency approval (seal) information block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct PTBInfo_t : ISupportByteArrayConversion
    {
        public UInt32 sealState;
        public UInt32 sealStateFlags;
        public UInt32 timestamp;
        public float certifiedMicSensitivity;
        public float actualMicSensitivity;
    }
}
