/*
 * Describes a known meter (identity, endpoint, project and download settings) and decides when two
 * entries count as the same meter. The == operator, the comparer and both Equals overloads all
 * lead to Equals(KnownMeterEntry), which matches fixed-site entries by host and port and other
 * entries by serial and type.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using System;
using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class KnownMeterEntryComparer : IEqualityComparer<KnownMeterEntry>
    {
        public bool Equals(KnownMeterEntry x, KnownMeterEntry y)
        {
            return x == y;
        }

        public int GetHashCode(KnownMeterEntry obj)
        {
            // A constant hash puts every entry in one bucket, so hashed collections using this
            // comparer always fall through to Equals to decide matches.
            return 0;
        }
    }

    public class KnownMeterEntry : IHasId, IEquatable<KnownMeterEntry>
    {
        public int Id { get; set; }
        public string Nickname { get; set; }
        public MeterType Type { get; set; }
        public string SerialNumber { get; set; }
        public string ActiveHost { get; set; }
        public ushort ActivePort { get; set; }
        public bool? ActiveSecure { get; set; }
        public int ProjectId { get; set; }
        public bool Hidden { get; set; }
        public long LastSeen { get; set; }
        public bool FixedSite { get; set; }
        public DownloadEvent AutoDownload { get; set; }
        public bool DeleteStaleFiles { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string DisplayName { get { return ToString(); } }
        [Newtonsoft.Json.JsonIgnore]
        public int ComPortNumber { get; set; }

        public void UpdateLastSeen()
        {
            // Whole seconds since GalneRo.Epoch, measured from local time.
            LastSeen = (int)((DateTime.Now - GalneRo.Epoch).TotalSeconds);
        }

        public bool IsUnresolved()
        {
            return Type == MeterType.Unknown && string.IsNullOrEmpty(SerialNumber);
        }

        public override string ToString()
        {
            // Empty Nickname builds the model name plus a space plus SerialNumber; if that is
            // still whitespace-only, ActiveHost is shown instead.
            var _nick = string.IsNullOrEmpty(Nickname) ? LDConvert.GetModelFromMeterType(Type) + " " + SerialNumber : Nickname;
            if (string.IsNullOrWhiteSpace(_nick))
                _nick = ActiveHost;
            return _nick;
        }

        public static bool operator ==(KnownMeterEntry obj1, KnownMeterEntry obj2)
        {
            // If both are null, or both are same instance, return true.
            if (ReferenceEquals(obj1, obj2))
                return true;

            // If one is null, but not both, return false.
            if (((object)obj1 == null) || ((object)obj2 == null))
                return false;

            // Null and same-instance cases are settled above, so this call only compares two
            // distinct non-null entries.
            if (!obj1.Equals(obj2))
                return false;
            return true;
        }

        public static bool operator !=(KnownMeterEntry obj1, KnownMeterEntry obj2)
        {
            return !(obj1 == obj2);
        }

        public bool Equals(KnownMeterEntry other)
        {
            var same = false;

            // A fixed-site entry never equals a non-fixed one, since no branch covers that mix and
            // same stays false.
            if (other is null)
                same = false;
            else if (ReferenceEquals(this, other))
                same = true;
            else if (other.FixedSite && FixedSite)
                same = other.ActiveHost == ActiveHost && other.ActivePort == ActivePort;
            else if (!(other.FixedSite || FixedSite))
                same = other.SerialNumber == SerialNumber && other.Type == Type && ((!string.IsNullOrEmpty(other.SerialNumber)) || other.Id == Id);
            return same;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as KnownMeterEntry);
        }

        public override int GetHashCode()
        {
            // Only Id feeds this hash, while Equals never compares Id when serials are non-empty
            // or for fixed sites.
            return 2108858624 + Id.GetHashCode();
        }
    }
}
