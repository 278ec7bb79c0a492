/*
 * Invokes Pull.exe's entry point with register and unregister and checks the scheme keys it writes
 * under ClassesRoot. Each test first clears the four schemes and gives zune to another handler.
 * The tests then check what is written for free schemes and that the scheme held by another
 * handler is left alone. The static constructor points the registry at a new temp folder, so these
 * tests use a registry of their own.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace Pull.Tests {
    /// <summary>
    /// Runs Pull.exe's own entry point against a registry of its own (Mono keeps it in files).
    /// </summary>
    public class ProtocolHandlerTests {
        /// <summary>
        /// The path holds a space, which is why the expected command wraps it in quotes.
        /// </summary>
        const string Executable = "/opt/Pull Podcasts/Pull.exe";
        const string OurHandler = "URL:Pull Podcast Protocol";
        const string OtherHandler = "URL:Other Player";
        static readonly string[] Ours = { "pcast", "feed", "itpc", "podcast" };

        /// <summary>
        /// A static constructor runs before any member of the class is used, so the variable is set
        /// before the registry is first touched.
        /// </summary>
        static ProtocolHandlerTests() {
            // Read by Mono when the registry is first used.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH",
                Path.Combine(Path.GetTempPath(), "pull-registry-" + Guid.NewGuid().ToString("N")));
        }

        static void Pull(params string[] args) {
            // The entry point takes one string[] parameter, so args is wrapped in an object array.
            // Passed alone, args would be read as the whole parameter list.
            Assembly.Load("Pull").EntryPoint.Invoke(null, new object[] { args });
        }

        /// <summary>Our schemes free, zune held by another handler.</summary>
        static void GiveZuneToAnotherHandler() {
            foreach(var scheme in Ours) {
                // With false, a missing key passes without an exception.
                Registry.ClassesRoot.DeleteSubKeyTree(scheme, false);
            }
            Registry.ClassesRoot.DeleteSubKeyTree("zune", false);
            using(var zune = Registry.ClassesRoot.CreateSubKey("zune")) {
                zune.SetValue(string.Empty, OtherHandler);
            }
        }

        [Fact]
        public void RegisterPointsFreeSchemesAtTheExecutable() {
            GiveZuneToAnotherHandler();
            Pull("register", Executable);

            foreach(var scheme in Ours) {
                using(var key = Registry.ClassesRoot.OpenSubKey(scheme)) {
                    Assert.Equal(OurHandler, key.GetValue(string.Empty));
                    Assert.Equal(string.Empty, key.GetValue("URL Protocol"));
                    using(var icon = key.OpenSubKey("DefaultIcon")) {
                        Assert.Equal(Executable + ",1", icon.GetValue(string.Empty));
                    }
                    using(var command = key.OpenSubKey(@"shell\open\command")) {
                        Assert.Equal("\"" + Executable + "\" \"%1\"", command.GetValue(string.Empty));
                    }
                }
            }
            using(var zune = Registry.ClassesRoot.OpenSubKey("zune")) {
                Assert.Equal(OtherHandler, zune.GetValue(string.Empty));
                // No subkeys means register wrote no DefaultIcon or shell command under zune.
                Assert.Empty(zune.GetSubKeyNames());
            }
        }

        [Fact]
        public void UnregisterRemovesOnlyOurSchemes() {
            GiveZuneToAnotherHandler();
            Pull("register", Executable);
            Pull("unregister");

            foreach(var scheme in Ours) {
                Assert.Null(Registry.ClassesRoot.OpenSubKey(scheme));
            }
            using(var zune = Registry.ClassesRoot.OpenSubKey("zune")) {
                Assert.Equal(OtherHandler, zune.GetValue(string.Empty));
            }
        }
    }
}
