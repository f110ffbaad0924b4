using System;
using System.IO;
using System.Runtime.InteropServices;

public static class MyExtensions
{
    public static void CreateDirectory(this DirectoryInfo dirInfo)
    {
        if (dirInfo.Parent != null)
        {
            MyExtensions.CreateDirectory(dirInfo.Parent);
        }
        if (!dirInfo.Exists)
        {
            dirInfo.Create();
        }
    }
}

public static class StreamExtensions
{
    public static T ReadStruct<T>(this Stream stream) where T : struct
    {
        var sz = Marshal.SizeOf(typeof(T));
        var buffer = new byte[sz];
        stream.Read(buffer, 0, sz);
        var pinnedBuffer = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        var structure = (T)Marshal.PtrToStructure(
          pinnedBuffer.AddrOfPinnedObject(), typeof(T));
        pinnedBuffer.Free();
        return structure;
    }

    public static string ReadString(this Stream stream)
    {
        string str = "";
        Byte readByte;
        do
        {
            readByte = (Byte)stream.ReadByte();
            if (readByte != 0)
                str += (char)readByte;

        } while (readByte != 0);
        return str;
    }
}
