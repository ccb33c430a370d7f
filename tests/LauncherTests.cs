using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace FreightTrain.Launcher.Tests
{
    public class ParseTests
    {
        /// <summary>
        /// Single quotes become double quotes so the JSON needs no escaping, and the base URI makes
        /// Resolve relative to /feed/.
        /// </summary>
        static Manifest Parse(string json) { return Manifest.Parse(json.Replace('\'', '"'), new Uri("http://h/feed/manifest.json")); }

        [Fact]
        public void PartsSkipNonObjectsAndMustAddUpToSize()
        {
            // S is replaced by the total size. The parts add up to 400 + 600 = 1000, so 1000
            // passes and 999 fails, and the bare 7 is skipped.
            string j = "{'version':'1','file':'g','size':S,'parts':[{'file':'a','size':400},7,{'file':'b','size':600}]}";
            Manifest m = Parse(j.Replace("S", "1000"));
            Assert.Equal(new[] { "a", "b" }, m.Parts.ConvertAll(p => p.File));
            Assert.Equal("http://h/feed/a", m.Resolve("a").AbsoluteUri);
            Assert.Contains("don't add up", Assert.ThrowsAny<Exception>(() => Parse(j.Replace("S", "999"))).Message);
            // Part sizes are summed even without file names, so 2 against 1 fails.
            Assert.Contains("don't add up", Assert.ThrowsAny<Exception>(() => Parse("{'size':1,'parts':[{'size':2}]}")).Message);
        }

        [Fact]
        public void VersionAndFileAreRequired()
        {
            Assert.ThrowsAny<Exception>(() => Parse("{'file':'g'}"));
            Assert.ThrowsAny<Exception>(() => Parse("{'version':'1'}"));
            // Truncated JSON must also fail.
            Assert.ThrowsAny<Exception>(() => Parse("{'version':'1','file':"));
        }

        [Fact]
        public void NotesMustBeAListAndTheLauncherEntryIsOptional()
        {
            // Notes given as a string rather than a list give an empty list.
            Manifest m = Parse("{'version':'1','file':'g','notes':'ab'}");
            Assert.Empty(m.Notes);
            Assert.Null(m.LauncherVersion);
            Assert.Equal(new[] { "a", "b" }, Parse("{'version':'1','file':'g','notes':['a','b']}").Notes);
        }

        [Fact]
        public void OptionsSkipUnknownAndAValueFlagGivenLastGetsNull()
        {
            // The unknown --x is skipped, --root becomes a full path, and a trailing --auto gets
            // null.
            Options o = Options.Parse(new[] { "--x", "--root", "r", "--auto" });
            Assert.Equal(Path.GetFullPath("r"), o.Root);
            Assert.Null(o.Auto);
            Assert.Throws<ArgumentNullException>(() => Options.Parse(new[] { "--root" }));
        }
    }

    /// <summary>Runs the built launcher under Mono on feeds made by stubs/feed.sh.</summary>
    public class RunTests
    {
        /// <summary>
        /// T is shared by all tests, so each test uses its own feed and root names under it.
        /// </summary>
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory, T = Path.GetTempPath() + Guid.NewGuid().ToString("N") + "/";

        static (int, string) Run(string file, string args)
        {
            Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
            // Stdout is read to its end before WaitForExit, so a full pipe cannot stall the child.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }

        static string Feed(string name, string args)
        {
            // The script sits four levels above the test binaries and takes the target folder
            // followed by its arguments.
            Assert.Equal(0, Run("bash", Path.Combine(Bin, "../../../../stubs/feed.sh ") + T + name + " " + args).Item1);
            return T + name + "/";
        }

        static (int, string) Launch(string root, string feed, string args, string exe = null)
        {
            return Run("mono", (exe ?? Path.Combine(Bin, "FreightTrain.Launcher.exe")) + " --root " + T + root + " --feed file://" + feed + " " + args);
        }

        [Fact]
        public void InstallsUpdatesAndStartsTheGame()
        {
            string feed = Feed("f1", "1.0");
            (int code, string output) = Launch("r1", feed, "--auto play");
            Assert.Equal(0, code);
            Assert.Contains("FreightTrain is running in " + T + "r1/game", output);
            Assert.Equal("1.0", File.ReadAllText(T + "r1/version.txt"));
            // Rebuilding the same feed at 1.1 makes the next launch update.
            Feed("f1", "1.1");
            Launch("r1", feed, "--auto play");
            Assert.Equal("1.1", File.ReadAllText(T + "r1/version.txt"));
            // Up to date: the game starts at once, with no download.
            File.Delete(feed + "game.zip.partaa");
            Assert.Contains("FreightTrain is running", Launch("r1", feed, "--auto play").Item2);
        }

        [Fact]
        public void DamagedDownloadCrashes()
        {
            string feed = Feed("f2", "1.0");
            // A wrong sha256 makes Check fail, which gives exit code 3, a CRASH line in
            // launcher.log and no version.txt.
            File.WriteAllText(feed + "manifest.json", Regex.Replace(File.ReadAllText(feed + "manifest.json"), "\"sha256\":\"\\w+\"", "\"sha256\":\"00\""));
            Assert.Equal(3, Launch("r2", feed, "--auto play").Item1);
            Assert.Contains("CRASH", File.ReadAllText(T + "r2/launcher.log"));
            Assert.False(File.Exists(T + "r2/version.txt"));
        }

        [Fact]
        public void SavesPicturesOfTheWindow()
        {
            string feed = Feed("f3", "1.0");
            Assert.Equal(0, Launch("r3", feed, "--shot " + T + "a.png").Item1);
            Launch("r3", feed, "--auto play --shot-progress " + T + "b.png");
            foreach (string f in new[] { "a", "b" }) using (Image i = Image.FromFile(T + f + ".png")) Assert.Equal(new Size(560, 360), i.Size);
        }

        [Fact]
        public void UpdatesItselfFirst()
        {
            // The feed offers launcher 99.0 built from this exe. Copies a and b are run so the
            // test binary itself is never replaced.
            string exe = Path.Combine(Bin, "FreightTrain.Launcher.exe"), feed = Feed("f4", "1.0 " + exe + " 99.0"), a = T + "a.exe", b = T + "b.exe";
            File.Copy(exe, a);
            File.Copy(exe, b);
            Assert.Contains("FreightTrain is running", Launch("r4", feed, "--auto play", a).Item2);
            // The .old file left by the rename shows the self-update ran, and the b run with
            // --no-self-update leaves none.
            Assert.True(File.Exists(a + ".old"));
            Assert.Equal(0, Launch("r5", feed, "--auto play --no-self-update", b).Item1);
            Assert.False(File.Exists(b + ".old"));
        }
    }
}
