/*
 * Creates objects by reflection from a runtime Type, closing generic definitions first, and copies
 * JSON properties into the public fields of a struct. GetInstance reports success as a flag next
 * to the result instead of throwing. CopyPropertiesFromJsonToStruct uses GetFieldDictionary to map
 * JSON names to fields and ConversionExtension.Convert to turn each value into the field's type.
 */
using System;
using System.Reflection;

using BrireTo.SDK.LorvaDex.Extension;

using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public static class ReflectionUtilities
    {
        /// <summary>
        /// The constructor is looked up by the compile-time TArg, not the runtime type of arg, and
        /// only public instance constructors are found. Any failure gives (false, default(T)):
        /// wrong generic arguments, a constructor that throws, or a result that cannot be cast to
        /// T.
        /// </summary>
        public static (bool, T) GetInstance<T, TArg>(TArg arg, Type instanceType, params Type[] genericArgTypes)
        {
            bool found = false;
            T retVal = default(T);

            try
            {
                // genericArgTypes is used only for an open generic definition and is ignored for
                // closed or non-generic types.
                if (instanceType.IsGenericTypeDefinition)
                {
                    instanceType = instanceType.MakeGenericType(genericArgTypes);
                }

                ConstructorInfo constructor = instanceType.GetConstructor(new Type[] { typeof(TArg) });

                if (constructor != null)
                {
                    retVal = (T)constructor.Invoke(new object[] { arg });

                    found = true;
                }
            }
            catch
            {

            }

            return (found, retVal);
        }

        /// <summary>
        /// Same rules as the one-argument overload, matching a constructor that takes (TArg1,
        /// TArg2).
        /// </summary>
        public static (bool, T) GetInstance<T, TArg1, TArg2>(TArg1 arg1, TArg2 arg2, Type instanceType, params Type[] genericArgTypes)
        {
            bool found = false;
            T retVal = default(T);

            try
            {
                if (instanceType.IsGenericTypeDefinition)
                {
                    instanceType = instanceType.MakeGenericType(genericArgTypes);
                }

                ConstructorInfo constructor = instanceType.GetConstructor(new Type[] { typeof(TArg1), typeof(TArg2) });

                if (constructor != null)
                {
                    retVal = (T)constructor.Invoke(new object[] { arg1, arg2 });

                    found = true;
                }
            }
            catch
            {

            }

            return (found, retVal);
        }

        public static T CopyPropertiesFromJsonToStruct<T>(JToken properties, T structure) where T : struct
        {
            var fieldDictionary = GetFieldDictionary<T>();
            // The struct is boxed once so every FieldInfo.SetValue writes into the same boxed
            // copy. Setting fields on the unboxed value would change only temporary copies, and
            // the changes would be lost.
            object structureObj = structure;
            MethodInfo convertMethodInfo = typeof(ConversionExtension).GetMethod("Convert", BindingFlags.Static | BindingFlags.Public);

            // The children of properties must be JProperty items, as they are in a JObject. JSON
            // names with no matching field are skipped.
            foreach (JProperty jsonProp in properties)
            {
                if (fieldDictionary.TryGetValue(jsonProp.Name, out FieldInfo fi))
                {
                    MethodInfo convertMethodInfoT = convertMethodInfo.MakeGenericMethod(typeof(JToken), fi.FieldType);
                    // The second slot receives Convert's out value after Invoke. When Convert
                    // returns false, the field keeps its earlier value.
                    object[] args = new object[] { jsonProp.Value, null };
                    bool ok = (bool)convertMethodInfoT.Invoke(null, args);

                    if (ok)
                    {
                        fi.SetValue(structureObj, args[1]);
                    }
                }
            }

            return (T)structureObj;
        }

        private static System.Collections.Generic.Dictionary<string, FieldInfo> GetFieldDictionary<T>()
        {
            // Each public instance field is keyed by its own name and, when different, by its
            // JsonProperty name, so the JSON may use either. Keys are case-sensitive, and Add
            // throws on a duplicate, for example a JsonProperty name equal to another field's
            // name.
            var fields = typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance);
            var fieldDictionary = new System.Collections.Generic.Dictionary<string, FieldInfo>();

            foreach (var fi in fields)
            {
                fieldDictionary.Add(fi.Name, fi);

                Newtonsoft.Json.JsonPropertyAttribute jsonProp = fi.GetCustomAttribute<Newtonsoft.Json.JsonPropertyAttribute>();

                if (jsonProp != null && jsonProp.PropertyName != fi.Name)
                {
                    fieldDictionary.Add(jsonProp.PropertyName, fi);
                }
            }
            return fieldDictionary;
        }
    }
}
