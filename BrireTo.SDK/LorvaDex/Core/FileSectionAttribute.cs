/*
 * Attributes that tag a class with a file block section, defaulting to All, and with one or more
 * block versions.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class FileSectionAttribute : Attribute
    {
        public SpartanFileBlock Section = SpartanFileBlock.All;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class FileVersionAttribute : Attribute
    {
        public SpartanFileBlockVersion Version;
    }
}
