/*
 * Runs the command line program end to end by invoking its assembly entry point with argument
 * arrays and checking the text it prints. Run swaps Console.Out for a StringWriter and restores it
 * afterwards, so these tests depend on the process-wide console. CreatePatch builds an old file
 * from seeded random bytes and a lightly edited new file, then drives -create for them. The apply
 * test reuses the files CreatePatch leaves in the temp folder. The self-test switches the current
 * directory to the temp folder for the duration of -test.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using BFU.Cli;
using Xunit;

namespace BFU.Tests
{
    /// <summary>
    /// Tests of the command line program. Every test that swaps the console or the current folder stays in this class.
    /// </summary>
    public class CliTests : TempFolderTest
    {
        #region Helpers

        /// <summary>
        /// Runs BFU.Cli's entry point with the given arguments and returns what it printed.
        /// </summary>
        private static string Run(params string[] args)
        {
            // Console.Out is shared by the whole process, so the previous writer is kept to be put
            // back.
            TextWriter saved = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Main takes one string[] parameter, so args is wrapped in an object array; passed
                // bare, the covariant string[] would be read as the list of parameters.
                typeof(CommandArguments).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restoring in finally keeps later output out of this writer even when the program
                // throws, which reflection reports as a TargetInvocationException.
                Console.SetOut(saved);
            }
            return output.ToString();
        }

        /// <summary>
        /// Writes old.bin and new.bin, which share most of their bytes, and returns the output of -create for them.
        /// </summary>
        private string CreatePatch(string patch)
        {
            byte[] oldData = Rand(100000, 1);
            File.WriteAllBytes(PathOf("old.bin"), oldData);
            // 10 bytes at 20000 are replaced by 25 random ones, then 40 bytes at 70000 of that
            // result are removed, so new.bin is 100000 - 10 + 25 - 40 = 99975 bytes.
            File.WriteAllBytes(PathOf("new.bin"), Edit(Edit(oldData, 20000, 10, Rand(25, 2)), 70000, 40, new byte[0]));
            return Run("-create", "-old=" + PathOf("old.bin"), "-new=" + PathOf("new.bin"), "-patch=" + PathOf(patch));
        }

        #endregion

        [Fact]
        public void CreateWritesSmallPatch()
        {
            Assert.Contains("Done!", CreatePatch("v1to2"));
            // The patch name has no extension, yet v1to2.bfu is expected, so the program must add
            // .bfu. The patch must stay below 99975 / 100 = 999 bytes.
            Assert.True(new FileInfo(PathOf("v1to2.bfu")).Length < new FileInfo(PathOf("new.bin")).Length / 100);
        }

        [Fact]
        public void ApplyRebuildsNewFileOrReportsError()
        {
            // A name that already ends in .bfu is expected to be used as it is.
            CreatePatch("p.bfu");
            string patch = "-patch=" + PathOf("p.bfu"), old = "-old=" + PathOf("old.bin"), bad = "-new=" + PathOf("bad.bin");
            Assert.Contains("Done!", Run("-apply", old, "-new=" + PathOf("out.bin"), patch));
            Assert.Equal(File.ReadAllBytes(PathOf("new.bin")), File.ReadAllBytes(PathOf("out.bin")));

            File.WriteAllBytes(PathOf("other.bin"), Rand(100000, 3));
            // other.bin shares no content with old.bin, so the hash check must reject it, and the
            // program must not create the output file.
            Assert.Contains("Hash of old file is not correct", Run("-apply", "-old=" + PathOf("other.bin"), bad, patch));
            Assert.False(File.Exists(PathOf("bad.bin")));

            Assert.Contains("Could not read patchfile", Run("-apply", old, bad, "-patch=" + PathOf("missing")));
            File.WriteAllText(PathOf("text.bfu"), "not a patch");
            Assert.Contains("Unknown file version", Run("-apply", old, bad, "-patch=" + PathOf("text.bfu")));
        }

        [Fact]
        public void UsageIsPrintedWithoutAJob()
        {
            // Both a call with no arguments and a -create without -patch are expected to print the
            // usage text.
            foreach (string output in new[] { Run(), Run("-create", "-old=" + PathOf("a"), "-new=" + PathOf("b")) })
            {
                Assert.Matches(@"Version Cli:\d+\.\d+\.\d+\.\d+ Core:\d+\.\d+\.\d+\.\d+", output);
                Assert.Contains("Usage: BFU.Cli <params>", output);
            }
            // Neither call may write anything, even though a and b do not exist.
            Assert.Empty(Directory.GetFileSystemEntries(dir));
        }

        [Fact]
        public void SelfTestPatchesThreeRuntimeVersions()
        {
            const string vc90 = @"c:\windows\winsxs\x86_microsoft.vc90.crt_1fc8b3b9a1e18e3b_9.0.";
            // v1 is 8000 bytes. v2 replaces 8 bytes at 1000 and inserts 16 at 5000, giving 8016
            // bytes. The third file drops 12 bytes at 3000 of v2, giving 8004 bytes.
            byte[] v1 = Rand(8000, 4), v2 = Edit(Edit(v1, 1000, 8, Rand(8, 5)), 5000, 0, Rand(16, 6));
            File.WriteAllBytes(PathOf(vc90 + @"21022.8_none_bcb86ed6ac711f91\msvcr90.dll"), v1);
            File.WriteAllBytes(PathOf(vc90 + @"30729.4926_none_508ed732bcbc0e5a\msvcr90.dll"), v2);
            File.WriteAllBytes(PathOf(vc90 + @"30729.4974_none_50940634bcb759cb\msvcr90.dll"), Edit(v2, 3000, 12, new byte[0]));

            string saved = Environment.CurrentDirectory, output;
            // The current directory is process-wide, so it is restored in finally even if -test
            // throws.
            Environment.CurrentDirectory = dir;
            try
            {
                output = Run("-test");
            }
            finally
            {
                Environment.CurrentDirectory = saved;
            }
            // Exactly three success lines are required, and no failure line may appear anywhere in
            // the output.
            Assert.Equal(3, Regex.Matches(output, "Test successful").Count);
            Assert.DoesNotContain("Test failed", output);
        }

        [Fact]
        public void ArgumentsAreFoundIgnoringCase()
        {
            // The arguments mix - and / prefixes and differ in case. An empty string and a bare
            // "-" are included to show they are accepted without breaking the lookup.
            CommandArguments ca = new CommandArguments(new[] { "-Old=a.bin", "/new=b.bin", "-apply", "", "-" });
            Assert.Equal("a.bin", ca.Get("old"));
            Assert.Equal("b.bin", ca.Get("NEW"));
            Assert.True(ca.IsSet("APPLY"));
            // A flag given without = reads back as an empty string rather than null.
            Assert.Equal("", ca.Get("apply"));
            Assert.False(ca.IsSet("patch"));
        }
    }
}
