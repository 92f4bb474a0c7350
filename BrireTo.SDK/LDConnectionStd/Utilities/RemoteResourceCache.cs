/*
 * Works out where HLD resource files live for a given meter type and firmware version, and records
 * the version and type last reported by each remote host. PrepResourceCacheIfNeeded chooses one of
 * three sources. Old versions of thresholded types get an extracted legacy archive. PDR500
 * versions below the local HLD version get a per-version folder downloaded from the host.
 * Everything else gets the resource root. Results are stored per type and version as tasks, so
 * later callers share the first lookup. The local version and root come from IStartProcess at
 * construction, and the getters fall back to it only while the backing field is null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LDConnectionStd.Interface;

namespace BrireTo.SDK.LDConnectionStd.Utilities
{
    public class RemoteResourceCache : IRemoteResourceCache
    {
        #region Private members

        private string _localVersion;
        private string _resourceRoot;

        private IStartProcess _startProcess;

        /// <summary>
        /// Maps a "type-version" key to the task that resolves its resource path. Entries are added
        /// and never removed, so each combination is resolved once per instance.
        /// </summary>
        private Dictionary<string, Task<string>> _versionPathMap = new Dictionary<string, Task<string>>();
        /// <summary>
        /// Per-type version cutoffs. "0.00" means no legacy cutoff, and types missing from this map
        /// are treated the same way.
        /// </summary>
        private Dictionary<MeterType, string> _legacyThresholds = new Dictionary<MeterType, string>();
        /// <summary>
        /// Host names are stored lowercased, and _versions and _types are written together in
        /// SetRemoteVersion.
        /// </summary>
        Dictionary<string, string> _versions = new Dictionary<string, string>();
        Dictionary<string, MeterType> _types = new Dictionary<string, MeterType>();
        /// <summary>
        /// Serializes legacy extraction so that concurrent callers do not extract into the same
        /// folder at the same time.
        /// </summary>
        object _legacyMutex = new object();
        #endregion

        #region Public accessors

        public string LocalVersion
        {
            // Falls back to the start process only while the field is null, so an empty string
            // assigned in the constructor is kept as it is.
            get => _localVersion ?? _startProcess?.GetLocalHLDVersion();
            set => _localVersion = value;
        }

        public string ResourceRoot
        {
            get => _resourceRoot ?? _startProcess?.ResolveHLDResourcePath();
            set => _resourceRoot = value;
        }

        public string ResourcePath { get; set; }

        #endregion

        #region Construction

        [PreferredConstructor()]
        public RemoteResourceCache(IStartProcess startProcess)
        {
            _legacyThresholds.Add(MeterType.PDR300, "2.40");
            _legacyThresholds.Add(MeterType.PDRHT, "2.40");
            _legacyThresholds.Add(MeterType.PDR400, "2.40");
            _legacyThresholds.Add(MeterType.PDR500, "4.90");
            _legacyThresholds.Add(MeterType.PDRFDP, "0.00");

            _startProcess = startProcess;

            LocalVersion = _startProcess.GetLocalHLDVersion();
            // Off Windows the root is set to an empty string, which the getter does not replace
            // because it is not null.
            ResourceRoot = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? _startProcess.ResolveHLDResourcePath()
                : string.Empty;
            ResourcePath = ResourceRoot;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Each read starts a new background run of UnzipLegacy. Its directory check and lock make
        /// repeat reads return the existing folder.
        /// </summary>
        public Task<string> UnpackingLegacy => Task.Run(() => { return UnzipLegacy(); });

        public void SetRemoteVersion(string hostName, MeterType type)
        {
            SetRemoteVersion(hostName, type, LocalVersion);
        }

        /// <summary>
        /// A host is recorded only when both the host and the version are non-empty after an empty
        /// version is replaced by the local version. If the local version is also empty, nothing
        /// changes.
        /// </summary>
        public void SetRemoteVersion(string hostName, MeterType type, string version)
        {
            version = string.IsNullOrEmpty(version) ? LocalVersion : version;
            if (!(string.IsNullOrEmpty(hostName) || string.IsNullOrEmpty(version)))
            {
                var versions = version.SplitVersionString();
                // Folds the third part into the second, e.g. parts "4", "9", "2" give "4.92". This
                // is the same format PrepResourceCacheIfNeeded uses for per-version folder names.
                if (versions.Length > 2)
                {
                    version = string.Format("{0}.{1}{2}", versions[0], versions[1], versions[2]);
                }

                hostName = hostName.ToLower();
                if (_versions.ContainsKey(hostName))
                {
                    _versions[hostName] = version;
                    _types[hostName] = type;
                }
                else
                {
                    _versions.Add(hostName, version);
                    _types.Add(hostName, type);
                }
            }
        }

        /// <summary>
        /// The lookup is case-insensitive through lowercasing and returns null for a host that was
        /// never recorded.
        /// </summary>
        public string GetRemoteVersion(string hostName)
        {
            string version = null;

            _versions.TryGetValue(hostName.ToLower(), out version);

            return version;
        }
        /// <summary>
        /// True only when both a version and a type are recorded for the lowercased host.
        /// </summary>
        public bool TryGetRemoteVersion(string hostName, out MeterType type, out string version)
        {
            var hasVersion = _versions.TryGetValue(hostName.ToLower(), out version);
            var hasType = _types.TryGetValue(hostName.ToLower(), out type);

            return hasVersion && hasType;
        }

        /// <summary>
        /// Returns ResourceRoot/legacy, extracting legacy.zip from beside it on first use. An
        /// existing folder is returned untouched. If neither the folder nor the zip exists, the
        /// folder path is still returned. If extraction throws, the partial folder is deleted and
        /// ResourceRoot is returned instead.
        /// </summary>
        public string UnzipLegacy()
        {
            var extractedPath = Path.Combine(ResourceRoot, "legacy");

            lock (_legacyMutex)
            {
                if (!Directory.Exists(extractedPath))
                {
                    try
                    {
                        var unzipPath = extractedPath + ".zip";

                        if (File.Exists(unzipPath))
                        {
                            // The folder exists from this point on, which is why the catch block
                            // removes it before falling back to the root.
                            Directory.CreateDirectory(extractedPath);
                            using (var file = File.OpenRead(unzipPath))
                            {
                                using (var zip = new ZipArchive(file))
                                {
                                    zip.ExtractToDirectory(extractedPath);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.ToFullExceptionString();
                        RecursiveDelete(new DirectoryInfo(extractedPath));
                        extractedPath = ResourceRoot;
                    }
                }
            }

            return extractedPath;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Deletes depth-first: subfolders first, then the folder itself with its remaining files.
        /// A folder that does not exist is ignored.
        /// </summary>
        private void RecursiveDelete(DirectoryInfo dir)
        {
            if (dir.Exists)
            {
                foreach (DirectoryInfo subdir in dir.GetDirectories())
                {
                    RecursiveDelete(subdir);
                }
                dir.Delete(true);
            }
        }

        #endregion

        #region Interface Members

        /// <summary>
        /// These explicit interface members only forward to the public members above.
        /// </summary>
        string IRemoteResourceCache.LocalVersion { get => LocalVersion; set => LocalVersion = value; }
        string IRemoteResourceCache.ResourceRoot { get => ResourceRoot; set => ResourceRoot = value; }
        string IRemoteResourceCache.ResourcePath { get => ResourcePath; set => ResourcePath = value; }

        Task<string> IRemoteResourceCache.UnpackingLegacy => UnpackingLegacy;

        void IRemoteResourceCache.SetRemoteVersion(string hostName, MeterType type)
        {
            SetRemoteVersion(hostName, type);
        }

        void IRemoteResourceCache.SetRemoteVersion(string hostName, MeterType type, string version)
        {
            SetRemoteVersion(hostName, type, version);
        }

        string IRemoteResourceCache.GetRemoteVersion(string hostName)
        {
            return GetRemoteVersion(hostName);
        }

        bool IRemoteResourceCache.TryGetRemoteVersion(string hostName, out MeterType type, out string version)
        {
            return TryGetRemoteVersion(hostName, out type, out version);
        }

        string IRemoteResourceCache.UnzipLegacy()
        {
            return UnzipLegacy();
        }

        #endregion

        #region GetResources Function

        public virtual async Task<Stream> GetResources(string baseAddr)
        {
            // basically, retrieves the resources for the specific meter type and version 
            // from the HTTP server represented by the provided base address, with the
            // result being a stream of the compressed resources

            Stream resources = null;

            // The HTTP handler comes from the IHttpClientFactory registered in SimpleIoc.
            var http = SimpleIoc.Default.GetInstance<IHttpClientFactory>();
            using (var client = new HttpClient(http.GetHttpClientHandler()))
            {
                // first, figure out which file to grab
                var file = "resources.zip";

                // if we're connecting to localhost, request the resource file through the sdk download function
                if (baseAddr.Contains(GalneRo.IPv4Localhost) || baseAddr.Contains(GalneRo.LocalhostName))
                {
                    // With BaseAddress set, this path starting with "/" replaces any path in
                    // baseAddr. "resources.zip" is instead resolved relative to the base, so it
                    // lands under the base path only when baseAddr ends with a slash.
                    file = "/v2/sdk?func=download&type=11&filename=resource.zip";
                }

                client.BaseAddress = new Uri(baseAddr);
                // The body is buffered in memory so the stream stays readable after the client is
                // disposed.
                resources = new MemoryStream(await client.GetByteArrayAsync(file));
            }

            return resources;
        }

        /// <summary>
        /// Returns the resource folder for a type and version, computing it once per key. A
        /// thresholded type whose version is not at least its cutoff gets the legacy folder. For
        /// example, a PDR500 reported as "4.9.2" that passes the "4.90" check but not the
        /// local-version check gets ResourceRoot/"4.92", downloaded from baseUrl. Anything else
        /// gets ResourceRoot.
        /// </summary>
        public virtual async Task<string> PrepResourceCacheIfNeeded(string baseUrl, MeterType type, string version)
        {
            string resourcePath = null;
            var key = $"{type}-{version}";

            if (!_versionPathMap.TryGetValue(key, out var task))
            {
                var tcs = new TaskCompletionSource<string>();
                task = tcs.Task;

                try
                {
                    // The pending task is registered before any work starts. A call for the same
                    // key that arrives while this one awaits the download therefore gets the same
                    // task instead of starting another.
                    _versionPathMap.Add(key, tcs.Task);

                    #region Check for the thresholds of legacy meter types

                    if (!_legacyThresholds.TryGetValue(type, out var threshold))
                    {
                        threshold = "0.00";
                    }

                    // The legacy branch is tested first, so a PDR500 below "4.90" never reaches
                    // the download branch.
                    if (threshold != "0.00" && !version.VersionGreaterOrEqualTo(threshold))
                    {
                        resourcePath = UnzipLegacy();
                    }
                    else if (MeterType.PDR500 == type && !version.VersionGreaterOrEqualTo(LocalVersion))
                    {
                        // The cutoff version only gets checked version to version GTE to local machine version. Anything earlier gets bumped 
                        var master = version.SplitVersionString();
                        // Needs at least three version parts, and the folder name joins the second
                        // and third parts without a dot.
                        var versionPath = $"{master[0]}.{master[1]}{master[2]}";

                        resourcePath = Path.Combine(ResourceRoot, versionPath);
                        // An existing folder is reused without checking its contents.
                        if (!Directory.Exists(resourcePath))
                        {
                            try
                            {
                                // GetResources buffers the whole archive in memory before it is
                                // extracted here.
                                using (var unzip = new ZipArchive(await GetResources(baseUrl)))
                                {
                                    unzip.ExtractToDirectory(resourcePath);
                                }
                            }
                            catch (Exception ex)
                            {
                                ex.ToFullExceptionString();
                                // A failed download or extract falls back to the root; a partial
                                // folder is removed so the next run retries.
                                RecursiveDelete(new DirectoryInfo(resourcePath));
                                resourcePath = ResourceRoot;
                            }
                        }
                    }
                    else
                    {
                        resourcePath = ResourceRoot;
                    }
                    #endregion

                    // Completing the source releases every caller awaiting this key, including
                    // those that found the task in the map.
                    tcs.SetResult(resourcePath);
                }
                catch (Exception ex)
                {
                    ex.ToFullExceptionString();
                    _versionPathMap.TryGetValue(key, out task);
                    tcs.SetCanceled();
                }
                tcs = null;
                resourcePath = null;
            }

            // A key already in the map returns its stored task, whether that task is still running
            // or done.
            return await task;
        }
        #endregion
    }
}
