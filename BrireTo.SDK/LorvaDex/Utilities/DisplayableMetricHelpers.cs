/*
 * Fills the static MetricLookup maps of SlmRecord, HvmRecord and SpartanRecord by reflection. Each
 * member marked with DisplayableMetricAttribute becomes a compiled float getter, stored under its
 * display name for each mode key it applies to. LoadDisplayableMetrics scans this assembly's
 * ILDRecord implementations once.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public static class DisplayableMetricHelpers
	{
		private static bool s_loaded = false;

		private static bool s_loading = false;

		private static object s_lock = new object();

		public static void LoadDisplayableMetrics()
		{
			bool shouldLoad = false;
			lock (s_lock)
			{
				// Only the first caller loads. A call made while loading is under way returns at
				// once and does not wait for it to finish.
				shouldLoad = !s_loaded && !s_loading;
				s_loading = true;
			}
			if (!shouldLoad)
			{
				return;
			}
			Type interfaceType = typeof(ILDRecord);
			foreach (TypeInfo item in from t in Assembly.GetExecutingAssembly().DefinedTypes
				where t != interfaceType && interfaceType.IsAssignableFrom(t)
				select t)
			{
				if (item == typeof(SlmRecord))
				{
					LoadMetricLookupEntries(item, SlmRecord.MetricLookup);
				}
				else if (item == typeof(HvmRecord))
				{
					LoadMetricLookupEntries(item, HvmRecord.MetricLookup);
				}
				else if (item == typeof(SpartanRecord))
				{
					LoadMetricLookupEntries(item, SpartanRecord.MetricLookup);
				}
			}
			s_loaded = true;
			s_loading = false;
		}

		private static void LoadMetricLookupEntries<T>(Type type, Dictionary<T, Dictionary<string, Func<ILDRecord, float>>> map)
		{
			foreach (MemberInfo item in from p in type.GetMembers()
				where p.IsDefined(typeof(DisplayableMetricAttribute), inherit: false)
				select p)
			{
				DisplayableMetricAttribute customAttribute = item.GetCustomAttribute<DisplayableMetricAttribute>();
				string displayString = item.GetLocalizedDisplayString(fallBackToFieldName: true);
				// When no modes are listed, the member goes into every mode already in the map;
				// otherwise it goes only into modes that are both listed and present.
				bool flag = customAttribute.GetModes<T>() == null || !customAttribute.GetModes<T>().Any();
				IEnumerable<T> enumerable = (flag ? map.Keys : map.Keys.Intersect(customAttribute.GetModes<T>()));
				PropertyInfo propertyInfo = item as PropertyInfo;
				MethodInfo method = ((propertyInfo != null) ? propertyInfo.GetGetMethod(nonPublic: true) : (item as MethodInfo));
				Func<ILDRecord, float> valueGetter = GenerateMetricLookupEntryFromMember(type, item, method);
				// If none of the listed modes is in the map, the member is skipped.
				if (!flag && !enumerable.Any())
				{
					continue;
				}
				try
				{
					// Dictionary.Add throws if the name is already present for a mode; the catch
					// then skips the rest of this member's modes.
					foreach (T item2 in enumerable)
					{
						map[item2].Add(displayString ?? item.Name, valueGetter);
					}
				}
				catch
				{
				}
			}
		}

		private static Func<ILDRecord, float> GenerateMetricLookupEntryFromMember(Type type, MemberInfo member, MethodInfo method)
		{
			ParameterExpression parameterExpression = Expression.Parameter(typeof(ILDRecord), "instance");
			// Casts the ILDRecord argument to the declaring type (Convert for value types, TypeAs
			// otherwise), calls the getter or method, and converts the result to float.
			UnaryExpression instance = (member.DeclaringType.IsValueType ? Expression.Convert(parameterExpression, member.DeclaringType) : Expression.TypeAs(parameterExpression, member.DeclaringType));
			return Expression.Lambda<Func<ILDRecord, float>>(Expression.Convert(Expression.Call(instance, method), typeof(float)), parameterExpression).Compile();
		}
	}
}
