/*
 * Checks that Localizer replaces string tokens in a page with text from Strings_<culture>.h files
 * and falls back to English when a culture lacks a key or a file. It also checks that
 * LanguageMapEntry reads both the quoted C-array line form and the plain key form.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using Xunit;

namespace BrireTo.SDK.Tests.Utilities
{
    public class LocalizerTests
    {
        [Fact]
        public async Task StringsFilesLocalizeWithEnglishFallbackAndResourceTokens()
        {
            // TempFolder deletes the root and everything written under it on dispose.
            using (var tmp = new TempFolder())
            {
                // The environment's helper resource folder; its "locale" folder holds the strings.
                string resources = Path.Combine(tmp.Root, "HLD", "Resources");
                string locale = Path.Combine(resources, "locale");
                Directory.CreateDirectory(locale);
                // English holds three keys and German holds only IDS_HELLO, so German lookups of
                // the brand and tip must fall back to English.
                File.WriteAllText(Path.Combine(locale, "Strings_en-US.h"),
                    "IDS_HELLO, \"Hello\"\nIDS_NOLOC_BRAND, \"Brand\"\nHIDS_TIP, \"Tip\"\n");
                File.WriteAllText(Path.Combine(locale, "Strings_de-DE.h"), "IDS_HELLO, \"Hallo\"\n");
                // --hldResourcePath points the environment at the resource folder; PathProvider
                // and DataStoreProvider are built over that environment, and the localizer reads
                // through the store provider.
                var env = new LdEnvironment(null, null, new[] { "--hldResourcePath", resources });
                var paths = new PathProvider((ILogProvider)null, null, env);
                var localizer = new Localizer(new DataStoreProvider(paths, env));
                // Localize is called only after the Initialized task completes.
                await localizer.Initialized;

                // Expected output: IDS_BRAND takes the text stored under IDS_NOLOC_BRAND,
                // GIDS_valid becomes "Valid", HIDS_TIP keeps its own prefix, and the unknown
                // IDS_NONE becomes empty.
                const string page = "<b>IDS_HELLO</b> IDS_BRAND HIDS_TIP GIDS_valid IDS_NONE.";
                // The lowercase "de-de" still finds the de-DE file, while "fr-FR", with no file at
                // all, gets the English texts.
                Assert.Equal("<b>Hallo</b> Brand Tip Valid .", Encoding.UTF8.GetString(localizer.Localize(page, "de-de").ToArray()));
                Assert.Equal("<b>Hello</b> Brand Tip Valid .", Encoding.UTF8.GetString(localizer.Localize(page, "fr-FR").ToArray()));
            }
        }

        [Fact]
        public void StringsFileReadsQuotedKeysWithWideTexts()
        {
            using (var tmp = new TempFolder())
            {
                var file = tmp.Stores.Data("Strings_en-US.h");
                // The first line uses a quoted key and an L-prefixed wide string inside braces,
                // and the second uses the plain form; both must end up as plain key and text
                // pairs.
                file.Write("{ \"IDS_TEST_EN\", L\"Hello World!\" },\nIDS_B, \"B\"\n");
                var entry = new LanguageMapEntry { Translations = new Dictionary<string, string>() };
                entry.ParseLocalFile(file);
                Assert.Equal(new Dictionary<string, string> { ["IDS_TEST_EN"] = "Hello World!", ["IDS_B"] = "B" }, entry.Translations);
            }
        }
    }
}
