/*
 * Settable state passed to a file dialog handler. Callers preset options such as Filter, Title and
 * InitialDirectory, and the handler writes back Result and the chosen file names.
 */
#nullable enable

using BrireTo.SDK.LDDialogServiceStd.Interface;
using System.Diagnostics.CodeAnalysis;

namespace BrireTo.SDK.LDDialogServiceStd.ViewModels
{
    [ExcludeFromCodeCoverage]
    public class FileDialogViewModel : IFileDialogViewModel
    {
        /// <summary>
        /// Stays null until a handler sets it.
        /// </summary>
        public bool? Result { get; set; }

        public bool OpenFile { get; set; } = false;

        /// <summary>
        /// null! only silences nullable warnings; these strings and arrays start out null until
        /// they are set.
        /// </summary>
        public string FilePath { get; set; } = null!;

        public bool AddExtension { get; set; }

        public string DefaultExt { get; set; } = null!;

        public string FileName { get; set; } = null!;
        public string[] FileNames { get; set; } = null!;

        public string Filter { get; set; } = null!;

        public string InitialDirectory { get; set; } = null!;

        public string SafeFileName { get; set; } = null!;

        public string[] SafeFileNames { get; set; } = null!;

        public string Title { get; set; } = null!;

        public FileDialogViewModel(bool openFile = false)
        {
            OpenFile = openFile;
        }
    }
}
