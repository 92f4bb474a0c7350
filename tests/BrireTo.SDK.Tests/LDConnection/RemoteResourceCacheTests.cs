/*
 * Tests RemoteResourceCache with a local ResourceServer and real zip files. Firmware older than
 * LocalVersion gets its resources downloaded and unpacked into a folder named after that firmware
 * version. Newer firmware and other meter types get the root. Firmware below a legacy threshold
 * gets the unpacked legacy bundle, and remote versions are stored per host. The download test
 * registers an IHttpClientFactory in SimpleIoc and removes it in finally.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.Stubs.Resources;
using BrireTo.SDK.Tests.Utilities;
using GalaSoft.MvvmLight.Ioc;
using Xunit;

namespace BrireTo.SDK.Tests.LDConnection
{
    public class RemoteResourceCacheTests
    {
        private class HandlerFactory : IHttpClientFactory
        {
            /// <summary>
            /// Returns a new HttpClientHandler on each call, so each client gets its own handler.
            /// </summary>
            public HttpMessageHandler GetHttpClientHandler() => new HttpClientHandler();
        }

        private static RemoteResourceCache NewCache(TempFolder tmp, string root)
        {
            var cache = new RemoteResourceCache(new StartProcess(tmp.NewOptions(), null, tmp.Env, tmp.Paths));
            cache.ResourceRoot = root;
            // Requests are compared against this version: 4.95 is below it and 5.01 is above it.
            cache.LocalVersion = "5.00";
            return cache;
        }

        private static void Zip(string zipFile, string entry, string text)
        {
            // The entry is written to a folder beside the zip, named after the zip with .src
            // appended, and that whole folder is zipped.
            string folder = zipFile + ".src";
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, entry), text);
            Directory.CreateDirectory(Path.GetDirectoryName(zipFile));
            ZipFile.CreateFromDirectory(folder, zipFile);
        }

        [Fact]
        public async Task PrepResourceCacheDownloadsAndUnpacksForOldFirmwareAndGivesTheRootForNew()
        {
            using (var tmp = new TempFolder())
            using (var server = new ResourceServer(Path.Combine(tmp.Root, "served")))
            {
                Zip(Path.Combine(tmp.Root, "served", "resource.zip"), "index.html", "<html>4.9</html>");
                string root = Path.Combine(tmp.Root, "resources");
                var cache = NewCache(tmp, root);
                SimpleIoc.Default.Register<IHttpClientFactory>(() => new HandlerFactory());
                try
                {
                    string old = await cache.PrepResourceCacheIfNeeded(server.BaseAddress, MeterType.PDR500, "4.95");
                    Assert.Equal(Path.Combine(root, "4.95"), old);
                    Assert.Equal("<html>4.9</html>", File.ReadAllText(Path.Combine(old, "index.html")));
                    // The second request for 4.95 reuses the unpacked folder; FilesServed staying
                    // at 1 shows there was no second download.
                    Assert.Equal(old, await cache.PrepResourceCacheIfNeeded(server.BaseAddress, MeterType.PDR500, "4.95"));
                    Assert.Equal(1, server.FilesServed);

                    Assert.Equal(root, await cache.PrepResourceCacheIfNeeded(server.BaseAddress, MeterType.PDR500, "5.01"));
                    // Firmware newer than 5.00, and any M831C, get the resource root with nothing
                    // downloaded.
                    Assert.Equal(root, await cache.PrepResourceCacheIfNeeded(server.BaseAddress, MeterType.M831C, "1.0.0"));

                    // A download that fails leaves the request on the root.
                    File.Delete(Path.Combine(tmp.Root, "served", "resource.zip"));
                    Assert.Equal(root, await cache.PrepResourceCacheIfNeeded(server.BaseAddress, MeterType.PDR500, "4.96"));
                    // No 4.96 folder is created when the download fails.
                    Assert.False(Directory.Exists(Path.Combine(root, "4.96")));
                }
                finally
                {
                    SimpleIoc.Default.Unregister<IHttpClientFactory>();
                }
            }
        }

        [Fact]
        public async Task FirmwareBelowTheLegacyThresholdGetsTheUnpackedLegacyBundle()
        {
            using (var tmp = new TempFolder())
            {
                string root = Path.Combine(tmp.Root, "resources");
                var cache = NewCache(tmp, root);
                // UnzipLegacy gives a path that does not exist while no legacy.zip is present.
                Assert.False(Directory.Exists(cache.UnzipLegacy()));

                Zip(Path.Combine(root, "legacy.zip"), "app.js", "legacy");
                // No server address is given; the result is unpacked from root/legacy.zip.
                string legacy = await cache.PrepResourceCacheIfNeeded(null, MeterType.PDR300, "2.39");
                Assert.Equal(Path.Combine(root, "legacy"), legacy);
                Assert.Equal("legacy", File.ReadAllText(Path.Combine(legacy, "app.js")));
                // UnpackingLegacy resolves to the same folder that the request returned.
                Assert.Equal(legacy, await cache.UnpackingLegacy);
            }
        }

        [Fact]
        public void RemoteVersionsAreKeptPerHostInShortForm()
        {
            using (var tmp = new TempFolder())
            {
                var cache = NewCache(tmp, tmp.Root);
                // 4.8.1 is kept in the short form 4.81, and Meter-D then holds the same value.
                cache.SetRemoteVersion("Meter-A", MeterType.PDR500, "4.8.1");
                cache.SetRemoteVersion("Meter-D", MeterType.PDR500, "4.81");
                // Without a version, meter-b reads back as LocalVersion, 5.00.
                cache.SetRemoteVersion("meter-b", MeterType.M831C);
                cache.SetRemoteVersion("", MeterType.M831C, "1.0");

                // Host names match regardless of case.
                Assert.Equal("4.81", cache.GetRemoteVersion("METER-a"));
                Assert.Equal("4.81", cache.GetRemoteVersion("meter-d"));
                Assert.True(cache.TryGetRemoteVersion("meter-B", out MeterType type, out string version));
                Assert.Equal((MeterType.M831C, "5.00"), (type, version));
                Assert.False(cache.TryGetRemoteVersion("meter-c", out _, out _));
                // An empty host name is not kept, so it reads back as null.
                Assert.Null(cache.GetRemoteVersion(""));
            }
        }
    }
}
