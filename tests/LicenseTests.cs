// The licence file names and files, the key, the control system's version and the debug switch.
// Files go under the real SOLNOTECLicensePaths folders and are removed afterwards.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using Xunit;
using Paths = SOLNOTEC.License.SOLNOTECLicensePaths;
using Files = SOLNOTEC.License.SOLNOTECLicenseFiles;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// Checks the licence helpers through their outputs: how entry names are built from key, sku,
    /// id, version and bundle, and how parse reads them back. Flag files are written into the real
    /// extensions and debug folders and removed at the end. Further tests cover the driver version
    /// taken from the assembly, key derivation from a name and a MAC, and the control system
    /// version. That version is parsed by a private matcher reached through reflection. The debug
    /// switch turns on and off as its flag file appears and disappears, with console output
    /// captured to check what it logged.
    /// </summary>
    public class LicenseTests
    {
        [Fact]
        public void NamesCarryKeySkuIdVersionAndBundle()
        {
            // A blank key becomes NO-KEY, a 65-character key and "xyz" become INVALID-KEY, and "
            // ab-12" is trimmed and upper-cased.
            Assert.Equal(new[] { "NO-KEY", "INVALID-KEY", "AB-12", "INVALID-KEY" }, new[] { " ", new string('A', 65), " ab-12", "xyz" }.Select(Files.fileKey));
            Assert.Equal("AB~S", Files.entryName("S", "ab"));
            // Parts are joined with "~" and the key is upper-cased. The id keeps only letters and
            // digits ("a-b_c" becomes "abc"), and an empty id stays as an empty part so the
            // version keeps its place. "v1.2x" is reduced to "1.2", and a bundle is appended only
            // when known, so "Other" is dropped.
            Assert.Equal("AB~S~abc", Files.entryName("S", "ab", "a-b_c"));
            Assert.Equal("AB~S~~1.2", Files.entryName("S", "ab", "", "v1.2x"));
            Assert.Equal("AB~S~abc~1.2~Onvif", Files.entryName("S", "ab", "abc", "1.2", "Onvif"));
            Assert.Equal("AB~S~abc~1.2", Files.entryName("S", "ab", "abc", "1.2", "Other"));
            Assert.Equal("FREE~S~abc", Files.freeName("S", "abc"));
            Assert.Equal("NO-KEY~SOLNOTEC.SOLNOTEC.Site", Files.siteName(""));
            // bundleSku maps a known bundle to its sku and an unknown one to ""; bundleOfSku maps
            // back.
            Assert.Equal(("SOLNOTEC.SOLNOTEC.Onvif", "", "Onvif"), (Files.bundleSku("Onvif"), Files.bundleSku("Other"), Files.bundleOfSku("SOLNOTEC.SOLNOTEC.Onvif")));
            Assert.Equal("AB~SOLNOTEC.SOLNOTEC.Onvif", Files.bundleName("Onvif", "ab"));
            // Versions are cut to 16 characters and ids to 32.
            Assert.Equal(new string('9', 16), Files.fileVersion(new string('9', 20)));
            Assert.Equal(32, Files.fileId(new string('f', 40)).Length);
        }

        [Fact]
        public void ParseReadsTwoToFivePartsBack()
        {
            // Flattens every parsed field with "|" so each name compares as one string.
            string show(SkuKey k) => $"{k.isEntry}|{k.key}|{k.sku}|{k.id}|{k.version}|{k.bundle}";
            // One part is not an entry and goes whole into sku, and a NO-KEY key parses back as
            // empty. Two to five parts fill key, sku, id, version and bundle in order, while six
            // parts fall back to a non-entry holding the whole name.
            Assert.Equal(new[] { "False||abc|||", "True|K|S|||", "True||S|||", "True|K|S|i||", "True|K|S|i|v|", "True|K|S|i|v|b", "False||a~b~c~d~e~f|||" },
                new[] { "abc", "K~S", "NO-KEY~S", "K~S~i", "K~S~i~v", "K~S~i~v~b", "a~b~c~d~e~f" }.Select(n => show(Files.parse(n))));
            Assert.True(Files.isFree(Files.parse(Files.freeName("S"))));
            // A bare "FREE" has no sku, so it is not a free entry.
            Assert.False(Files.isFree(Files.parse("FREE")));
        }

        [Fact]
        public void FlagFilesAreWrittenListedAndCleared()
        {
            Files.ensureDirs();
            Assert.True(Directory.Exists(Paths.cDebug) && Directory.Exists(Paths.cExtensions));
            string folder = Paths.cExtensions, entry = Files.entryName("Test.Sku", "ab", "id1");
            Files.writeFlag(folder, entry);
            File.WriteAllText(Path.Combine(folder, entry), "kept");
            // The second writeFlag leaves the file's content as "kept", so writing a flag never
            // overwrites an existing file.
            Files.writeFlag(folder, entry);
            Files.writeFlag(folder, "Test.Plain");
            Assert.Equal("kept", File.ReadAllText(Path.Combine(folder, entry)));
            Assert.Contains(Files.list(folder), k => k.sku == "Test.Sku" && k.key == "AB" && k.id == "id1");
            // A single-part name is not an entry, so list skips it, though flagExists still finds
            // the file.
            Assert.DoesNotContain(Files.list(folder), k => k.sku == "Test.Plain");
            Assert.True(Files.flagExists(folder, "Test.Plain"));
            Assert.False(Files.flagExists(folder, "Test.Other"));
            // The cAll flag makes flagExists true for any name in that folder, even one with no
            // file.
            Files.writeFlag(folder, Paths.cAll);
            Assert.True(Files.flagExists(folder, "Test.Other"));
            // clearFolder empties the entry list but leaves the plain flag file.
            Files.clearFolder(folder);
            Assert.Empty(Files.list(folder));
            Assert.True(Files.flagExists(folder, "Test.Plain"));
            Files.delete(folder, "Test.Plain");
            // Both files must go, since cAll alone would still make the next check true.
            Files.delete(folder, Paths.cAll);
            Assert.False(Files.flagExists(folder, "Test.Plain"));
        }

        [Fact]
        public void TheManifestGivesTheDriverVersion()
        {
            Assembly driver = typeof(SOLNOTECHomey).Assembly;
            // The driver assembly yields its three-part version and no licence setting (null),
            // while the test assembly yields an empty version.
            Assert.Equal((driver.GetName().Version.ToString(3), (bool?)null), (Files.driverVersion(driver), Files.licenseRequired(driver)));
            Assert.Equal("", Files.driverVersion(typeof(LicenseTests).Assembly));
        }

        [Fact]
        public void KeyComesFromTheMd5OfDllAndMac()
        {
            Assert.Matches("^([0-9A-F]{2}:){5}[0-9A-F]{2}$", SOLNOTECLicenseKey.MAC());
            // The key is fixed for a given name and MAC, so any change in how it is derived fails
            // here.
            Assert.Equal("64D1-70CA-6E2D-C171-A46A-2E7D-12E3", SOLNOTECLicenseKey.getKey("made.up.driver", "00:11:22:33:44:55"));
        }

        [Fact]
        public void VersionComesFromTheControlSystemReply()
        {
            Assert.Equal("2.8000", SOLNOTECHomeVersion.version());
            // The major number is compared first: (1, 9999) passes below 2.8000, while (2, 8001)
            // and (3, 0) are above it.
            Assert.Equal(new[] { true, true, false, false }, new[] { (2, 8000), (1, 9999), (2, 8001), (3, 0) }.Select(v => SOLNOTECHomeVersion.atLeast(v.Item1, v.Item2)));
            // The matcher is private, so renaming it breaks this lookup.
            MethodInfo match = typeof(SOLNOTECHomeVersion).GetMethod("_matchHome", BindingFlags.NonPublic | BindingFlags.Static);
            Match m(string reply) => (Match)match.Invoke(null, new object[] { reply });
            // Group 1 takes major.minor from "[v3.14.002", giving "3.14"; a null reply gives a
            // failed match rather than an exception.
            Assert.Equal("3.14", m("TSW-1070 Device Eng [v3.14.002 (Feb 2 2024)]").Groups[1].Value);
            Assert.False(m(null).Success);
        }

        [Fact]
        public void TheDebugSwitchFollowsItsFlagFile()
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            // The switch can write from other threads, so the capture writer is synchronized.
            Console.SetOut(TextWriter.Synchronized(output));
            // The flag file is named after the driver assembly inside the debug folder.
            string flag = Path.Combine(Paths.cDebug, typeof(SOLNOTECHomey).Assembly.GetName().Name);
            try
            {
                var changes = new System.Collections.Concurrent.ConcurrentQueue<bool>();
                // A switch created with true logs its start line on Start even without a flag
                // file, and is disposed at once.
                using (var atStart = new SOLNOTECDebugSwitch(typeof(SOLNOTECHomey).Assembly, "Started", true)) atStart.Start();
                // alsoOn returning true turns the switch on without any flag file.
                using var also = new SOLNOTECDebugSwitch(typeof(SOLNOTECHomey).Assembly, "Also", false) { alsoOn = () => true };
                also.Start();
                using var debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECHomey).Assembly, "Homey", false);
                debug.onChanged = changes.Enqueue;
                debug.Start();
                // Logged while off, so it must not appear in the output.
                debug.Log("unseen");
                Files.ensureDirs();
                File.WriteAllText(flag, "");
                Wait.Until(() => debug.isOn);
                debug.Log("seen");
                File.Delete(flag);
                Wait.Until(() => !debug.isOn);
                // onChanged fires once per change, on then off, and not for the initial off state.
                Assert.Equal(new[] { true, false }, changes);
                Assert.True(also.isOn);
            }
            finally
            {
                Console.SetOut(console);
                // Restores the console and removes the flag even when an assertion fails, so other
                // tests do not see debug on.
                File.Delete(flag);
            }
            string[] lines = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // Every log line is prefixed with the switch's name, and "unseen" is absent because it
            // was logged while off.
            Assert.Equal(new[] { "Started 1.0.0 debug", "Also 1.0.0 debug on", "Homey 1.0.0 debug on", "Homey seen", "Homey 1.0.0 debug off" }, lines);
        }
    }
}
