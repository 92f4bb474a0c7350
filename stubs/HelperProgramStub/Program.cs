// Stands in for the helper programs that StartProcess starts: the local helper HttpLD.exe, the
// viewer ApplicationScreenGrabber.exe, HVMProgrammer.exe and ImportAuditDB.exe. A copy of this
// program under each of those names (next to HelperProgramStub.dll) writes the arguments it was
// given to its output, one a line, writes the name it was started under to its error stream, and
// exits with the number of arguments as its exit code.
using System;
using System.IO;

namespace BrireTo.SDK.Stubs.HelperProgram
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            foreach (string arg in args)
            {
                Console.WriteLine(arg);
            }

            Console.Error.WriteLine(Path.GetFileName(Environment.ProcessPath));
            return args.Length;
        }
    }
}
