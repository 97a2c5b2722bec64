/*
 * Ties the embedded language tables to the source code. It collects every literal key passed to
 * GetString in the program's .cs files, plus one key per scheduler interval name, and demands that
 * each language table holds exactly that set. It then switches to each language and checks that
 * values are non-blank, format safely with two arguments, keep the placeholders their callers
 * fill, and give absolute URIs for the two links.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Lorbenia.Beldebex.DUpdater.Utils;
using Xunit;

namespace Lorbenia.Beldebex.DUpdater.Tests
{
    public class LanguageTableTests
    {
        private static string[] sourceFiles()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test's base directory until src/DUpdater.csproj appears, so the
            // test has to run from a folder under the source tree.
            while (!File.Exists(Path.Combine(dir.FullName, "src", "DUpdater.csproj")))
                dir = dir.Parent;
            string src = Path.Combine(dir.FullName, "src");
            return Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories)
                .Where(file => !file.Substring(src.Length).Split(Path.DirectorySeparatorChar).Intersect(new[] { "bin", "obj" }).Any())
                .ToArray();
        }

        [Fact]
        public void EachTableHoldsEveryKeyTheCodeReadsAndNoOther()
        {
            string code = string.Join("\n", sourceFiles().Select(File.ReadAllText));
            string[] keys = Regex.Matches(code, @"GetString\(""([^""]+)""\)").Cast<Match>().Select(match => match.Groups[1].Value)
                .Concat(Enum.GetNames(typeof(WinTaskSchedulerUtil.Interval)).Select(name => "WinTaskSchedulerUtil.Interval." + name))
                .Distinct().OrderBy(key => key).ToArray();
            // Keys whose lookup is the first argument of a Format call; their texts must carry
            // {0}.
            string[] formatted = Regex.Matches(code, @"Format\((?:LanguageReader\.)?GetString\(""([^""]+)""\)\s*,").Cast<Match>().Select(match => match.Groups[1].Value).ToArray();
            Assert.Contains("UpdateFormWPF.Title", formatted);

            foreach (LanguageReader.SupportedLanguages language in Enum.GetValues(typeof(LanguageReader.SupportedLanguages)))
            {
                string resource = "Lorbenia.Beldebex.DUpdater.Languages.language_" + language.ToString().ToLower() + ".xml";
                using (Stream table = typeof(LanguageReader).Assembly.GetManifestResourceStream(resource))
                    Assert.Equal(keys, XDocument.Load(table).Descendants("add").Select(add => (string)add.Attribute("key")).OrderBy(key => key).ToArray());

                LanguageReader.SetLanguage(language);
                Assert.Equal(language, LanguageReader.CurrentLanguage);
                foreach (string key in keys)
                {
                    Assert.False(string.IsNullOrWhiteSpace(LanguageReader.GetString(key)), language + " " + key);
                    // Throws if a text uses a placeholder beyond {1} or has a stray brace.
                    string.Format(LanguageReader.GetString(key), "a", "b");
                }
                foreach (string key in formatted)
                    Assert.Contains("{0}", LanguageReader.GetString(key));
                Assert.Contains("{1}", LanguageReader.GetString("UpdateFormWPF.Title"));
                Assert.True(Uri.IsWellFormedUriString(LanguageReader.GetString("AboutPage.lnkLicenseAgreements.NavigateUri"), UriKind.Absolute));
                Assert.True(Uri.IsWellFormedUriString(LanguageReader.GetString("AboutPage.lnkUserGuide.NavigateUri"), UriKind.Absolute));
            }
        }

        [Fact]
        public void LicenceOfTheUpdateEngineIsInTheProgram()
        {
            using (Stream licence = typeof(LanguageReader).Assembly.GetManifestResourceStream("Lorbenia.Beldebex.DUpdater.Licenses.AutoUpdater.NET_LICENSE.txt"))
            using (StreamReader reader = new StreamReader(licence))
                Assert.StartsWith("MIT License", reader.ReadToEnd());
        }
    }
}
