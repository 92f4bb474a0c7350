/*
 * Fixes how meters are named and compared. It covers the key built from model and serial number,
 * the names shown for known-meter entries, the equality rules for entries and unique IDs, and the
 * subnet test on IP addresses.
 */
using System.Net;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using Xunit;

namespace BrireTo.SDK.Tests.Communication
{
    public class MeterKeyTests
    {
        [Fact]
        public void MeterKeysAndDisplayNames()
        {
            // The key drops the model's leading M, so M831C with serial 123 becomes "831C 123".
            // The string overload takes a model name, and an empty serial becomes 0.
            Assert.Equal("831C 123", MeterKeyProvider.GetMeterKey(MeterType.M831C, "123"));
            Assert.Equal("821SE 0", MeterKeyProvider.GetMeterKey("M821SE", ""));

            var entry = new KnownMeterEntry { Id = 4, Type = MeterType.M821, SerialNumber = "77", ActiveHost = "127.0.0.1", ActivePort = 80 };
            // The selection name adds host and port to the display name. A nickname replaces the
            // key part, and a fixed site with no nickname shows only the address.
            Assert.Equal("821 77 - 127.0.0.1:80", new MeterSelectionItem(entry).Name);
            Assert.Equal("821 77", entry.DisplayName);
            entry.Nickname = "Roof";
            Assert.Equal("Roof - 127.0.0.1:80", new MeterSelectionItem(entry).Name);
            entry.FixedSite = true;
            entry.Nickname = null;
            Assert.Equal("127.0.0.1:80", new MeterSelectionItem(entry).Name);
        }

        [Fact]
        public void SameMeterRules()
        {
            var a = new KnownMeterEntry { Id = 1, Type = MeterType.M831C, SerialNumber = "9" };
            // Entries with the same type and serial number compare equal even with different Ids.
            // Entries with neither set and different Ids compare unequal.
            Assert.True(a == new KnownMeterEntry { Id = 2, Type = MeterType.M831C, SerialNumber = "9" });
            Assert.False(a == new KnownMeterEntry { Id = 1, Type = MeterType.M831, SerialNumber = "9" });
            Assert.False(new KnownMeterEntry { Id = 1 } == new KnownMeterEntry { Id = 2 });

            var m = new MeterUniqueId(MeterType.M730, "5", "127.0.0.2", 80);
            // IsSameMeter matches here on host and port: a different serial still matches, but a
            // different port does not.
            Assert.True(m.IsSameMeter(new MeterUniqueId(MeterType.M730, "6", "127.0.0.2", 80)));
            Assert.False(m.IsSameMeter(new MeterUniqueId(MeterType.M730, "6", "127.0.0.2", 81)));

            Assert.True(IPAddress.Parse("127.0.0.5").IsInNetwork(IPAddress.Parse("127.0.0.255")));
            Assert.False(IPAddress.Parse("127.0.1.5").IsInNetwork(IPAddress.Parse("127.0.0.255")));
            Assert.False(IPAddress.IPv6Loopback.IsInNetwork(IPAddress.Parse("127.0.0.255")));
        }
    }
}
