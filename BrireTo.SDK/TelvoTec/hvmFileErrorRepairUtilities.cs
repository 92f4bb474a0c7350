/*
 * Copies a text file while replacing every "∞" with the text of float.MaxValue, and reports
 * whether any replacement happened. Files under 1 MiB are handled whole in memory and larger ones
 * line by line. The in-memory path writes the destination only when something changed, but the
 * streaming path always creates it.
 */
using System;
using System.IO;

namespace BrireTo.SDK.TelvoTec{
    
    public class HvmFileErrorRepairUtilities
    {
        public bool ProcessFile(string sourceFileName, string destFileName)
        {
            var success = false;
            var fileInfo = new FileInfo(sourceFileName);

            // 1048576 is 1024 × 1024 bytes.
            if (fileInfo.Length < 1048576) //1meg
                success = ProcessFileInMemory(sourceFileName, destFileName);
            else
                success = ProcessFileInChunks(sourceFileName, destFileName);
            return success;
        }

        private bool ProcessFileInChunks(string srcName, string filename)
        {
            var result = false;

            // FileMode.Create creates or truncates the destination before any line is read, so it
            // exists even when the method returns false.
            using (var destStream = new FileStream(filename, FileMode.Create,
                FileAccess.Write))
            {
                using (var inStream = new FileStream(srcName, FileMode.Open, FileAccess.Read))
                {
                    using (var reader = new StreamReader(inStream))
                    {
                        using (var writer = new StreamWriter(destStream))
                        {
                            string text;
                            while ((text = reader.ReadLine()) != null)
                            {
                                // ToString uses the current culture, so the number's text follows
                                // that culture's formatting.
                                var replaced = text.Replace("∞", float.MaxValue.ToString());
                                if (text != replaced)
                                    result = true;
                                // WriteLine ends each line with the writer's newline, so original
                                // line endings are normalized and a trailing newline is added.
                                writer.WriteLine(replaced);
                            }
                        }
                    }
                }
            }

            return result;
        }

        private bool ProcessFileInMemory(string srcName, string filename)
        {
            var success = false;
            var text = File.ReadAllText(srcName);
            var replaced = text.Replace("∞", float.MaxValue.ToString());
            if (text != replaced)
            {
                // Skipped when nothing was replaced, so in that case no destination file is
                // written.
                File.WriteAllText(filename, replaced);
                success = true;
            }

            return success;
        }
    }
}
