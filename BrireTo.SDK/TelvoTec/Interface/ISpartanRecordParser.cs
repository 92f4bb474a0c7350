using System.IO;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.TelvoTec.Interface
{
    /// <summary>
    /// A parser of one section of a Spartan file, registered by its [FileSection] and
    /// [FileVersion] attributes.
    /// </summary>
    public interface ISpartanRecordParser
    {
        (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifest, ISpartanRecord record);
    }
}
