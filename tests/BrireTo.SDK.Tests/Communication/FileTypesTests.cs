/*
 * Checks the static mapping in FileTypes from meter model and update kind to an update file type,
 * the open-dialog filter each file type gives, and the fallbacks for combinations and extensions
 * it does not support.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using Xunit;

namespace BrireTo.SDK.Tests.Communication
{
    public class FileTypesTests
    {
        /// <summary>
        /// Each row is checked in both directions: meter and update kind to file type, file type to
        /// filter, and file type back to the update kind it came from. A row fails if either
        /// direction drifts.
        /// </summary>
        [Theory]
        [InlineData(MeterType.MWD730, UpdateType.Firmware, UpdateFileType.M730Firmware, "*.fw730")]
        [InlineData(MeterType.Pro616, UpdateType.Options, UpdateFileType.Mx21Options, "*.opx21")]
        [InlineData(MeterType.LxTse, UpdateType.Options, UpdateFileType.LxTOptions, "*.opt")]
        [InlineData(MeterType.MCAL1250, UpdateType.Firmware, UpdateFileType.CalSirenFirmware, "*.fwcal")]
        [InlineData(MeterType.M831, UpdateType.IntEt, UpdateFileType.IntEtFirmware, "831-INT-ET*")]
        public void MeterTypeGivesUpdateFileTypeAndFilter(MeterType meter, UpdateType update, UpdateFileType expected, string ext)
        {
            UpdateFileType type = FileTypes.GetFileType(meter, update);

            Assert.Equal(expected, type);
            var filter = FileTypes.GetFileFilter(type);
            Assert.Equal(ext, filter.ext);
            // The full filter string must end with the bare pattern, so description text may come
            // before the pattern but not after it.
            Assert.EndsWith(ext, filter.filter);
            Assert.Equal(update, FileTypes.GetUpdateType(type));
        }

        [Fact]
        public void UnsupportedUpdatesAndExtensionsGiveNothing()
        {
            Assert.Equal(UpdateFileType.Unknown, FileTypes.GetFileType(MeterType.HVM100, UpdateType.Options));
            Assert.Equal(("", ""), FileTypes.GetFileFilter(UpdateFileType.Unknown));
            // An unknown file type maps back to Firmware, so this reverse lookup has no value that
            // signals failure.
            Assert.Equal(UpdateType.Firmware, FileTypes.GetUpdateType(UpdateFileType.Unknown));
            // GetFilter accepts a leading dot and upper case: ".LD7" yields the lower-case *.ld7
            // pattern. An extension it does not list yields an empty string.
            Assert.Equal("Spartan Data File|*.ld7", ".LD7".GetFilter());
            Assert.Equal(string.Empty, "wav".GetFilter());
        }
    }
}
