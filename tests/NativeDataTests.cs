/*
 * Exercises Module1's data helpers over hand-built native memory: archive serialization of element
 * arrays, a window array, GIF block skipping, the animation thread of a picture object, BSTR,
 * variant and string wrappers, MFC-layout lists, a string tree, and rectangle and number routines.
 * Archive places a buffer's start, position and end pointers inside the archive object. Written
 * copies out what a store has put between start and position, so one archive's stored bytes feed a
 * new loading archive in the round-trip tests. Picture, List and Text lay out a picture object, a
 * list block and a CStringT in the same raw way.
 */
using System;
using System.Linq;
using Xunit;

public unsafe class NativeDataTests
{
    // The archive stand-in over a memory buffer: mode +24, start +28, position +32, end +36.
    private static CArchive* Archive(byte[] data, bool load)
    {
        // Math.Max gives the buffer at least one byte even when data is empty.
        var archive = (CArchive*)Module1.@new(40);
        var buffer = (byte*)Module1.@new((uint)Math.Max(data.Length, 1));
        System.Runtime.InteropServices.Marshal.Copy(data, 0, (IntPtr)buffer, data.Length);
        *(int*)((nint)archive + 24) = load ? 1 : 0;
        *(byte**)((nint)archive + 28) = *(byte**)((nint)archive + 32) = buffer;
        *(byte**)((nint)archive + 36) = buffer + (load ? data.Length : 0);
        // Start and position both begin at the buffer. The end is the buffer plus the data length
        // when loading and equals the buffer when storing.
        return archive;
    }

    private static byte[] Written(CArchive* archive)
    {
        var start = *(byte**)((nint)archive + 28);
        // The length is position minus start, that is, the bytes a store has written so far.
        var bytes = new byte[*(byte**)((nint)archive + 32) - start];
        System.Runtime.InteropServices.Marshal.Copy((IntPtr)start, bytes, 0, bytes.Length);
        return bytes;
    }

    [Fact]
    public void ArraysStoreAndLoadBackThroughTheArchive()
    {
        var store = Archive(new byte[0], false);
        var values = new[] { 7u, 0xFFFFFFFFu, 42u };
        fixed (uint* p = values)
        {
            // Three uints and then two bools go into one archive. The load side reads the uints
            // back with the DWORD reader, so both use the same four-byte form and 0xFFFFFFFF comes
            // back unchanged.
            Module1.SerializeUIntElements(store, p, 3);
        }
        var flags = new[] { true, false };
        fixed (bool* p = flags)
        {
            Module1.SerializeBoolElements(store, p, 2);
        }
        var load = Archive(Written(store), true);
        var back = new uint[3];
        var backFlags = new bool[2];
        fixed (uint* p = back)
        fixed (bool* f = backFlags)
        {
            Module1.SerializeDWordElements(load, p, 3);
            Module1.SerializeBoolElements(load, f, 2);
        }
        Assert.Equal(values, back);
        Assert.Equal(flags, backFlags);
    }

    [Fact]
    public void WindowArrayStoresItsCountAndSizesTheArrayOnLoad()
    {
        var array = (WindowArray*)Module1.@new(20);
        // SetSize(2, -1) gives two slots at the data pointer at offset 4. Storing writes them with
        // their count, and loading into an empty array sets its count at 8 to 2 and restores 22 in
        // the second slot.
        Module1.WindowArraySetSize(array, 2, -1);
        (*(int**)((nint)array + 4))[0] = 11;
        (*(int**)((nint)array + 4))[1] = 22;
        var store = Archive(new byte[0], false);
        Module1.WindowArraySerialize(array, store);
        var loaded = (WindowArray*)Module1.@new(20);
        Module1.WindowArraySerialize(loaded, Archive(Written(store), true));
        Assert.Equal(2, *(int*)((nint)loaded + 8));
        Assert.Equal(22, (*(int**)((nint)loaded + 4))[1]);
    }

    [Fact]
    public void ShortArchiveAndNullBufferThrow()
    {
        var element = (int*)Module1.@new(4);
        // Reading one int from 3 bytes throws CArchiveException with cause 3. Storing from a null
        // buffer throws CInvalidArgException, while a null buffer with count 0 passes.
        var archiveError = Assert.Throws<CArchiveException>(() => Module1.SerializeIntElements(Archive(new byte[3], true), element, 1));
        Assert.Equal(3, archiveError.m_cause);
        Assert.Throws<CInvalidArgException>(() => Module1.SerializeButtonElements(Archive(new byte[0], false), null, 1));
        Module1.SerializeDateTimeElements(Archive(new byte[0], true), null, 0);
    }

    /// <summary>
    /// The first row holds 13 bytes, the offset that Picture sets as the starting read position.
    /// The comment block starts at 21, the image at 27 and the trailer at 48.
    /// </summary>
    private static readonly byte[] Gif =
    {
        (byte)'G', (byte)'I', (byte)'F', (byte)'8', (byte)'9', (byte)'a', 1, 0, 1, 0, 0, 0, 0,
        0x21, 0xF9, 4, 0, 10, 0, 0, 0,          // control extension
        0x21, 0xFE, 2, (byte)'h', (byte)'i', 0, // comment
        0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0x80,      // image with a 2-entry local colour table
        0, 0, 0, 255, 255, 255, 2, 2, 0x44, 1, 0,
        0x3B,
    };

    private static CPictureEx* Picture(byte[] bytes)
    {
        // The data pointer goes at 144, its length at 148, and the read offset at 152, which
        // starts past the 13 header bytes. The int at 216 is set to 1.
        var picture = (CPictureEx*)Module1.@new(220);
        var data = (byte*)Module1.@new((uint)bytes.Length);
        System.Runtime.InteropServices.Marshal.Copy(bytes, 0, (IntPtr)data, bytes.Length);
        *(byte**)((nint)picture + 144) = data;
        *(int*)((nint)picture + 148) = bytes.Length;
        *(int*)((nint)picture + 152) = 13;
        *(int*)((nint)picture + 216) = 1;
        return picture;
    }

    [Fact]
    public void GifGraphicBlocksAreSkippedOneAtATime()
    {
        var picture = Picture(Gif);
        // One call from offset 13 moves the read offset to the trailer at Gif.Length - 1 and
        // returns 1. A second call there returns 0.
        Assert.Equal(1, Module1.SkipNextGraphicBlock(picture));
        Assert.Equal(Gif.Length - 1, *(int*)((nint)picture + 152));
        Assert.Equal(0, Module1.SkipNextGraphicBlock(picture));

        // Cutting the data to 40 bytes ends it inside the image that starts at 27. Both skips then
        // fail with 0, and SkipNextBlock leaves the offset at 27.
        var truncated = Picture(Gif.Take(40).ToArray());
        Assert.Equal(0, Module1.SkipNextGraphicBlock(truncated));
        *(int*)((nint)truncated + 152) = 27;
        Assert.Equal(0, Module1.SkipNextBlock(truncated));
        Assert.Equal(27, *(int*)((nint)truncated + 152));
    }

    [Fact]
    public void AnimationThreadAndFrames()
    {
        var picture = Picture(Gif);
        *(int*)((nint)picture + 200) = 77;
        // With no frames, the thread returns 0 at once and clears the ints at 164 and 200, the
        // latter set to 77 beforehand.
        Assert.Equal(0u, Module1.PictureExAnimationThread(picture));
        Assert.Equal(0, *(int*)((nint)picture + 164));
        Assert.Equal(0, *(int*)((nint)picture + 200));

        // Two frames of 28 bytes, each with a delay of 1 at +20, shown in turn on a thread.
        var address = (nint)picture;
        var frames = (std.jt*)(address + 168);
        var storage = (int*)Module1.@new(56);
        // The two frames take 14 ints. Indexes 5 and 12 are byte 20 of each frame, and index 7 is
        // the first int of the second frame, which FramesAt(1) later reads as 99. The frame list's
        // end pointer at 172 is storage + 14.
        storage[5] = storage[12] = 1;
        storage[7] = 99;
        *(int**)frames = storage;
        *(int**)(address + 172) = storage + 14;
        // The window is created and stored in the handle slot at 32 in one step, so the thread has
        // a window to invalidate.
        var window = *(int*)(address + 32) = Module1.NewWindow(0, 5);
        *(int*)(address + 200) = 77;
        var thread = new System.Threading.Thread(() => Module1.PictureExAnimationThread((void*)address)) { IsBackground = true };
        thread.Start();
        foreach (var shown in new[] { 1, 0 })
        {
            // The current frame index at 184 is awaited as 1 and then 0, so the loop wraps back to
            // the first frame. Each step may take up to 30 seconds.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => *(int*)(address + 184) == shown, 30000));
        }
        *(int*)(address + 188) = 1;
        // Setting the int at 188 to 1 ends the loop. After the join, the thread has cleared 164
        // and 200 again and invalidated the window.
        thread.Join();
        Assert.Equal(0, *(int*)(address + 164));
        Assert.Equal(0, *(int*)(address + 200));
        Assert.True(Module1.Windows[window].Invalidated);

        Assert.Equal(99, *(int*)Module1.FramesAt(frames, 1));
        var copy = (CPictureEx.TFrame*)Module1.@new(56);
        // Copying both frames into fresh memory returns an end pointer 56 bytes past the
        // destination and carries the 99 across. Tidy then clears the begin pointer.
        var end = Module1.FramesUninitializedCopy(frames, (CPictureEx.TFrame*)storage, (CPictureEx.TFrame*)(storage + 14), copy);
        Assert.Equal(56, (nint)end - (nint)copy);
        Assert.Equal(99, ((int*)copy)[7]);
        Module1.FramesTidy(frames);
        Assert.Equal(0, *(int*)frames);
        Assert.True(Module1.PictureExGetMessageMap(null) != null);
    }

    private static ATL.CStringT* Text(string value)
    {
        var text = (ATL.CStringT*)Module1.@new(4);
        fixed (char* p = value)
        {
            Module1.StringAssign(text, p);
        }
        return text;
    }

    /// <summary>
    /// The _bstr_t's first field points at an object whose first field points at the characters,
    /// hence the double dereference.
    /// </summary>
    private static string Bstr(_bstr_t* value) => new string(**(char***)value);

    [Fact]
    public void StringsBstrsAndVariants()
    {
        var left = (_bstr_t*)Module1.@new(4);
        var right = (_bstr_t*)Module1.@new(4);
        var narrow = stackalloc sbyte[] { (sbyte)'a', (sbyte)'b', 0 };
        // One side is built from a narrow string and the other from a wide one. Append gives abcd,
        // and Free zeroes the first int.
        Module1.BstrConstruct(left, narrow);
        fixed (char* p = "cd")
        {
            Module1.BstrConstruct(right, p);
        }
        Module1.BstrAppend(left, right);
        Assert.Equal("abcd", Bstr(left));
        Module1.BstrFree(left);
        Assert.Equal(0, *(int*)left);

        var source = (_variant_t*)Module1.@new(16);
        var copy = (_variant_t*)Module1.@new(16);
        fixed (char* p = "value")
        {
            Module1.VariantConstruct(source, p);
        }
        // The copy outlives the source's destruction: its leading short reads 8 and its pointer at
        // offset 8 still gives value.
        Module1.VariantConstruct(copy, (tagVARIANT*)source);
        Module1.VariantDestruct(source);
        Assert.Equal(8, *(short*)copy);
        Assert.Equal("value", new string(*(char**)((nint)copy + 8)));

        var text = Text("abc");
        fixed (char* p = "abc")
        {
            Assert.True(Module1.StringEquals(text, p));
            Assert.False(Module1.StringNotEquals(text, p));
        }
        Assert.True(Module1.StringNotEquals(text, Text("abd")));
        // A null file path throws CInvalidArgException. ThrowOleError turns -2147024882 into
        // CMemoryException and reports -5 as a COleException whose m_sc is -5.
        Assert.Throws<CInvalidArgException>(() => Module1.FileSetFilePath((CFile*)Module1.@new(16), null));
        Assert.Throws<CMemoryException>(() => Module1.ThrowOleError(-2147024882));
        Assert.Equal(-5, Assert.Throws<COleException>(() => Module1.ThrowOleError(-5)).m_sc);
    }

    // A CList in MFC's layout whose nodes lie in one block: next 0, prev +4, data +8.
    private static int* List(params int[] values)
    {
        // Each node is three ints, and the block's first int is left free, so node i starts at
        // block + 1 + 3i. The head at index 1, tail at 2, count at 3 and block at 5 are filled,
        // with the head and tail 0 for an empty list.
        var list = (int*)Module1.@new(28);
        var block = (int*)Module1.@new((uint)(4 + 12 * values.Length));
        for (var i = 0; i < values.Length; i++)
        {
            var node = block + 1 + 3 * i;
            // The next link is the following node or 0 at the tail; the prev link is the node
            // before or 0 at the head.
            node[0] = i + 1 < values.Length ? (int)(node + 3) : 0;
            node[1] = i > 0 ? (int)(node - 3) : 0;
            node[2] = values[i];
        }
        list[1] = values.Length > 0 ? (int)(block + 1) : 0;
        list[2] = values.Length > 0 ? (int)(block + 1 + 3 * (values.Length - 1)) : 0;
        list[3] = values.Length;
        list[5] = (int)block;
        return list;
    }

    [Fact]
    public void ListsOfIntsPointersAndStrings()
    {
        var ints = (IntList*)List(5, 9, 5);
        var position = Module1.IntListGetHeadPosition(ints);
        // GetNext returns the node's data and advances position, so after two calls position is
        // the third node.
        Assert.Equal(5, *Module1.IntListGetNext(ints, &position));
        Assert.Equal(9, *Module1.IntListGetNext(ints, &position));
        // Find from the start gives the first 5. Find after that node gives the third node, the
        // same as position.
        var first = Module1.IntListFind(ints, 5, null);
        Assert.Equal((nint)position, (nint)Module1.IntListFind(ints, 5, first));
        Assert.True(Module1.IntListFind(ints, 4, null) == null);
        // RemoveAll zeroes the count at index 3.
        Module1.IntListRemoveAll(ints);
        Assert.Equal(0, ((int*)ints)[3]);

        var pointers = (TileFilterList*)List(1, 2);
        // FindIndex(1) gives the second node, whose data is 2. Index 2 is past both items and
        // gives null.
        Assert.Equal(2, *(int*)Module1.TileFilterListGetAt(pointers, Module1.TileFilterListFindIndex(pointers, 1)));
        Assert.True(Module1.TileFilterListFindIndex(pointers, 2) == null);

        // Each node's data is a string pointer taken from a CStringT's first int. After RemoveAll,
        // GetHead on the empty list throws CInvalidArgException.
        var strings = (StringList*)List(*(int*)Text("x"), *(int*)Text("y"));
        Assert.Equal(2, Module1.StringListGetCount(strings));
        Assert.Equal("y", new string(Module1.StringGetString((ATL.CSimpleStringT*)Module1.StringListGetTail(strings))));
        Module1.StringListRemoveAll(strings);
        Assert.Throws<CInvalidArgException>(() => Module1.StringListGetHead(strings));
    }

    [Fact]
    public void SettingsFileAndChartSeriesLists()
    {
        // A key holds name and value pointers. A section holds its name, then its key list at
        // offset 4. The file's section list is at 44. Close sets the list head at 48 to 0 and
        // resets the int at 4 from 5 to -1.
        var key = (int*)Module1.@new(8);
        key[0] = *(int*)Text("name");
        key[1] = *(int*)Text("value");
        var section = (int*)Module1.@new(32);
        section[0] = *(int*)Text("section");
        Buffer.MemoryCopy(List((int)key), section + 1, 28, 28);
        var ini = (CIniFile*)Module1.@new(72);
        Buffer.MemoryCopy(List((int)section), (byte*)ini + 44, 28, 28);
        *(int*)((nint)ini + 4) = 5;
        Module1.IniFileClose(ini);
        Assert.Equal(0, *(int*)((nint)ini + 48));
        Assert.Equal(-1, *(int*)((nint)ini + 4));

        var app = (CNorraLioApp*)Module1.@new(900);
        // The lists at 804 and 832 are parallel: series 200, second in the first, maps to 2,
        // second in the other. An unknown series, or any series after ClearSeriesColors, gives
        // 255.
        Buffer.MemoryCopy(List(100, 200), (byte*)app + 804, 28, 28);
        Buffer.MemoryCopy(List(1, 2), (byte*)app + 832, 28, 28);
        Assert.Equal(2u, Module1.NorraLioAppGetSeriesColor(app, (CBCGPChartSeries*)200));
        Assert.Equal(255u, Module1.NorraLioAppGetSeriesColor(app, (CBCGPChartSeries*)300));
        Module1.NorraLioAppClearSeriesColors(app);
        Assert.Equal(255u, Module1.NorraLioAppGetSeriesColor(app, (CBCGPChartSeries*)200));

        var flags = stackalloc byte[8];
        // Eight zero bytes count as empty, and setting only the last byte makes it non-empty.
        Assert.True(Module1.ShowHideSeriesIsEmpty((ST_ShowHideSeries*)flags));
        flags[7] = 1;
        Assert.False(Module1.ShowHideSeriesIsEmpty((ST_ShowHideSeries*)flags));
    }

    [Fact]
    public void TreeOfStringsInsertsOnceAndFreesItsNodes()
    {
        // The empty tree's head node links to itself three times and has its byte at 21 set to 1.
        // The tree holds the head at index 1 and its size at index 2.
        var tree = (std.ip*)Module1.@new(12);
        var head = (int*)Module1.@new(24);
        head[0] = head[1] = head[2] = (int)head;
        ((byte*)head)[21] = 1;
        ((int*)tree)[1] = (int)head;
        var result = (std.jd*)Module1.@new(8);
        foreach (var value in new[] { "m", "a", "m" })
        {
            // Inserting m, a and then m again leaves size 2, and the last insert reports false in
            // its result's bool at 4. The head's first link reaches the node holding a, with the
            // value at 12.
            Module1.TreeInsertValue(tree, result, (std.je*)Text(value));
        }
        Assert.False(*(bool*)((nint)result + 4));
        Assert.Equal(2, ((int*)tree)[2]);
        Assert.Equal("a", new string(Module1.StringGetString((ATL.CSimpleStringT*)((nint)head[0] + 12))));
        // MapDestruct frees the nodes and clears the head pointer at index 1.
        Module1.MapDestruct((std.ac*)tree);
        Assert.Equal(0, ((int*)tree)[1]);
    }

    [Fact]
    public void GeometryAndNumbers()
    {
        var rect = (CRect*)Module1.@new(16);
        // 100 by 50 deflated by 2, 3, 4, 5 gives 94 by 42, and the offset moves the rect without
        // changing its size.
        Module1.RectConstruct(rect, 0, 0, 100, 50);
        Module1.RectDeflate(rect, 2, 3, 4, 5);
        Module1.RectOffset(rect, 1, 1);
        Assert.Equal(94, Module1.RectWidth(rect));
        Assert.Equal(42, Module1.RectHeight(rect));
        // Left equals right at 5, so the rect is empty even though its height is 4.
        Module1.RectSet(rect, 5, 5, 5, 9);
        Assert.Equal(1, Module1.RectIsEmpty(rect));
        // bcg_round takes 2.5 to 3.
        Assert.Equal(3, Module1.bcg_round(2.5));
        var product = 7;
        // 65536 times 32768 is 2^31, one past the int maximum, so IntMultiply returns 0x80070216
        // and leaves product at 7.
        Assert.Equal(unchecked((int)0x80070216), Module1.IntMultiply(&product, 65536, 32768));
        Assert.Equal(7, product);
        // Negative OLE dates count their fraction forward from the day, so -1.25 is earlier than
        // -1.5 though numerically larger. Writing 1 into int index 2 sets the first date's status
        // field, and the comparison then returns false.
        var dates = stackalloc double[4] { -1.25, 0, -1.5, 0 };
        Assert.True(Module1.DateTimeLess((ATL.COleDateTime*)dates, (ATL.COleDateTime*)(dates + 2)));
        ((int*)dates)[2] = 1;
        Assert.False(Module1.DateTimeLess((ATL.COleDateTime*)dates, (ATL.COleDateTime*)(dates + 2)));
        // A count of 8 against a destination size of 4 throws CInvalidArgException.
        Assert.Throws<CInvalidArgException>(() => Module1.CheckedMemcpy(dates, 4, dates + 2, 8));
    }
}
