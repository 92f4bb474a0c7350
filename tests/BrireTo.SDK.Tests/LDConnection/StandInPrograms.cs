using System;
using System.IO;

namespace BrireTo.SDK.Tests.LDConnection
{
    /// <summary>
    /// The stand-in programs of stubs/, built beside the tests.
    /// </summary>
    internal static class StandInPrograms
    {
        private static string Exe(string name) => OperatingSystem.IsWindows() ? name + ".exe" : name;

        public static string ConnectionServer => Path.Combine(AppContext.BaseDirectory, Exe("LDConnectionServer"));

        public static string HelperProgram => Path.Combine(AppContext.BaseDirectory, Exe("HelperProgramStub"));

        /// <summary>
        /// Copies the helper stand-in into folder under the given file name, with the files it
        /// runs from.
        /// </summary>
        public static string CopyHelperProgram(string folder, string fileName)
        {
            Directory.CreateDirectory(folder);
            foreach (string file in new[] { "HelperProgramStub.dll", "HelperProgramStub.runtimeconfig.json", "HelperProgramStub.deps.json" })
            {
                string target = Path.Combine(folder, file);
                if (!File.Exists(target))
                {
                    File.Copy(Path.Combine(AppContext.BaseDirectory, file), target);
                }
            }
            string path = Path.Combine(folder, fileName);
            File.Copy(HelperProgram, path, true);
            return path;
        }
    }
}
