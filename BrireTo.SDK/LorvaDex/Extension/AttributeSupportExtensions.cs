/*
 * Reads custom attributes on enum members or other reflected members and turns them into display
 * text, localized text, units, column positions, metric and category tags and per-meter alternate
 * values. Each Enum or object overload finds the member by name with GetMember, takes the first
 * match, and passes it to the MemberInfo overload that does the work. A value whose ToString is
 * not a member name, such as an undefined number, therefore arrives as a null member and gets that
 * overload's default. Localized lookups first resolve a key through GetDisplayString and then look
 * that key up in the resource table.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDStrings.Properties;
using System;
using System.Linq;
using System.Reflection;

namespace BrireTo.SDK.LorvaDex.Extension
{
  public static class AttributeSupportExtensions
  {
    /// <summary>
    /// Takes the first member with the given name, so among overloaded methods only one is
    /// consulted.
    /// </summary>
    public static string GetDisplayString(this object obj,
      string          name,
      bool            fallBackToFieldName = true,
      DisplayStringType type                = DisplayStringType.DisplayString)
    {
      return GetDisplayString(obj.GetType().GetMember(name).FirstOrDefault(), fallBackToFieldName, type);
    }
    
    public static string GetDisplayString(this Enum value,
      bool                fallBackToFieldName = true,
      DisplayStringType   type                = DisplayStringType.DisplayString)
    {
      return GetDisplayString(value.GetType().GetMember(value.ToString()).FirstOrDefault(), fallBackToFieldName, type);
    }

    /// <summary>
    /// Looks for an attribute of the requested kind on the member, then on its declaring type, then
    /// falls back to the member name. For example, an enum member Bar with no attributes yields
    /// "Bar" when fallBackToFieldName is true and an empty string when it is false. A null member
    /// yields an empty string.
    /// </summary>
    public static string GetDisplayString(this MemberInfo member,
      bool                                fallBackToFieldName = true,
      DisplayStringType                   type                = DisplayStringType.DisplayString)
    {
      var retVal = string.Empty;

      if (member != null)
      {
        var attr = member.GetCustomAttributes<DisplayStringAttribute>()
          .FirstOrDefault(a => a.Type == type);

        if (attr != null)
          retVal = attr.Name;
        else
        {
          // The Default kind stops here, so a default value never comes from the declaring type or
          // the member name.
          if (type == DisplayStringType.Default)
            retVal = string.Empty;
          else
          {
            // This runs only when the member has no matching attribute, so a member-level
            // attribute always overrides one on the type.
            attr = member.DeclaringType.GetCustomAttributes<DisplayStringAttribute>()
              .FirstOrDefault(a => a.Type == type);

            if (attr != null)
              retVal = attr.Name;
            else if (fallBackToFieldName)
              retVal = member.Name;
          }
        }
      }

      return retVal;
    }
    
    /// <summary>
    /// Uses the same lookup as the Enum overload of GetDisplayString; only the default kind
    /// differs.
    /// </summary>
    public static string GetShortDisplayString<T>(this T value,
      bool                                               fallBackToFieldName = true,
      DisplayStringType                                  type                = DisplayStringType.ShortDisplayString) where T : Enum
    {
      return GetDisplayString(value.GetType().GetMember(value.ToString()).FirstOrDefault(), fallBackToFieldName, type);
    }

    public static string GetLocalizedDisplayString<T>(this T value,
      bool                                                   fallBackToFieldName = true,
      DisplayStringType                                      type                = DisplayStringType.DisplayString) where T : Enum
    {
      return GetLocalizedDisplayString(value.GetType().GetMember(value.ToString()).FirstOrDefault(), fallBackToFieldName, type);
    }
    
    /// <summary>
    /// Looks the name up on t rather than on value's own type, so value can be any object whose
    /// ToString matches a member name of t, such as a string.
    /// </summary>
    public static string GetLocalizedDisplayString(this Type        t,
      object                                          value,
      bool                                            fallBackToFieldName = true,
      DisplayStringType                               type                = DisplayStringType.DisplayString)
    {
      return GetLocalizedDisplayString(t.GetMember(value.ToString()).FirstOrDefault(), fallBackToFieldName, type);
    }
    
    public static string GetLocalizedDisplayString(this object obj,
      string                                                   name,
      bool                                                     fallBackToFieldName = true,
      DisplayStringType                                        type                = DisplayStringType.DisplayString)
    {
      return GetLocalizedDisplayString(obj.GetType().GetMember(name).FirstOrDefault(), fallBackToFieldName, type);
    }
    
    /// <summary>
    /// Uses the display string as a resource key. The resource text is returned when it is found
    /// and non-empty, otherwise the key itself, so an unlocalized key shows through unchanged. When
    /// the key is null or empty, as for a null member, the result is null rather than an empty
    /// string.
    /// </summary>
    public static string GetLocalizedDisplayString(
      this MemberInfo value,
      bool            fallBackToFieldName = true,
      DisplayStringType      type                = DisplayStringType.DisplayString)
    {
      var attr   = value.GetDisplayString(fallBackToFieldName, type);
      string retVal = null;

      if (string.IsNullOrEmpty(attr) == false)
      {
        try
        {
          retVal = Resources.ResourceManager.GetString(attr, Resources.Culture);
        }
        catch
        {
          // A lookup that throws is treated like a missing entry and falls back to the key.
          retVal = attr;
        }

        if (string.IsNullOrEmpty(retVal))
          retVal = attr;
      }

      return retVal;
    }

    /// <summary>
    /// Uses the ConnectionString kind with name fallback on, so a member without such an attribute
    /// returns its own name.
    /// </summary>
    public static string GetConnectionString(this Enum value)
    {
      return value.GetDisplayString(
        type: DisplayStringType.ConnectionString);
    }

    /// <summary>
    /// The Default kind never falls back, so this returns an empty string unless the member itself
    /// carries a Default attribute.
    /// </summary>
    public static string GetDefaultValueString(this Enum value)
    {
      return value.GetDisplayString(
        type: DisplayStringType.Default);
    }
    
    public static string GetLocalizedUnits(this Enum value)
    {
      return value.GetType()
                 .GetMember(value.ToString())
                 .FirstOrDefault().GetLocalizedUnits();
    }

    public static string GetDisplayUnits(this Enum value)
    {
      return value.GetType()
                 .GetMember(value.ToString())
                 .FirstOrDefault().GetDisplayUnits();
    }

    /// <summary>
    /// If any step in the chain is null, or the units key is empty, units stays null and the
    /// requested name is returned instead.
    /// </summary>
    public static string GetLocalizedUnits(this object obj,
      string                                                      name)
    {
      var units = (obj?.GetType()?.GetMember(name))?.FirstOrDefault()?.GetLocalizedUnits();
      units ??= name;
      
      return units;
    }

    public static string GetDisplayUnits(this object obj,
      string name)
    {
      var units = (obj?.GetType()?.GetMember(name))?.FirstOrDefault()?.GetDisplayUnits();
      units ??= name;
           
      return units;
    }

    /// <summary>
    /// Uses the ScientificUnits kind with name fallback on, so a member without units text returns
    /// its own name.
    /// </summary>
    public static string GetLocalizedUnits(this MemberInfo member)
    {
      return member.GetLocalizedDisplayString(
        type: DisplayStringType.ScientificUnits);
    }

    public static string GetDisplayUnits(this MemberInfo value)
    {
      return value.GetDisplayString(
        type: DisplayStringType.ScientificUnits);
    }

    /// <summary>
    /// A member-level attribute decides first, then one on the declaring type; with neither, or
    /// with a null member, the result is false.
    /// </summary>
    public static bool GetIsInLinearGraph(this MemberInfo member)
    {
      var retVal = false;

      if (member != null)
      {
        var attr = member.GetCustomAttribute<IncludeInLinearGraph>();
        
        if (attr != null)
          retVal = attr.Include;
        else
        {
          attr = member.DeclaringType.GetCustomAttribute<IncludeInLinearGraph>();
          if (attr != null)
            retVal = attr.Include;
        }
      }

      return retVal;
    }

    public static bool GetIsInLinearGraph(this Enum value)
    {
      return value.GetType().GetMember(value.ToString()).FirstOrDefault().GetIsInLinearGraph();
    }

    /// <summary>
    /// Follows the same member-then-declaring-type order as GetIsInLinearGraph and defaults to
    /// false.
    /// </summary>
    public static bool GetIsIsEditBandAdjustable(this MemberInfo member)
    {
      var retVal = false;

      if (member != null)
      {
        var attr = member.GetCustomAttribute<EditBandAdjustableAttribute>();

        if (attr != null)
          retVal = attr.Adjustable;
        else
        {
          attr = member.DeclaringType.GetCustomAttribute<EditBandAdjustableAttribute>();
          if (attr != null)
            retVal = attr.Adjustable;
        }
      }

      return retVal;
    }

    public static bool GetIsIsEditBandAdjustable(this Enum value)
    {
      return value.GetType().GetMember(value.ToString()).FirstOrDefault().GetIsIsEditBandAdjustable();
    }

    public static uint GetColumnOrder(
      this Enum value,
      uint      fileVersion)
    {
      return value.GetType()
                 .GetMember(value.ToString())
                 .FirstOrDefault().GetColumnOrder(fileVersion);
    }

    /// <summary>
    /// Returns 0 when the member is null or has no ColumnOrder attribute.
    /// </summary>
    public static uint GetColumnOrder(this MemberInfo value,
      uint                                            fileVersion)
    {
      var retVal = 0u;

      if (value             != null
        && value.GetCustomAttributes<ColumnOrderAttribute>() is { } columnOrderAttrs
        && columnOrderAttrs.Any())
      {
        // A single attribute applies to every fileVersion, even one below its own FileVersion.
        if (columnOrderAttrs.Count() == 1)
          retVal = columnOrderAttrs.First().Column;
        else
        {
          // Sorted ascending by FileVersion; the highest later entry at or below fileVersion wins,
          // otherwise the earliest. E.g. versions 1, 3, 5 with fileVersion 4 pick 3, since 5 is
          // above 4; with fileVersion 0 the loop matches nothing and version 1 is kept.
          var order = columnOrderAttrs.OrderBy(o => o.FileVersion);
          var attr = order.FirstOrDefault();

          foreach (var o in order.Skip(1).Reverse())
          {
            if (o.FileVersion <= fileVersion)
            {
              attr = o;
              break;
            }
          }

          if (attr != null)
            retVal = attr.Column;
        }
      }

      return retVal;
    }

    public static MetricId GetMetricId(this Enum value)
    {
      return value.GetType()
                 .GetMember(value.ToString())
                 .FirstOrDefault().GetMetricId();
    }

    /// <summary>
    /// Reads only the first MetricId attribute; a null member, or a member without one, gets LAeq.
    /// </summary>
    public static MetricId GetMetricId(this MemberInfo value)
    {
      var retVal = MetricId.LAeq;

      if (value != null)
      {
        var metricIdAttr = value.GetCustomAttributes<MetricIdAttribute>()
                                ?.FirstOrDefault();

        if (metricIdAttr != null)
          retVal = metricIdAttr.MetricId;
      }

      return retVal;
    }
    
    public static uint? GetObaSize(this Enum value)
    {
      return value.GetType()
                 .GetMember(value.ToString())
                 .FirstOrDefault().GetObaSize();
    }

    /// <summary>
    /// The result is null when the member is null or has no ObaSize attribute.
    /// </summary>
    public static uint? GetObaSize(this MemberInfo value)
    {
      uint? retVal = null;

      if (value != null)
      {
        var obaSizeAttr = value.GetCustomAttributes<ObaSizeAttribute>()
                               ?.FirstOrDefault();

        if (obaSizeAttr != null)
          retVal = obaSizeAttr.ObaSize;
      }

      return retVal;
    }

    public static Type GetDataType(this Enum value)
    {
      return value.GetType()
                 .GetMember(value.ToString())
                 .FirstOrDefault().GetDataType();
    }

    /// <summary>
    /// A null member gives null, but a member without a DataType attribute is reported as float, so
    /// the two cases can be told apart.
    /// </summary>
    public static Type GetDataType(this MemberInfo value)
    {
      Type retVal = null;

      if (value != null)
      {
        var attr = value.GetCustomAttributes<DataTypeAttribute>()
                        ?.FirstOrDefault();

        if (attr != null)
          retVal = attr.DataType;
        else
          retVal = typeof(float);
      }
      
      return retVal;
    }

    public static MeterCategory GetMeterCategory(this Enum value)
    {
      return value.GetType()
                 .GetMember(value.ToString())
                 .FirstOrDefault().GetMeterCategory();
    }

    /// <summary>
    /// Defaults to None when there is no member or no attribute.
    /// </summary>
    public static MeterCategory GetMeterCategory(this MemberInfo value)
    {
      var retVal = MeterCategory.None;

      if (value != null)
      {
        var attr = value.GetCustomAttributes<MeterCategoryAttribute>()
                        ?.FirstOrDefault();

        if (attr != null)
          retVal = attr.Category;
      }

      return retVal;
    }
    
    /// <summary>
    /// Lists every value of T as its localized display name paired with the number it takes for the
    /// given meter type and version. Entries not marked valid are dropped, and the rest are sorted
    /// by that number. For example, members A = 1 and B = 2, where B has a visible alternate of 0
    /// for that meter, come out as B then A.
    /// </summary>
    public static (string Name, int Value)[] GetEnumValuesFor<T>(MeterType meterType, string version)
      where T: struct, Enum
    {
      return Enum.GetValues(typeof(T)).Cast<T>()
                 .Select(v => v.GetEnumValueFor(meterType, version))
                 .Where(p => p.Value.IsValid)
                 .Select(p => (p.Value.Name, p.Value.Value))
        .OrderBy(p => p.Value).ToArray();
    }

    /// <summary>
    /// The name is always the localized display string of the value's own member; only the number
    /// and the validity come from the alternates. Although the return type is nullable, a tuple is
    /// always returned.
    /// </summary>
    public static (bool IsValid, string Name, int Value)? GetEnumValueFor<T>(this T        value,
      MeterType meterType,
      string    version) where T: struct, Enum
    {
      var y = 0;
      var              yOrig = value.GetLocalizedDisplayString();
      var              valid = true;
      var              x     = value.GetAlternateEnumValue(meterType, version);

      valid = x.IsValid;
      y = x.Value;
      
      return (valid, yOrig, y);
    }

    /// <summary>
    /// When the meter type has no alternates, the enum's own underlying number is used and the
    /// value counts as valid.
    /// </summary>
    public static (bool IsValid, int Value) GetAlternateEnumValue<T>(this T value,
      MeterType meterType,
      string    version) where T: struct, Enum
    {
      var x = value.GetType().GetMember(value.ToString()).FirstOrDefault().
        GetAlternateEnumValue(meterType, version);
      var valid = x.IsValid;
      var y = x.hasEnumAlternates ? x.Value : (int)(dynamic)value;
      return (valid, y);
    }

    /// <summary>
    /// Keeps only the EnumAlternate attributes that list the meter type, ordered by Version. A
    /// single match is used whatever the version. With several matches, Value and Visible come from
    /// the last one, in Version order, for which version.VersionGreaterOrEqualTo(a.Version) holds.
    /// </summary>
    public static (bool hasEnumAlternates, bool IsValid, int Value) GetAlternateEnumValue(this MemberInfo value, MeterType meterType, string version)
    {
      var hasEnumAlternates = false;
      var isValid = true;
      var yreplacement = 0;

      if (value != null)
      {
        var vers = value.GetCustomAttributes<EnumAlternateAttribute>()
          ?.Where(a => a.MeterTypes.Any(m => m == meterType)).OrderBy(a => a.Version);

        if (vers != null && vers.Any())
        {
          if (vers.Count() == 1)
          {
            hasEnumAlternates = true;
            yreplacement = vers.First().Value;
            isValid = vers.First().Visible;
          }
          else
          {
            var attr = vers.Where(a => version.VersionGreaterOrEqualTo(a.Version)).OrderBy(a => a.Version);
            
            if (attr != null && attr.Any())
            {
              yreplacement = attr.LastOrDefault().Value;
              isValid = attr.LastOrDefault().Visible;
            }

            // When several attributes match the meter but none passes the version check,
            // alternates are still reported as present. The caller then gets 0 and valid, not the
            // enum's own number.
            hasEnumAlternates = true;
          }
        }
      }

      return (hasEnumAlternates, isValid, yreplacement);
    }

    /// <summary>
    /// Returns the Index of an IndexOf attribute when one is present, otherwise the enum's
    /// underlying number.
    /// </summary>
    public static int GetIndex<T>(this T value) where T : struct, Enum
    {
      int retVal = (int)(dynamic)value;
      
      var attr = value.GetType().GetMember(value.ToString()).FirstOrDefault().GetCustomAttribute<IndexOfAttribute>();

      if (attr != null)
        retVal = attr.Index;

      return retVal;
    }
  }
}
