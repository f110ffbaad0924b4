using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

//VPK Specifications by Valve:
// https://developer.valvesoftware.com/wiki/VPK_File_Format

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct VPKHeader
{
    public Int32 Signature;
    public Int32 Version;
    public Int32 TreeSize;
};

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct FileHeader
{
    public Int32 CRC32;
    public Int16 LocalSize;
    public Int16 ExternalFile;
    public Int32 ExternalOffset;
    public Int32 ExternalSize;
    public Int16 Padding;
};

namespace VPKPatcher
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("VPK not specified.");
                Console.WriteLine("Usage: VPKPatcher.exe <pak01_dir.vpk>");
                return;
            }

            // The marker is written before each extracted file's content, so every extracted file
            // starts with this line.
            var VMT_SIGNATURE = Encoding.ASCII.GetBytes("//extracted with VPK Patcher by ExampleAuthor\r\n");

            Console.WriteLine("VPK Patcher 0.2");
            Console.WriteLine("(c) 2012 by ExampleAuthor");
            Console.WriteLine("----------");

            long MaterialFoldersOffset;
            long MaterialFoldersEndOffset;
            VPKHeader VpkHeader;
            string baseDirectory = Path.GetDirectoryName(Path.GetFullPath(args[0])) + Path.DirectorySeparatorChar;

            using (var br = new BinaryReader(File.Open(args[0], FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                VpkHeader = br.BaseStream.ReadStruct<VPKHeader>();

                Console.WriteLine("Looking for start of VMT section.");
                var lastReadInt = br.ReadInt32();
                var foundVMT = false;
                while (!foundVMT)
                {
                    // Reading four bytes and seeking back three moves the scan forward one byte at
                    // a time until this value turns up.
                    while (lastReadInt != 0x00746D76)
                    {
                        br.BaseStream.Seek(-3, SeekOrigin.Current);
                        lastReadInt = br.ReadInt32();
                    }

                    // A match that starts right after the header is the first entry of the
                    // directory, so no byte before it needs checking.
                    if (br.BaseStream.Position == Marshal.SizeOf(typeof(VPKHeader)) + 4)
                    {
                        foundVMT = true;
                    }
                    else
                    {
                        // This steps back before the four matched bytes to read the byte in front
                        // of them, then returns to just after the match.
                        br.BaseStream.Seek(-5, SeekOrigin.Current);
                        var preByte = br.ReadByte();
                        br.BaseStream.Seek(4, SeekOrigin.Current);
                        // A non-zero byte in front means the match sits inside a longer string. A
                        // zero byte means it is a whole string, so the scan stops.
                        if (preByte != 0)
                        {
                            lastReadInt = br.ReadInt32();
                        }
                        else
                        {
                            foundVMT = true;
                        }
                    }
                }

                Console.WriteLine("Starting to extract VMT's");

                // The entries removed later start here, just after the matched string. The matched
                // four bytes themselves are removed as well, which is why the rewrite works with
                // this offset minus 4.
                MaterialFoldersOffset = br.BaseStream.Position;
                var folderName = br.BaseStream.ReadString();
                while (!folderName.Equals(""))
                {
                    if (IsWithinDirectory(baseDirectory, baseDirectory + folderName))
                    {
                        new DirectoryInfo(baseDirectory + folderName).CreateDirectory();
                    }

                    var filename = br.BaseStream.ReadString();
                    while (!filename.Equals(""))
                    {
                        var md = br.BaseStream.ReadStruct<FileHeader>();
                        // The local bytes always follow the entry header directly, so they are
                        // read even when the file is skipped. This keeps the reader aligned on the
                        // next name.
                        var buffer = br.ReadBytes(md.LocalSize);

                        // Files that already exist are left alone, so running the tool again never
                        // overwrites edited copies.
                        if (IsWithinDirectory(baseDirectory, baseDirectory + folderName + "/" + filename + ".vmt") &&
                            !File.Exists(baseDirectory + folderName + "/" + filename + ".vmt"))
                        using (var bw = new BinaryWriter(File.Open(baseDirectory + folderName + "/" + filename + ".vmt", FileMode.CreateNew)))
                        {
                            bw.Write(VMT_SIGNATURE);
                            bw.Write(buffer);

                            if (md.ExternalSize > 0)
                            {
                                // Dropping the last 7 characters and adding a three-digit index
                                // turns "pak01_dir.vpk" with index 5 into "pak01_005.vpk". Index
                                // 0x7fff means the bytes follow the tree in the directory file itself.
                                var archiveFilename = md.ExternalFile == 0x7fff ? args[0] : args[0].Remove(args[0].Length - 7) + md.ExternalFile.ToString().PadLeft(3, '0') + ".vpk";

                                using (var fbr = new BinaryReader(File.Open(archiveFilename, FileMode.Open, FileAccess.Read, FileShare.Read)))
                                {
                                    fbr.BaseStream.Seek((md.ExternalFile == 0x7fff ? Marshal.SizeOf(typeof(VPKHeader)) + VpkHeader.TreeSize : 0) + md.ExternalOffset, SeekOrigin.Begin);
                                    var fileBuffer = new Byte[md.ExternalSize];
                                    fbr.Read(fileBuffer, 0, md.ExternalSize);

                                    bw.Write(fileBuffer, 0, md.ExternalSize);
                                }
                            }
                        }

                        filename = br.BaseStream.ReadString();
                    }

                    folderName = br.BaseStream.ReadString();
                }
                MaterialFoldersEndOffset = br.BaseStream.Position;

                Console.WriteLine("Done extracting VMT's");
            }

            Console.WriteLine("Backing VPK up");
            Console.WriteLine("Patching VPK");

            // The move fails if a backup already exists, which stops the original backup from
            // being replaced.
            File.Move(args[0], args[0] + ".backup");
            using (var br = new BinaryReader(File.Open(args[0] + ".backup", FileMode.Open)))
            using (var bw = new BinaryWriter(File.Open(args[0], FileMode.CreateNew)))
            {
                bw.Write(VpkHeader.Signature);
                bw.Write(VpkHeader.Version);
                // The directory shrinks by the removed entries plus the 4 matched bytes. For
                // example, with entries from 1000 to 1500 and a size of 9000, the new size is 9000
                // - 500 - 4 = 8496.
                var newTreeSize = VpkHeader.TreeSize - (int)(MaterialFoldersEndOffset - MaterialFoldersOffset) - 4;
                bw.Write(newTreeSize);

                var dirContent = new Byte[MaterialFoldersOffset - 4];

                br.Read(dirContent, 0, (int)MaterialFoldersOffset - 4);
                // Everything between the header and the matched string is copied. The header bytes
                // are skipped because they were already written above.
                bw.Write(dirContent, Marshal.SizeOf(typeof(VPKHeader)), (int)MaterialFoldersOffset - Marshal.SizeOf(typeof(VPKHeader)) - 4);

                br.BaseStream.Seek(MaterialFoldersEndOffset, SeekOrigin.Begin);
                // Everything after the removed entries, including the rest of the directory and
                // any data, is copied unchanged.
                br.BaseStream.CopyTo(bw.BaseStream);
            }

            Console.WriteLine("Patched VPK. Happy skinning");
            Thread.Sleep(1000);
        }

        private static bool IsWithinDirectory(string baseDir, string path)
        {
            var separator = Path.DirectorySeparatorChar.ToString();
            var root = Path.GetFullPath(baseDir);
            // The trailing separator stops a sibling such as "C:\game2" from passing as inside
            // "C:\game".
            if (!root.EndsWith(separator))
                root += separator;
            // A separator is added so that the base directory itself also counts as inside.
            var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + separator;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
