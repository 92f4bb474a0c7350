/*
 * Json.NET contract resolver that keeps or drops each member by passing the Value of its TAttr
 * attributes to a predicate supplied by the caller. Members without TAttr keep the default
 * behavior. When AddUnits is on, members that carry DisplayUnitsAttribute get their converter
 * rebuilt around UnitSerializingConverter, which receives the localized units string.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Linq;
using System.Reflection;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public class CustomContractResolver<TAttr, TVal> : DefaultContractResolver where TAttr : Attribute, IFilterAttribute<TVal>
	{
		readonly Predicate<TVal> _filter;
		bool _addUnits;

		public CustomContractResolver(Predicate<TVal> filter, bool addUnits = false)
		{
			_filter = filter;
			_addUnits = addUnits;
		}

		public bool AddUnits
		{
			get { return _addUnits; }
			set { _addUnits = value; }
		}

		protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
		{
			var property = base.CreateProperty(member, memberSerialization);
			var fattr = member.GetCustomAttributes<TAttr>();
			if (fattr != null && fattr.Any())
			{
				// One attribute that passes the filter is enough. The result is computed once per
				// member, so every instance gets the same answer for both reading and writing.
				var doIt = fattr.Any(attr => _filter(attr.Value));
				property.ShouldDeserialize = inst => doIt;
				property.ShouldSerialize = inst => doIt;
			}

			if (_addUnits)
			{
				var scaleAttr = member.GetCustomAttribute<DisplayUnitsAttribute>();
				if (scaleAttr != null)
				{
					// Fixup so that converter has the right field type and not just TPropery/Vector<TProperty>
					var (isConversionRequired, fixedConverter) = ReflectionUtilities.GetInstance<JsonConverter, JsonConverter, Func<string>>
						(
							property.Converter,
							()=> member.GetLocalizedUnits(),
							typeof(UnitSerializingConverter<>),
							(member as FieldInfo).FieldType
						);
					// Otherwise the converter chosen by the base resolver stays in place.
					if (isConversionRequired)
					{
						property.Converter = fixedConverter;
					}
				}
			}

			return property;
		}
	}
}
