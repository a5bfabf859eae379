// Starts the module, stores the numbers given on the command line in an archive and loads them
// back, then walks the graphic blocks of a GIF file given with --gif.
using System;
using System.IO;
using System.Linq;

internal static unsafe class Program
{
    private static int Main(string[] args)
    {
        Console.WriteLine($"module started: {Module1.GetInitializedFlag()}");
        var gifIndex = Array.IndexOf(args, "--gif");
        var numbers = args.Where((arg, i) => gifIndex < 0 || i < gifIndex).Select(int.Parse).ToArray();

        // The archive stand-in: mode at +24 (1 loads), buffer start +28, position +32, end +36.
        var archive = (CArchive*)Module1.@new(40);
        *(byte**)((nint)archive + 28) = *(byte**)((nint)archive + 32) = *(byte**)((nint)archive + 36) = (byte*)Module1.@new(4);
        fixed (int* stored = numbers)
        {
            Module1.SerializeIntElements(archive, stored, numbers.Length);
        }
        Console.WriteLine($"stored {numbers.Length} numbers in {*(byte**)((nint)archive + 32) - *(byte**)((nint)archive + 28)} bytes");
        *(int*)((nint)archive + 24) = 1;
        *(byte**)((nint)archive + 36) = *(byte**)((nint)archive + 32);
        *(byte**)((nint)archive + 32) = *(byte**)((nint)archive + 28);
        var loaded = new int[numbers.Length];
        fixed (int* buffer = loaded)
        {
            Module1.SerializeIntElements(archive, buffer, loaded.Length);
        }
        Console.WriteLine($"loaded: {string.Join(" ", loaded)}");

        if (gifIndex >= 0)
        {
            var bytes = File.ReadAllBytes(args[gifIndex + 1]);
            var picture = (CPictureEx*)Module1.@new(220);
            var data = (byte*)Module1.@new((uint)bytes.Length);
            System.Runtime.InteropServices.Marshal.Copy(bytes, 0, (IntPtr)data, bytes.Length);
            *(byte**)((nint)picture + 144) = data;
            *(int*)((nint)picture + 148) = bytes.Length;
            // After the 13-byte header and the global colour table the size bits announce.
            *(int*)((nint)picture + 152) = 13 + ((bytes[10] & 0x80) != 0 ? 3 << ((bytes[10] & 7) + 1) : 0);
            *(int*)((nint)picture + 216) = 1;
            var frames = 0;
            while (Module1.SkipNextGraphicBlock(picture) != 0)
            {
                frames++;
                Console.WriteLine($"graphic block {frames} ends at byte {*(int*)((nint)picture + 152)}");
            }
            Console.WriteLine($"{frames} graphic blocks; stopped at a {Module1.PictureExGetCurrentBlockType(picture)} block");
        }
        return 0;
    }
}
