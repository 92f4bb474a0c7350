/*
 * Defines two device-description structs: a full one and a shorter V1 one whose fields are a
 * subset of it by name. String fields are marshaled as fixed-size inline buffers, and explicit
 * casts convert between the two structs. Both casts walk the public fields of the V1 type by
 * reflection and copy each value to or from the same-named field of the other type, so the V1
 * field list drives the mapping in both directions.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    [Serializable]
    public struct DeviceInfoSpartan_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public String SerialNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public String Model;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public String HWVersion;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public String FWVersion;
        public float Sensitivity;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public String Manufacturer;
        public uint FWDate;

        /// <summary>
        /// Marshaled inline as exactly eight 32-bit values rather than as a pointer to an array.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.U4)]
        public UInt32[] Options;
        public UInt32 SequenceId;

        public static explicit operator DeviceInfoSpartan_t(DeviceInfoSpartanV1_t v)
        {

            var diSpartan = new DeviceInfoSpartan_t();

            // Boxing the new struct once and letting every SetValue write into that same box is
            // what keeps the writes; SetValue on an unboxed struct would change only a temporary
            // copy.
            object obj = v;
            object newObj = diSpartan;
            Type universalType = typeof(DeviceInfoSpartanV1_t);
            Type deviceInfoSpartanType = typeof(DeviceInfoSpartan_t);

            foreach (FieldInfo fieldInfo in universalType.GetFields())
            {
                // GetField returns null when the full type has no field of this name, and SetValue
                // then throws, so each V1 field needs a same-named, same-typed counterpart here.
                FieldInfo deviceInfoFieldInfo = deviceInfoSpartanType.GetField(fieldInfo.Name);

                deviceInfoFieldInfo.SetValue(newObj, fieldInfo.GetValue(obj));
            }
            // Manufacturer, FWDate, Options and SequenceId have no V1 counterpart, so they come
            // back null or zero.
            return (DeviceInfoSpartan_t)newObj;
        }


    }

    [Serializable]
    public struct DeviceInfoSpartanV1_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public String SerialNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public String Model;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public String HWVersion;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public String FWVersion;
        public float Sensitivity;

        public static explicit operator DeviceInfoSpartanV1_t(DeviceInfoSpartan_t v)
        {

            var diSpartan = new DeviceInfoSpartanV1_t();

            object obj = v;
            object newObj = diSpartan;
            Type universalType = typeof(DeviceInfoSpartanV1_t);
            Type deviceInfoSpartanType = typeof(DeviceInfoSpartan_t);

            foreach (FieldInfo fieldInfo in universalType.GetFields())
            {
                FieldInfo deviceInfoFieldInfo = deviceInfoSpartanType.GetField(fieldInfo.Name);

                // Reads from the boxed full struct and writes into the V1 box; the full struct's
                // extra fields are dropped.
                fieldInfo.SetValue(newObj, deviceInfoFieldInfo.GetValue(obj));
            }
            return (DeviceInfoSpartanV1_t)newObj;
        }


    }
}
