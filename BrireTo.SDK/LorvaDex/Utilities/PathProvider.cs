/*
 * Builds the two root folders used by this partial class's path builders. The application-data
 * root goes in DefAppPath and the documents root in DefFilesPath, each ending in the same company
 * and G4 subfolders. Logging and persisted options are held lazily and only resolved on first use.
 * The environment object supplies OS checks and special-folder lookups.
 */
using GalaSoft.MvvmLight.Ioc;
using BrireTo.SDK.LorvaDex.Interface;
using System;
using System.IO;
using static System.Environment;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public partial class PathProvider : IPathProvider
	{
		public string VersionedFileIndexName => "VersionedFilesIndex.json";
		private string _appDataPath = string.Empty;
		private string _myDocsPath = string.Empty;
		public string DefAppPath { get; } = string.Empty;
		public string DefFilesPath { get; } = string.Empty;

		private string _progFiles;

		private ILogFile _log;
		private readonly Lazy<IPersistenceManager> _lazyOptions = null;
		private readonly ILdEnvironment _ldEnvironment;
		private Lazy<ILogProvider> _logProviderGetter;

		/// <summary>
		/// Caches the log after the first non-null result; while the getter or provider yields
		/// null, it stays null and is retried on each access.
		/// </summary>
		protected ILogFile Log => _log ?? (_log = _logProviderGetter?.Value?.GetLog());

		private IPersistenceManager _optionsHidden = null;

		/// <summary>
		/// Caches the first non-null value; the string constructor's Lazy returns null, so there
		/// Options stays null.
		/// </summary>
		protected IPersistenceManager Options => _optionsHidden ?? (_optionsHidden = _lazyOptions.Value);
		public ILdEnvironment LdEnvironment => _ldEnvironment;

		/// <summary>
		/// Wraps ready instances in Lazy objects that simply return them.
		/// </summary>
		public PathProvider(ILogProvider logProvider, IPersistenceManager options, ILdEnvironment ldEnvironment)
			: this(new Lazy<ILogProvider>(() => logProvider), new Lazy<IPersistenceManager>(() => options), ldEnvironment)
		{
		}

		/// <summary>
		/// Marks this as the constructor MvvmLight's SimpleIoc container uses.
		/// </summary>
		[PreferredConstructor]
		public PathProvider(Lazy<ILogProvider> logProviderGetter, Lazy<IPersistenceManager> options,
			ILdEnvironment ldEnvironment)
		{
			// Windows uses the shared all-users folders. Elsewhere both roots come from the user's
			// Personal folder, so DefAppPath and DefFilesPath end up equal.
			if (ldEnvironment.IsWindows())
			{
				_appDataPath = ldEnvironment.GetFolderPath(SpecialFolder.CommonApplicationData);
				_myDocsPath = ldEnvironment.GetFolderPath(SpecialFolder.CommonDocuments);
			}
			else
			{
				_appDataPath = ldEnvironment.GetFolderPath(SpecialFolder.Personal);
				_myDocsPath = ldEnvironment.GetFolderPath(SpecialFolder.Personal);
			}

			DefAppPath = Path.Combine(_appDataPath, "PCB Lornetro", "G4");
			DefFilesPath = Path.Combine(_myDocsPath, "PCB Lornetro", "G4");

			_logProviderGetter = logProviderGetter;
			_lazyOptions = options;
			_ldEnvironment = ldEnvironment;
		}

		/// <summary>
		/// Takes the given roots as they stand. A null or empty root falls back to the common
		/// folders plus the company and G4 subfolders, with no OS check.
		/// </summary>
		public PathProvider(string appDataPath, string docPath)
		{
			_logProviderGetter = new Lazy<ILogProvider>(() => null);
			_lazyOptions = new Lazy<IPersistenceManager>(() => null);
			_ldEnvironment = new LdEnvironment();

			if (string.IsNullOrEmpty(appDataPath))
			{
				// Folder in ProgramData path
				appDataPath = _ldEnvironment.GetFolderPath(SpecialFolder.CommonApplicationData);
				appDataPath = Path.Combine(appDataPath, "PCB Lornetro", "G4");
			}

			// Download folder
			if (string.IsNullOrEmpty(docPath))
			{
				// Default Path to Docs/PCB/G4
				docPath = _ldEnvironment.GetFolderPath(SpecialFolder.CommonDocuments);
				docPath = Path.Combine(docPath, "PCB Lornetro", "G4");
			}

			DefAppPath = appDataPath;
			DefFilesPath = docPath;
		}
	}
}
