using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

// The program is run through its own entry point, which writes to Console, so every test stays in
// this one class and runs one after another.
public class ProgramTests : IDisposable
{
    private static readonly byte[] Marker = Encoding.ASCII.GetBytes("//extracted with VPK Patcher by ExampleAuthor\r\n");

    private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    private readonly string folder;
    private readonly string vpkPath;

    public ProgramTests()
    {
        folder = Path.Combine(root, "game");
        vpkPath = Path.Combine(folder, "pak01_dir.vpk");
        Directory.CreateDirectory(folder);
    }

    public void Dispose()
    {
        Directory.Delete(root, true);
    }

    private static string Run(params string[] args)
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            typeof(MyExtensions).Assembly.EntryPoint.Invoke(null, BindingFlags.DoNotWrapExceptions, null, new object[] { args }, null);
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    // Writes a VPK v1 directory file and returns its bytes with the place and length of the vmt
    // block, from its "vmt\0" to its closing empty string.
    private (byte[] Bytes, int Start, int Length) WriteVpk(params (string Extension, string Folder, string Name, byte[] Preload, short Archive, int Offset, int Length)[] entries)
    {
        var tree = new MemoryStream();
        var bw = new BinaryWriter(tree);
        void WriteString(string text)
        {
            bw.Write(Encoding.UTF8.GetBytes(text));
            bw.Write((byte)0);
        }

        var start = 0;
        var length = 0;
        foreach (var extension in entries.Select(e => e.Extension).Distinct())
        {
            var blockStart = (int)tree.Length;
            WriteString(extension);
            foreach (var folderName in entries.Where(e => e.Extension == extension).Select(e => e.Folder).Distinct())
            {
                WriteString(folderName);
                foreach (var entry in entries.Where(e => e.Extension == extension && e.Folder == folderName))
                {
                    WriteString(entry.Name);
                    bw.Write(0);
                    bw.Write((short)entry.Preload.Length);
                    bw.Write(entry.Archive);
                    bw.Write(entry.Offset);
                    bw.Write(entry.Length);
                    bw.Write((short)-1);
                    bw.Write(entry.Preload);
                }
                WriteString("");
            }
            WriteString("");
            if (extension == "vmt")
            {
                start = 12 + blockStart;
                length = (int)tree.Length - blockStart;
            }
        }
        WriteString("");

        byte[] bytes = [.. BitConverter.GetBytes(0x55AA1234), .. BitConverter.GetBytes(1), .. BitConverter.GetBytes((int)tree.Length), .. tree.ToArray()];
        File.WriteAllBytes(vpkPath, bytes);
        return (bytes, start, length);
    }

    private void AssertPatched(byte[] original, int start, int length)
    {
        byte[] expected = [.. original.Take(start), .. original.Skip(start + length)];
        BitConverter.GetBytes(BitConverter.ToInt32(original, 8) - length).CopyTo(expected, 8);
        Assert.Equal(original, File.ReadAllBytes(vpkPath + ".backup"));
        Assert.Equal(expected, File.ReadAllBytes(vpkPath));
    }

    private byte[] ReadExtracted(string path)
    {
        return File.ReadAllBytes(Path.Combine(folder, path));
    }

    [Fact]
    public void PrintsUsageWithoutArgument()
    {
        var output = Run();

        Assert.Contains("VPK not specified.", output);
        Assert.Contains("Usage: VPKPatcher.exe <pak01_dir.vpk>", output);
    }

    [Fact]
    public void PatchCutsTheVmtBlockAndKeepsABackup()
    {
        File.WriteAllBytes(Path.Combine(folder, "pak01_000.vpk"), "abcdef"u8.ToArray());
        var (original, start, length) = WriteVpk(
            ("txt", "docs", "readme", [1, 2], 0, 0, 3),
            ("vmt", "materials", "wall", [3], 0, 3, 3),
            ("vtf", "materials", "wall", [], 0, 0, 6));

        Run(vpkPath);

        AssertPatched(original, start, length);
    }

    [Fact]
    public void ExtractsEachVmtIntoTheVpkFolder()
    {
        File.WriteAllBytes(Path.Combine(folder, "pak01_000.vpk"), "0123456789"u8.ToArray());
        WriteVpk(
            ("vmt", "materials/models/a", "whole", "\"UnlitGeneric\""u8.ToArray(), 0, 0, 0),
            ("vmt", "materials/b", "split", "pre"u8.ToArray(), 0, 4, 3),
            ("vmt", "materials/c", "inline", [], 0x7fff, 1, 2),
            ("vmt", "../outside", "escape", "x"u8.ToArray(), 0, 0, 0));
        // Index 0x7fff means the bytes follow the tree in the directory file itself.
        File.AppendAllBytes(vpkPath, "xyz"u8.ToArray());

        // A bare file name, as given from the game's folder, still means that folder.
        var currentDirectory = Environment.CurrentDirectory;
        Environment.CurrentDirectory = folder;
        try
        {
            Run("pak01_dir.vpk");
        }
        finally
        {
            Environment.CurrentDirectory = currentDirectory;
        }

        Assert.Equal([.. Marker, .. "\"UnlitGeneric\""u8], ReadExtracted("materials/models/a/whole.vmt"));
        Assert.Equal([.. Marker, .. "pre456"u8], ReadExtracted("materials/b/split.vmt"));
        Assert.Equal([.. Marker, .. "yz"u8], ReadExtracted("materials/c/inline.vmt"));
        Assert.Equal([folder], Directory.GetFileSystemEntries(root));
    }

    [Fact]
    public void SecondRunKeepsTheBackupAndEditedFiles()
    {
        var (original, _, _) = WriteVpk(("vmt", "materials", "wall", "a"u8.ToArray(), 0, 0, 0));
        Run(vpkPath);
        File.WriteAllText(Path.Combine(folder, "materials/wall.vmt"), "edited");
        File.WriteAllBytes(vpkPath, original);

        Assert.Throws<IOException>(() => Run(vpkPath));

        Assert.Equal(original, File.ReadAllBytes(vpkPath + ".backup"));
        Assert.Equal("edited", File.ReadAllText(Path.Combine(folder, "materials/wall.vmt")));
    }

    [Fact]
    public void ExtractsPreloadBytesAsTheyAre()
    {
        byte[] preload = [.. "// café "u8, 0xEF];
        WriteVpk(
            ("vmt", "materials", "accented", preload, 0, 0, 0),
            ("vmt", "materials", "plain", "plain"u8.ToArray(), 0, 0, 0));

        Run(vpkPath);

        Assert.Equal([.. Marker, .. preload], ReadExtracted("materials/accented.vmt"));
        Assert.Equal([.. Marker, .. "plain"u8], ReadExtracted("materials/plain.vmt"));
    }

    [Fact]
    public void ScanFindsOnlyTheWholeVmtString()
    {
        // The block comes first, and the top byte of the tree size in front of it is not zero.
        var (original, start, length) = WriteVpk(
            ("vmt", "materials", "first", "a"u8.ToArray(), 0, 0, 0),
            ("txt", "docs", "readme", [], 0, 0, 0));
        original[11] = 1;
        File.WriteAllBytes(vpkPath, original);
        Run(vpkPath);
        Assert.True(File.Exists(Path.Combine(folder, "materials/first.vmt")));
        AssertPatched(original, start, length);

        // A name that ends in "vmt" before the block is passed over.
        File.Delete(vpkPath + ".backup");
        (original, start, length) = WriteVpk(
            ("txt", "docs", "navmt", [], 0, 0, 0),
            ("vmt", "materials", "second", "b"u8.ToArray(), 0, 0, 0));
        Run(vpkPath);
        Assert.True(File.Exists(Path.Combine(folder, "materials/second.vmt")));
        AssertPatched(original, start, length);
    }
}
