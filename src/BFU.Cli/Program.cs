/*
 * Reads command-line switches through CommandArguments, prints a version banner, then runs exactly
 * one mode: apply a patch, create a patch, or run the built-in round-trip tests, falling back to
 * printing usage. Each mode is guarded by IsSet checks and returns when done, so later modes and
 * the usage text are skipped. Test builds a patch from an old file to a new file, applies it back
 * onto the old file into a temporary file, and compares that result with the new file through
 * MemFile.
 */
using System;
using System.Reflection;
using BFU.Core;


namespace BFU.Cli
{
    class Program
    {
        /// <summary>
        /// Tests to create / apply a patch
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="oldFileName"></param>
        /// <param name="newFileName"></param>
        static void Test(string desc, string oldFileName, string newFileName)
        {
            string tempFile;
            string patchFile;
            bool bRet = true;

            Console.WriteLine("*****" + desc);

            // Both names are relative, so they resolve against the current working directory.
            tempFile = "testpatch.out";
            patchFile = "testpacht.bfu";

            long patchSize;
            // The patch is built before it is saved, and the byte count SavePatch returns is used
            // only in the success message.
            FilePatchCreate bfuc = new FilePatchCreate(oldFileName, newFileName);
            bfuc.CreatePatch();
            patchSize = bfuc.SavePatch(patchFile);
            Console.WriteLine("Patch created!");

            // Applying the patch to the old file should reproduce the new file in tempFile, which
            // the checks below verify.
            FilePatchApply bfua = new FilePatchApply(oldFileName, tempFile, patchFile);
            bfua.ApplyPatch();
            Console.WriteLine("Patch appiled!");

            MemFile fileNew = new MemFile();
            fileNew.FromDiskFile(newFileName);

            MemFile fileTemp = new MemFile();
            fileTemp.FromDiskFile(tempFile);

            // Lengths are compared first so the byte loop only runs when both files have the same
            // size.
            if (fileNew.Length != fileTemp.Length)
            {
                bRet = false;
                Console.WriteLine("Test failed; filesize is different!");
            }

            if (bRet == true)
            {
                for (int i = 0; i < fileNew.Length; i++)
                {
                    // Each GetByte call is expected to return the next byte of its file, so the
                    // two files are read in step and the loop stops at the first mismatch.
                    if (fileNew.GetByte() != fileTemp.GetByte())
                    {
                        bRet = false;
                        break;
                    }
                }
                if (!bRet)
                {
                    Console.WriteLine("Test failed; files are different!");
                }
            }

            if (bRet == true)
            {
                // The byte count is shown in kilobytes with two decimals; for example, 3072 bytes
                // prints as 3.00KB.
                Console.WriteLine("Test successful; patchsize = {0:0.00}KB!\n", (double)patchSize / 1024);
            }
        }

        static void Main(string[] args)
        {
            CommandArguments ca = new CommandArguments(args);

            // These stay empty unless set; a switch without "=value", such as "-old", also yields
            // an empty string, because Get returns "" for a null value.
            string oldFile = "";
            string newFile = "";
            string patchFile = "";
            if (ca.IsSet("old"))
            {
                oldFile = ca.Get("old");
            }
            if (ca.IsSet("new"))
            {
                newFile = ca.Get("new");
            }
            if (ca.IsSet("patch"))
            {
                patchFile = ca.Get("patch");
                // The extension is added when missing, so "-patch=mydll_1to2" becomes
                // "mydll_1to2.bfu". The check is case-sensitive, so "x.BFU" becomes "x.BFU.bfu".
                if (!patchFile.EndsWith(".bfu"))
                {
                    patchFile = patchFile + ".bfu";
                }
            }

            Console.WriteLine("BFU.Cli - Binary File Updater . Command Line Interface");
            // BFU.Core is loaded by name only to read its assembly version for the banner.
            Console.WriteLine("Version Cli:{0} Core:{1}", Assembly.GetExecutingAssembly().GetName().Version.ToString(),Assembly.Load("BFU.Core").GetName().Version.ToString());
            Console.WriteLine();

            // Apply is checked before create, so a command line that sets both only applies.
            // Exceptions are printed in full and the method returns normally.
            if (ca.IsSet("apply")  && ca.IsSet("old") && ca.IsSet("new") && ca.IsSet("patch"))
            {
                try
                {
                    FilePatchApply bfu = new FilePatchApply(oldFile, newFile, patchFile);
                    bfu.ApplyPatch();

                    Console.WriteLine("Done!");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: {0}", ex.ToString());
                }
                return;
            }

            if (ca.IsSet("create") && ca.IsSet("old") && ca.IsSet("new") && ca.IsSet("patch"))
            {
                try
                {
                    FilePatchCreate bfu = new FilePatchCreate(oldFile, newFile);
                    bfu.CreatePatch();
                    bfu.SavePatch(patchFile);

                    Console.WriteLine("Done!");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: {0}", ex.ToString());
                }

                return;
            }

            // The three tests run in sequence, and any exception skips the remaining ones along
            // with the key-press wait.
            if (ca.IsSet("test"))
            {
                try
                {
                    Test("VC9 9.0.21022.8 to 9.0.30729.4926 test",
                        @"c:\windows\winsxs\x86_microsoft.vc90.crt_1fc8b3b9a1e18e3b_9.0.21022.8_none_bcb86ed6ac711f91\msvcr90.dll",
                        @"c:\windows\winsxs\x86_microsoft.vc90.crt_1fc8b3b9a1e18e3b_9.0.30729.4926_none_508ed732bcbc0e5a\msvcr90.dll");

                    Test("VC9 9.0.30729.4926 to 9.0.30729.4974 test",
                        @"c:\windows\winsxs\x86_microsoft.vc90.crt_1fc8b3b9a1e18e3b_9.0.30729.4926_none_508ed732bcbc0e5a\msvcr90.dll",
                        @"c:\windows\winsxs\x86_microsoft.vc90.crt_1fc8b3b9a1e18e3b_9.0.30729.4974_none_50940634bcb759cb\msvcr90.dll");

                    Test("VC9 9.0.21022.8 to 9.0.30729.4974 test",
                        @"c:\windows\winsxs\x86_microsoft.vc90.crt_1fc8b3b9a1e18e3b_9.0.21022.8_none_bcb86ed6ac711f91\msvcr90.dll",
                        @"c:\windows\winsxs\x86_microsoft.vc90.crt_1fc8b3b9a1e18e3b_9.0.30729.4974_none_50940634bcb759cb\msvcr90.dll");

                    Console.WriteLine("\nPress key to continue");
                    Console.ReadKey();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: {0}", ex.ToString());
                }
                return;
            }

            // Usage is printed when no mode matched, including when apply or create is given but
            // any of old, new or patch is missing.
            Console.WriteLine("Usage: BFU.Cli <params>");
            Console.WriteLine("Params:");
            Console.WriteLine("-apply            applies a patch (option old, new and patch needed)");
            Console.WriteLine("-create           creates a patch (option old, new and patch needed)");
            Console.WriteLine("-old=[file]       file name of old file");
            Console.WriteLine("-new=[file]       file name of new file");
            Console.WriteLine("-patch=[file]     file name of patch file");
            Console.WriteLine();
            Console.WriteLine("Examples:");
            Console.WriteLine(" BFU.Cli -create -old=mydll_v1.dll -new=mydll_v2.dll -patch=mydll_1to2");
            Console.WriteLine("  Creates 'mydll_1to2' patch to patch mydll_v1.dll to mydll_v2.dll");
            Console.WriteLine();
            Console.WriteLine(" BFU.Cli -apply -old=mydll_v1.dll -new=mydll_v2.dll -patch=mydll_1to2");
            Console.WriteLine("  Applies 'mydll_1to2' patch to mydll_v1.dll to get mydll_v2.dll");
        }
    }
}
