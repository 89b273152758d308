/*
 * Drives Patcher.Main end to end in a fresh temp folder, swapping the working directory and
 * console streams, then checks what it printed and which files it wrote. The success test builds
 * two 200000-byte files that differ in two runs. It expects a patch made of "#POSX" offset "#POSY"
 * markers, each followed by that run's patched bytes, plus an enc_ copy that is gzip data behind a
 * length prefix, and no dec_ file. The failure tests expect a message and no output files.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace SharpPatcher.Tests
{
    public class PatcherTests
    {
        // Runs UBPM in the given folder, with Enter as its input; returns what it printed.
        private static string Run(string folder, params string[] args)
        {
            // These settings are process-wide, so they are saved and restored in finally even if
            // Main throws; otherwise later tests would inherit this folder and console.
            string oldDirectory = Directory.GetCurrentDirectory();
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            try
            {
                Directory.SetCurrentDirectory(folder);
                // Holds one line only, so the first line read gets Enter and any further read sees
                // end of input.
                Console.SetIn(new StringReader("\n"));
                Console.SetOut(output);
                Patcher.Main(args);
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetIn(oldIn);
                Directory.SetCurrentDirectory(oldDirectory);
            }
            return output.ToString();
        }

        private static string NewFolder()
        {
            // Each call makes a new directory, so files from one test never meet another's.
            return Directory.CreateTempSubdirectory("ubpm").FullName;
        }

        [Fact]
        public void MakePatch()
        {
            string folder = NewFolder();
            byte[] clean = new byte[200000];
            // Seed 1 yields the same content on every run.
            new Random(1).NextBytes(clean);
            byte[] patched = (byte[])clean.Clone();
            // XOR with 0xFF changes every byte it touches, so bytes 10 to 13 form a 4-byte
            // differing run.
            for (int i = 10; i < 14; i++)
                patched[i] ^= 0xFF;
            // The second run is 20000 to 169999, 150000 bytes, kept apart from the first by
            // unchanged bytes.
            for (int i = 20000; i < 170000; i++)
                patched[i] ^= 0xFF;
            File.WriteAllBytes(Path.Combine(folder, "clean.bin"), clean);
            File.WriteAllBytes(Path.Combine(folder, "patched.bin"), patched);
            File.SetAttributes(Path.Combine(folder, "clean.bin"), FileAttributes.ReadOnly);

            string output = Run(folder, "clean.bin", "patched.bin", "fix.pat");

            Assert.Contains(" Patch generated succesfully.", output);
            MemoryStream expected = new MemoryStream();
            // For example, the first run becomes "#POSX10#POSY" followed by patched bytes 10 to
            // 13.
            expected.Write(Encoding.ASCII.GetBytes("#POSX10#POSY"));
            expected.Write(patched, 10, 4);
            expected.Write(Encoding.ASCII.GetBytes("#POSX20000#POSY"));
            expected.Write(patched, 20000, 150000);
            byte[] patch = File.ReadAllBytes(Path.Combine(folder, "fix.pat"));
            Assert.Equal(expected.ToArray(), patch);

            byte[] enc = File.ReadAllBytes(Path.Combine(folder, "enc_fix.pat"));
            // The enc file starts with the patch length as a 4-byte int.
            Assert.Equal(patch.Length, BitConverter.ToInt32(enc, 0));
            MemoryStream unzipped = new MemoryStream();
            // After skipping those 4 bytes, the rest must gunzip to exactly the patch.
            new GZipStream(new MemoryStream(enc, 4, enc.Length - 4), CompressionMode.Decompress).CopyTo(unzipped);
            Assert.Equal(patch, unzipped.ToArray());
            Assert.False(File.Exists(Path.Combine(folder, "dec_fix.pat")));
        }

        [Fact]
        public void WrongArgumentCountPrintsUsage()
        {
            string output = Run(NewFolder(), "clean.bin", "patched.bin");

            Assert.Contains(" UBPM.exe [clean.file:path] [patched.file:path] [patch.name]", output);
        }

        [Fact]
        public void BadInputsGetTheirMessageAndNoPatch()
        {
            string folder = NewFolder();
            File.WriteAllBytes(Path.Combine(folder, "a.bin"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(folder, "same.bin"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(folder, "long.bin"), new byte[] { 1, 2, 3, 4 });

            // The three calls cover a missing file, sizes of 3 and 4 bytes, and identical content.
            Assert.Contains("Could not open files.", Run(folder, "a.bin", "missing.bin", "fix.pat"));
            Assert.Contains("Files must be of the same size!", Run(folder, "a.bin", "long.bin", "fix.pat"));
            Assert.Contains(" No different bytes found.", Run(folder, "a.bin", "same.bin", "fix.pat"));
            // None of these failures may leave a patch file behind.
            Assert.False(File.Exists(Path.Combine(folder, "fix.pat")));
            Assert.False(File.Exists(Path.Combine(folder, "enc_fix.pat")));
        }
    }
}
