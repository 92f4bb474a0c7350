/*
 * Checks that PDFBridge decodes a base64 PDF into a file under the temp folder's pdfout folder and
 * returns its path, opens saved files by name through the registered viewer, and returns an empty
 * path for input that is not base64.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using GalaSoft.MvvmLight.Ioc;
using Xunit;

namespace BrireTo.SDK.Tests.Utilities
{
    public class PDFBridgeTests
    {
        // The caller's UI thread (here: the calling thread) and PDF viewer.
        private class UiThread : IDispatcherHelper
        {
            public Task<T> CheckBeginInvokeOnUi<T>(Func<T> func) => Task.FromResult(func());
            public Task CheckBeginInvokeOnUi(Action action)
            {
                action();
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Records each path passed to it, so the test can see what the bridge opened.
        /// </summary>
        private class Viewer : IOpenPDF
        {
            public readonly List<string> Opened = new List<string>();
            public void OpenPDF(string path) => Opened.Add(path);
        }

        /// <summary>
        /// One static viewer, so the container's factory and the assertions share the same list.
        /// </summary>
        private static readonly Viewer PdfViewer = new Viewer();

        /// <summary>
        /// The static constructor runs once for this type, so the registrations are made once.
        /// </summary>
        static PDFBridgeTests()
        {
            SimpleIoc.Default.Register<IDispatcherHelper>(() => new UiThread());
            SimpleIoc.Default.Register<IOpenPDF>(() => PdfViewer);
        }

        [Fact]
        public async Task SavesDecodedBytesToTheReturnedPathAndOpensThem()
        {
            // A unique name keeps runs from colliding in the shared temp folder.
            var name = Guid.NewGuid() + ".pdf";
            // Includes 0x00 and 0xff, so the round trip covers zero and high bytes.
            var bytes = new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2d, 0x31, 0x00, 0xff };
            IPDFBridge bridge = new PDFBridge();
            var path = await bridge.SavePDF2(Convert.ToBase64String(bytes), name, true);
            try
            {
                Assert.Equal(Path.Combine(Path.GetTempPath(), "pdfout", name), path);
                Assert.Equal(bytes, File.ReadAllBytes(path));

                bridge.OpenPDF(name);
                // Only the file that exists reaches the viewer; the missing name opens nothing.
                bridge.OpenPDF("missing-" + name);
                Assert.Equal(new[] { path }, PdfViewer.Opened);

                // Invalid base64 gives an empty path and leaves no file behind.
                Assert.Equal("", await bridge.SavePDF2("not base64!", "bad-" + name, true));
                Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "pdfout", "bad-" + name)));
            }
            finally
            {
                // Deletes the saved file even when an assertion fails.
                File.Delete(path);
            }
        }
    }
}
