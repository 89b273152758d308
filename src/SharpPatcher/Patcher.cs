/*
 * Builds a byte-level patch from two equal-length files and then checks that the packed patch
 * unpacks to the same bytes. A Patcher instance opens both files, GetDifferentBytes scans them in
 * step and fills OffsetByteTable with each differing offset and the second file's byte there, and
 * BuildPatch writes that table to a patch file. The static Compress gzips the patch into
 * "enc_"-prefixed output with a length header, and Decompress restores it to a "dec_"-prefixed
 * file. Main runs these calls in this order and stops at the first failure, and a second Patcher
 * then compares the patch with its restored copy.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Collections.Generic;

namespace SharpPatcher
{
    internal class Patcher
    {
        private string File1_Path;
        private string File2_Path;
        /// <summary>
        /// The two streams stay open from construction until GetDifferentBytes closes them, so each
        /// instance can scan only once.
        /// </summary>
        private FileStream File1_Stream;
        private FileStream File2_Stream;

        /// <summary>
        /// Keyed by zero-based offset, valued by the second file's byte at that offset; it is
        /// filled only by GetDifferentBytes and read by BuildPatch.
        /// </summary>
        private Dictionary<long, byte> OffsetByteTable;

        /// <summary>
        /// Set only when both files opened and have equal length; callers must check Valid before
        /// using the instance.
        /// </summary>
        private bool m_bValid = false;

        private Patcher(string File1, string File2)
        {
            // A "dec_" prefix marks the verification pass from Main, which keeps the console
            // quieter.
            if (!File2.StartsWith("dec_"))
                Console.Write(" Opening Files... ");
            else
                Console.Write(" ");

            File1_Path = File1;
            File2_Path = File2;
            // When either file is missing, the streams stay null and the instance remains invalid.
            if (!(File.Exists(File1) && File.Exists(File2)))
                Console.WriteLine("Could not open files.");
            else
            {
                try
                {
                    this.File1_Stream = new FileStream(File1, FileMode.Open, FileAccess.Read);
                    this.File2_Stream = new FileStream(File2, FileMode.Open, FileAccess.Read);
                }
                catch (FileNotFoundException x)
                {
                    Console.WriteLine("Could not open {0}", x.FileName);
                    return;
                }
                // The scan reads both files in lockstep by offset, so unequal lengths are rejected
                // before any table exists.
                if ((this.File1_Stream.Length != this.File2_Stream.Length))
                    Console.WriteLine("Files must be of the same size!");
                else
                {
                    this.OffsetByteTable = new Dictionary<long, byte>();
                    this.m_bValid = true;
                    if (!File2.StartsWith("dec_"))
                        Console.WriteLine("Done");
                    else
                        Console.Write("\r");
                }
            }
        }

        public bool Valid { get { return this.m_bValid; } }
        public bool GetDifferentBytes()
        {
            // Returns true when at least one byte differs; on return, OffsetByteTable holds every
            // differing offset.
            long lLength = File1_Stream.Length;
            byte b1 = 0;
            byte b2 = 0;
            // Progress steps once per percent of the length, with a floor of 1 so tiny files avoid
            // a modulo by zero; for 1000 bytes modVal is 10 and a new percentage prints every 10
            // bytes.
            long modVal = Math.Max(lLength / 100, 1);
            bool bres = false;

            Console.Write(" Finding differences... 0%");
            this.File1_Stream.Lock(0, this.File1_Stream.Length);
            this.File2_Stream.Lock(0, this.File2_Stream.Length);
            for (long i = 0; i < lLength; i++)
            {
                b1 = (byte)this.File1_Stream.ReadByte();
                b2 = (byte)this.File2_Stream.ReadByte();
                if (b1 != b2)
                {
                    bres = true;
                    // The position was advanced by the read, so Position - 1 equals i; offsets
                    // only rise, so Add never sees a duplicate key.
                    this.OffsetByteTable.Add(this.File1_Stream.Position - 1, b2);
                }
                if ((i % modVal) == 0)
                    Console.Write("\r Finding differences... " + (i / modVal) + "%");
            }
            Console.WriteLine();
            this.File2_Stream.Unlock(0, this.File2_Stream.Length);
            this.File1_Stream.Unlock(0, this.File1_Stream.Length);
            // Closing here means a second call on the same instance fails, because the streams
            // cannot be read again.
            this.File2_Stream.Close();
            this.File1_Stream.Close();
            return bres;
        }

        /// <summary>
        /// Writes runs of consecutive offsets, each as "#POSX", the start offset as decimal text,
        /// "#POSY", then the raw new bytes; differences at 10, 11, 12 and 20 give "#POSX10#POSY"
        /// b10 b11 b12 "#POSX20#POSY" b20. Returns false on any exception.
        /// </summary>
        public bool BuildPatch(string OutputFileName)
        {
            Console.Write(" Building patch file... 0%");
            byte[] _deltaPos = ASCIIEncoding.UTF8.GetBytes("#POSX");
            byte[] _deltaPatch = ASCIIEncoding.UTF8.GetBytes("#POSY");
            // Progress is counted per table entry, not per file byte, with the same floor of 1.
            long modVal = Math.Max(this.OffsetByteTable.Count / 100, 1);
            try
            {
                if (File.Exists(OutputFileName))
                    File.Delete(OutputFileName);

                FileStream fs = new FileStream(OutputFileName, FileMode.CreateNew);
                // Offsets start at 0, so pair.Key - 1 is at least -1 and can never equal -255; the
                // first entry therefore always opens a new run.
                long oldPos = -255;
                long counter = 0;

                foreach (KeyValuePair<long, byte> pair in this.OffsetByteTable)
                {
                    counter++;
                    // A key one past the previous key continues the current run, so only its byte
                    // is written, without a new header.
                    if (((pair.Key - 1) != oldPos))
                    {
                        oldPos = pair.Key;
                        fs.Write(_deltaPos, 0, _deltaPos.Length);
                        fs.Flush();

                        // The offset is written as variable-length decimal text, and the "#POSY"
                        // marker that follows ends it.
                        fs.Write(ASCIIEncoding.UTF8.GetBytes("" + oldPos), 0, ASCIIEncoding.UTF8.GetByteCount("" + oldPos));
                        fs.Flush();

                        fs.Write(_deltaPatch, 0, _deltaPatch.Length);
                        fs.Flush();

                        fs.WriteByte(pair.Value);
                        fs.Flush();
                    }
                    else
                    {
                        oldPos = pair.Key;

                        fs.WriteByte(pair.Value);
                        fs.Flush();
                    }
                    if (((counter % modVal) == 0))
                        Console.Write("\r Building patch file... " + (counter / modVal) + "%");
                }

                fs.Flush();
                fs.Close();
                Console.WriteLine();
                return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Writes "enc_" plus the input name: four bytes of the original length, then the gzip
        /// data. Any exception, including a missing input, yields false.
        /// </summary>
        public static bool Compress(string InputFileName)
        {
            Console.Write(" Encrypting... ");
            try
            {
                if (File.Exists("enc_" + InputFileName))
                    File.Delete("enc_" + InputFileName);

                byte[] bIn;
                bIn = File.ReadAllBytes(InputFileName);
                MemoryStream ms = new MemoryStream();
                // leaveOpen is true so that disposing the gzip stream flushes all compressed data
                // into ms while ms stays readable below.
                using (GZipStream stream = new GZipStream(ms, CompressionMode.Compress, true))
                {
                    stream.Write(bIn, 0, bIn.Length);
                }
                ms.Position = 0;
                byte[] compressed = new byte[ms.Length];
                ms.Read(compressed, 0, compressed.Length);

                byte[] gzBuffer = new byte[compressed.Length + 4];
                System.Buffer.BlockCopy(compressed, 0, gzBuffer, 4, compressed.Length);
                // BitConverter uses the machine's byte order, and Decompress reads the header back
                // with the same converter.
                System.Buffer.BlockCopy(BitConverter.GetBytes(bIn.Length), 0, gzBuffer, 0, 4);
                FileStream fs = new FileStream("enc_" + InputFileName, FileMode.CreateNew);
                fs.Write(gzBuffer, 0, gzBuffer.Length);
                fs.Flush();
                fs.Close();
                Console.WriteLine("Done");
                return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Reverses Compress, reading "enc_" plus the name and writing the restored bytes to "dec_"
        /// plus the name; returns false on any exception.
        /// </summary>
        public static bool Decompress(string InputFileName)
        {
            Console.Write(" Decrypting... ");
            try
            {
                if (File.Exists("dec_" + InputFileName))
                    File.Delete("dec_" + InputFileName);

                byte[] bIn;
                bIn = File.ReadAllBytes("enc_" + InputFileName);
                MemoryStream ms = new MemoryStream();
                using (ms)
                {
                    // The stored original length sizes the output buffer, so the gzip data after
                    // the four-byte header must expand to at least that many bytes.
                    int msgLength = System.BitConverter.ToInt32(bIn, 0);
                    ms.Write(bIn, 4, bIn.Length - 4);

                    byte[] buffer = new byte[msgLength];
                    ms.Position = 0;
                    using (GZipStream stream = new GZipStream(ms, CompressionMode.Decompress))
                    {
                        // ReadExactly throws if the stream ends early; the catch below turns that
                        // into a false result.
                        stream.ReadExactly(buffer, 0, buffer.Length);
                    }

                    FileStream decInputFile = new FileStream("dec_" + InputFileName, FileMode.CreateNew);
                    decInputFile.Write(buffer, 0, buffer.Length);
                    decInputFile.Flush();
                    decInputFile.Close();
                    Console.WriteLine("Done");
                    return true;
                }
            }
            catch
            { }
            return false;
        }

        [STAThread]
        public static void Main(string[] args)
        {
            Console.WriteLine("###############################################################################");
            Console.WriteLine("#                                                                             #");
            Console.WriteLine("#   Universal Binary Patch Maker v1.0a                                        #");
            Console.WriteLine("#    by Pat Sample (pat.sample@example.com)                                   #");
            Console.WriteLine("#                                                                             #");
            Console.WriteLine("###############################################################################");
            Console.WriteLine("");
            // Exactly three arguments are required: the clean file, the patched file and the patch
            // file name.
            if (args.Length != 3)
            {
                Console.WriteLine(" This program can run only with those parameters:\n");
                Console.WriteLine(" UBPM.exe [clean.file:path] [patched.file:path] [patch.name]\n\n");
            }
            else
            {
                Patcher p = new Patcher(args[0], args[1]);
                if (!p.Valid) Console.WriteLine(" Error");
                else
                {
                    if (!p.GetDifferentBytes())
                        Console.WriteLine(" No different bytes found.");
                    else
                    {
                        if (!p.BuildPatch(args[2]))
                            Console.WriteLine(" Could not create patch file.");
                        else
                        {
                            Console.WriteLine(" Patch file created.");
                            if (!Patcher.Compress(args[2])) Console.WriteLine(" Error");
                            else
                            {
                                Console.WriteLine("\n");
                                Console.WriteLine(" @ Testing Patch");
                                if (Patcher.Decompress(args[2]))
                                {
                                    // The patch file and its restored copy are compared byte by
                                    // byte; both must exist and match in length for the comparison
                                    // to run.
                                    Patcher pt = new Patcher(args[2], "dec_" + args[2]);
                                    // Here a true result means the round trip changed bytes, so
                                    // false is the success path.
                                    if (pt.GetDifferentBytes())
                                    {
                                        Console.WriteLine(" Error! Decrypted Patch doesn't match!");
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // A delete failure is ignored, and success is still
                                            // reported.
                                            File.Delete("dec_" + args[2]);
                                            Console.WriteLine(" Decrypted Patch Deleted");
                                        }
                                        catch { }
                                        Console.WriteLine(" Test Complete!");
                                        Console.WriteLine(" Patch generated succesfully.");
                                    }
                                }
                                else
                                {
                                    Console.WriteLine(" Error");
                                }
                            }
                        }
                    }
                }
            }
            Console.WriteLine("\n");
            // Waits for Enter on every path so the console output stays visible.
            Console.Write(" Press Enter to Continue...");
            Console.ReadLine();
        }
    }
}
