/*
 * Saves base64-encoded PDF content to disk and opens PDFs from a temporary "pdfout" folder. Both
 * run through the dispatcher helper resolved from SimpleIoc. SavePDF2 returns the saved path, or
 * an empty string when decoding or writing fails.
 */
using GalaSoft.MvvmLight.Ioc;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LDStrings.Properties;
using System;
using System.IO;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class PDFBridge : IPDFBridge
    {
        public virtual Task<string> SavePDF2(string body, string name, bool silent)
        {
            return SimpleIoc.Default.GetInstance<IDispatcherHelper>().CheckBeginInvokeOnUi(
                () =>
                {
                    // Rooted names are used as given; other names go under the temp folder's
                    // "pdfout" directory, which is created if missing.
                    string file = Path.IsPathRooted(name) ? name : Path.Combine(Path.GetTempPath(), "pdfout", name);
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(file));
                        byte[] bytes = Convert.FromBase64String(body);
                        File.WriteAllBytes(file, bytes);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"{Resources.GIDS_FAILED_TO_SAVE}:{ex.Message}");
                        file = "";
                    }
                    return file;
                });
        }

        public virtual void OpenPDF(string name)
        {
            SimpleIoc.Default.GetInstance<IDispatcherHelper>().CheckBeginInvokeOnUi(
                () =>
                {
                    try
                    {
                        // Path.Combine returns name itself when it is rooted, so both locations
                        // SavePDF2 writes to are found. A null name resolves to the folder, which
                        // File.Exists rejects.
                        string file = Path.Combine(Path.GetTempPath(), "pdfout", name ?? "");
                        if (File.Exists(file))
                        {
                            SimpleIoc.Default.GetInstance<IOpenPDF>().OpenPDF(file);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message + ex.StackTrace);
                    }
                });
        }

        public virtual Task SavePDF(string body, string name)
        {
            // Discards the saved path.
            return SavePDF2(body, name, true);
        }
    }
}
