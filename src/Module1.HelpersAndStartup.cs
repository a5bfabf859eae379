/*
 * Low-level helpers that work on native objects through raw pointers, reading and writing their
 * fields at fixed byte offsets. Three array serializers pass elements through an archive in
 * four-byte units, and a flag bit in the archive chooses between two branches;
 * WindowArraySerialize handles the element count before it hands the data to one of them. The GIF
 * routines move a byte offset inside a picture object one block at a time and never let it pass
 * the stored size. Thin wrappers forward rectangle, device-context and window calls to Win32 or
 * BCGControlBar. The rest drives module startup and shutdown: a GCHandle holds the current
 * load-failure message, a shared counter decides when the last domain runs final cleanup, and a
 * reference-counted object backs a Monitor lock.
 */
using System;

internal partial class Module1
{
    internal static unsafe void SerializeUIntElements(CArchive* ar, uint* pElements, int nCount)
    {
        // A null buffer is accepted only when the count is zero; in that case both loops below are
        // skipped and nothing is touched.
        if (nCount != 0 && pElements == null)
        {
            AfxThrowInvalidArgException();
        }

        {
            uint remaining;
            uint* pData;
            // Bit 1 of the word at offset 24 of the archive selects the branch. When it is clear,
            // each chunk goes to ArchiveWrite and no result is checked. When it is set, each chunk
            // goes to ArchiveRead and the returned byte count is compared.
            if ((*(int*)((nint)ar + 24) & 1) == 0)
            {
                remaining = (uint)nCount;
                var rawData = pElements;
                if ((uint)nCount > 0)
                {
                    do
                    {
                        uint chunk;
                        // The chunk is capped at 536870911 elements so that chunk * 4 (at most
                        // 2147483644) still fits the int cast used to advance the pointer. For
                        // example, 600000000 elements go out as 536870911 and then 63129089.
                        if (remaining < 536870911)
                        {
                            chunk = remaining;
                        }
                        else
                        {
                            chunk = 536870911;
                        }

                        ArchiveWrite(ar, rawData, chunk * 4);
                        remaining -= chunk;
                        // Advances by four bytes per element, the width that the pointer
                        // arithmetic here assumes for each entry.
                        rawData = (uint*)((int)(chunk * 4) + (nint)rawData);
                    } while (remaining > 0);
                }
            }
            else
            {
                remaining = (uint)nCount;
                pData = pElements;
                if ((uint)nCount > 0)
                {
                    do
                    {
                        uint chunk;
                        if (remaining < 536870911)
                        {
                            chunk = remaining;
                        }
                        else
                        {
                            chunk = 536870911;
                        }

                        var byteChunk = chunk * 4;
                        // A short count means the archive ran out of data. An archive exception
                        // with code 3 is raised and the rest of the buffer is left as it was.
                        if (ArchiveRead(ar, pData, byteChunk) != byteChunk)
                        {
                            AfxThrowArchiveException(3, 0);
                            return;
                        }

                        remaining -= chunk;
                        pData = (uint*)((int)(chunk * 4) + (nint)pData);
                    } while (remaining > 0);
                }
            }
        }
    }

    internal static unsafe AFX_MSGMAP* PictureExGetMessageMap(CPictureEx* picture) => PictureExGetThisMessageMap();

    /// <summary>
    /// Moves the offset at 152 past the next graphic block, together with its optional control
    /// extension. Returns 1 on success. Returns 0 if the flag at 216 is clear, a length is not
    /// positive, the end (offset 148) would be passed, or an unknown or trailer block comes first.
    /// </summary>
    internal static unsafe int SkipNextGraphicBlock(CPictureEx* picture)
    {
        if (*(int*)((nint)picture + 216) == 0)
        {
            return 0;
        }

        var blockType = PictureExGetCurrentBlockType(picture);
        // Skips every block that is not one of the five stop types, such as comment or application
        // extensions, by adding the length from PictureExGetCurrentBlockLength to the current
        // offset.
        while (blockType != CPictureEx.GIFBlockTypes.GIFBT_ControlExt &&
               blockType != CPictureEx.GIFBlockTypes.GIFBT_Image &&
               blockType != CPictureEx.GIFBlockTypes.GIFBT_PlainText &&
               blockType != CPictureEx.GIFBlockTypes.GIFBT_Unknown &&
               blockType != CPictureEx.GIFBlockTypes.GIFBT_Trailer)
        {
            var read = PictureExGetCurrentBlockLength(picture);
            if (read <= 0)
            {
                return 0;
            }

            var newCurr = read + *(int*)((nint)picture + 152);
            // The comparison is unsigned, so a sum that wraps negative counts as past the end
            // instead of slipping through.
            if ((uint)newCurr > (uint)(*(int*)((nint)picture + 148)))
            {
                return 0;
            }

            *(int*)((nint)picture + 152) = newCurr;
            blockType = PictureExGetCurrentBlockType(picture);
        }

        // An unknown block or the trailer means no further graphic block is left to skip.
        if ((blockType == CPictureEx.GIFBlockTypes.GIFBT_Unknown) ||
            (blockType == CPictureEx.GIFBlockTypes.GIFBT_Trailer))
        {
            return 0;
        }

        // The length at the stop block must be positive even though the skips below measure it
        // again.
        if (PictureExGetCurrentBlockLength(picture) <= 0)
        {
            return 0;
        }

        // A control extension only describes the graphic that follows. It is skipped first, then
        // any blocks in between, so the image or plain-text block itself is the one skipped last.
        if (blockType == CPictureEx.GIFBlockTypes.GIFBT_ControlExt)
        {
            if (SkipNextBlock(picture) == 0)
            {
                return 0;
            }

            blockType = PictureExGetCurrentBlockType(picture);
            while (blockType != CPictureEx.GIFBlockTypes.GIFBT_Image &&
                   blockType != CPictureEx.GIFBlockTypes.GIFBT_PlainText &&
                   blockType != CPictureEx.GIFBlockTypes.GIFBT_Unknown &&
                   blockType != CPictureEx.GIFBlockTypes.GIFBT_Trailer)
            {
                if (SkipNextBlock(picture) == 0)
                {
                    return 0;
                }

                blockType = PictureExGetCurrentBlockType(picture);
            }

            if ((blockType == CPictureEx.GIFBlockTypes.GIFBT_Unknown) ||
                (blockType == CPictureEx.GIFBlockTypes.GIFBT_Trailer))
            {
                return 0;
            }
        }

        return SkipNextBlock(picture) != 0 ? 1 : 0;
    }

    /// <summary>
    /// Adds the length from PictureExGetCurrentBlockLength to the offset at 152 only if the length
    /// is positive and the new offset stays within the size at 148. On failure the offset is left
    /// unchanged and 0 is returned.
    /// </summary>
    internal static unsafe int SkipNextBlock(CPictureEx* picture)
    {
        if (*(int*)((nint)picture + 216) == 0)
        {
            return 0;
        }

        var read = PictureExGetCurrentBlockLength(picture);
        if (read > 0)
        {
            var newCurr = read + *(int*)((nint)picture + 152);
            if ((uint)newCurr <= (uint)(*(int*)((nint)picture + 148)))
            {
                *(int*)((nint)picture + 152) = newCurr;
                return 1;
            }
        }

        return 0;
    }

    /// <summary>
    /// Thread entry point for a picture. The word at 164 stays 1 while PictureExAnimate runs.
    /// Afterwards the handle stored at 200 is closed and cleared, so the object records that no
    /// thread is running.
    /// </summary>
    internal static unsafe uint PictureExAnimationThread(void* pParam)
    {
        *(int*)((nint)pParam + 164) = 1;
        PictureExAnimate((CPictureEx*)pParam);
        *(int*)((nint)pParam + 164) = 0;
        CloseHandle((IntPtr)(*(int*)((nint)pParam + 200)));
        *(int*)((nint)pParam + 200) = 0;
        return 0;
    }

    /// <summary>
    /// The first word is the storage pointer. ContainerOrphanAll runs on the container before that
    /// storage is deleted, and all three words are then zeroed, so tidying twice is harmless.
    /// </summary>
    internal static unsafe void FramesTidy(std.jt* frames)
    {
        if (*(int*)frames != 0)
        {
            ContainerOrphanAll((std._Container_base0*)frames);
            delete((void*)*(int*)frames);
        }

        *(int*)frames = 0;
        *(int*)((nint)frames + 4) = 0;
        *(int*)((nint)frames + 8) = 0;
    }

    /// <summary>
    /// Each frame takes 28 bytes, so position 3 is 84 bytes past the storage start. The position is
    /// not checked against the size.
    /// </summary>
    internal static unsafe CPictureEx.TFrame* FramesAt(std.jt* frames, uint _Pos) => (CPictureEx.TFrame*)((int)(_Pos * 28) + *(int*)frames);

    /// <summary>
    /// The element count is ignored; the whole block is released with a single delete.
    /// </summary>
    internal static unsafe void FrameAllocatorDeallocate(std.jv* allocator, CPictureEx.TFrame* _Ptr, uint count)
    {
        delete((void*)_Ptr);
    }

    internal static unsafe CPictureEx.TFrame* FramesUninitializedCopy(std.jt* frames, CPictureEx.TFrame* _First, CPictureEx.TFrame* _Last, CPictureEx.TFrame* _Ptr)
    {
        var _Iter_cat = default(std._Nonscalar_ptr_iterator_tag);
        // The allocator passed on sits 12 bytes into the frames object.
        return UninitializedCopy(_First, _Last, _Ptr, (std.jv*)((nint)frames + 12), 0, _Iter_cat);
    }

    /// <summary>
    /// Zeroes the first three words and returns the same pointer, so the call can be used in an
    /// expression.
    /// </summary>
    internal static unsafe CRegistryHandling* RegistryHandlingConstruct(CRegistryHandling* registry)
    {
        *(int*)registry = 0;
        *(int*)((nint)registry + 8) = 0;
        *(int*)((nint)registry + 4) = 0;
        return registry;
    }

    internal static unsafe void RegistryHandlingDestruct(CRegistryHandling* registry)
    {
    }

    internal static unsafe void CheckedMemcpy(void* _S1, uint _S1max, void* _S2, uint _N)
    {
        // memcpy_s returns an error code. Codes 0 and 80 pass silently, 12 raises a memory
        // exception, and every other code raises an invalid-argument exception.
        switch (memcpy_s(_S1, _S1max, _S2, _N))
        {
            case 0:
            case 80:
                break;
            case 12:
                AfxThrowMemoryException();
                break;
            default:
                AfxThrowInvalidArgException();
                break;
        }
    }

    internal static unsafe void RegisterFirstStaticCleanup()
    {
        // The cleanup routine is queued through _atexit_m, so it runs when the module exits and
        // not right away.
        _atexit_m(&PostDllMainCleanup);
    }

    internal static unsafe void RegisterSecondStaticCleanup()
    {
        _atexit_m(&PostRawDllMainCleanup);
    }

    internal static unsafe CRuntimeClass* MessageBoxGetRuntimeClass() => DialogRuntimeClass();

    internal static unsafe AFX_MSGMAP* MessageBoxGetMessageMap(CSysazoMessageBox* messageBox) => MessageBoxGetThisMessageMap();

    internal static unsafe void MessageBoxResetStyle(CSysazoMessageBox* messageBox)
    {
        // The word at offset 32 is used as the window handle. Index -16 is the window style, which
        // is read and written back unchanged before dpc runs on the window.
        var style = GetWindowLongW((IntPtr)(*(int*)((nint)messageBox + 32)), -16);
        SetWindowLongW((IntPtr)(*(int*)((nint)messageBox + 32)), -16, style);
        dpc((CWnd*)messageBox);
    }

    internal static unsafe void RectOffset(CRect* rect, int x, int y)
    {
        OffsetRect((tagRECT*)rect, x, y);
    }

    internal static unsafe int RectIsEmpty(CRect* rect) => IsRectEmpty((tagRECT*)rect);

    internal static unsafe void RectSet(CRect* rect, int x1, int y1, int x2, int y2)
    {
        SetRect((tagRECT*)rect, x1, y1, x2, y2);
    }

    /// <summary>
    /// Works like SerializeUIntElements, but the elements are window pointers, each moved as four
    /// bytes.
    /// </summary>
    internal static unsafe void SerializeWindowElements(CArchive* ar, CWnd** pElements, int nCount)
    {
        if (nCount != 0 && pElements == null)
        {
            AfxThrowInvalidArgException();
        }

        {
            uint remaining;
            CWnd** pData;
            if ((*(int*)((nint)ar + 24) & 1) == 0)
            {
                remaining = (uint)nCount;
                var rawData = pElements;
                if ((uint)nCount > 0)
                {
                    do
                    {
                        uint chunk;
                        if (remaining < 536870911)
                        {
                            chunk = remaining;
                        }
                        else
                        {
                            chunk = 536870911;
                        }

                        ArchiveWrite(ar, rawData, chunk * 4);
                        remaining -= chunk;
                        rawData = (CWnd**)((int)(chunk * 4) + (nint)rawData);
                    } while (remaining > 0);
                }
            }
            else
            {
                remaining = (uint)nCount;
                pData = pElements;
                if ((uint)nCount > 0)
                {
                    do
                    {
                        uint chunk;
                        if (remaining < 536870911)
                        {
                            chunk = remaining;
                        }
                        else
                        {
                            chunk = 536870911;
                        }

                        var byteChunk = chunk * 4;
                        if (ArchiveRead(ar, pData, byteChunk) != byteChunk)
                        {
                            AfxThrowArchiveException(3, 0);
                            return;
                        }

                        remaining -= chunk;
                        pData = (CWnd**)((int)(chunk * 4) + (nint)pData);
                    } while (remaining > 0);
                }
            }
        }
    }

    /// <summary>
    /// The count is handled before the elements. In the branch where the flag is set,
    /// WindowArraySetSize first sizes the array to the count from ArchiveReadCount, so the buffer
    /// at offset 4 is large enough when the element data arrives.
    /// </summary>
    internal static unsafe void WindowArraySerialize(WindowArray* array, CArchive* ar)
    {
        if ((*(int*)((nint)ar + 24) & 1) == 0)
        {
            // The current count is taken from the word at offset 8 of the array.
            ArchiveWriteCount(ar, (uint)(*(int*)((nint)array + 8)));
        }
        else
        {
            {
                var count = ArchiveReadCount(ar);
                WindowArraySetSize(array, (int)count, -1);
            }
        }

        // The storage pointer and count are read again at this point, so the call sees any resize
        // done just above.
        SerializeWindowElements(ar, (CWnd**)*(int*)((nint)array + 4), *(int*)((nint)array + 8));
    }

    /// <summary>
    /// Message 49 is WM_GETFONT. The font handle it returns is passed to GdiObjectFromHandle, and
    /// the result is cast to a font object.
    /// </summary>
    internal static unsafe CFont* WindowGetFont(CWnd* window) => (CFont*)GdiObjectFromHandle(SendMessageW((IntPtr)(*(int*)((nint)window + 32)), 49, 0, 0));

    /// <summary>
    /// Always returns 0, whatever the value of bActive.
    /// </summary>
    internal static unsafe uint VisualManagerGetStateColor(CSysazoVisualManager* visualManager, int bActive) => 0;

    /// <summary>
    /// Allocates 1232 bytes and constructs the visual manager in them. If the allocation returns
    /// null, the result is null.
    /// </summary>
    internal static unsafe CObject* VisualManagerCreateObject()
    {
        var memory = (CSysazoVisualManager*)@new(1232);
        var constructed = false;
        CSysazoVisualManager* visualManager;
        try
        {
            if (memory != null)
            {
                visualManager = VisualManagerConstruct(memory);
            }
            else
            {
                visualManager = null;
            }

            constructed = true;
        }
        finally
        {
            // The flag stays false only when VisualManagerConstruct throws. In that case the raw
            // memory is released through the unwind helper before the exception spreads.
            if (!constructed)
            {
                ___CxxCallUnwindDelDtor(&ObjectDelete, memory);
            }
        }

        return (CObject*)visualManager;
    }

    internal static unsafe CRuntimeClass* VisualManagerGetRuntimeClass() => VisualManager2013RuntimeClass();

    /// <summary>
    /// Forwards the call unchanged to the VS2012 visual manager's header border drawing.
    /// </summary>
    internal static unsafe void VisualManagerDrawHeaderCtrlBorder(CSysazoVisualManager* visualManager, CBCGPHeaderCtrl* pCtrl, CDC* pDC, CRect* rect, int bIsPressed, int bIsHighlighted) => VisualManagerVS2012OnDrawHeaderCtrlBorder((CBCGPVisualManagerVS2012*)visualManager, pCtrl, pDC, rect, bIsPressed, bIsHighlighted);

    /// <summary>
    /// Forwards the call to the 2013 visual manager's grid header drawing and returns its result.
    /// </summary>
    internal static unsafe int VisualManagerDrawGridHeaderItemBorder(CSysazoVisualManager* visualManager, CBCGPGridCtrl* pCtrl, CDC* pDC, CRect rect, int bPressed) => VisualManager2013OnDrawGridHeaderItemBorder((CBCGPVisualManager2013*)visualManager, pCtrl, pDC, rect, bPressed);

    internal static unsafe int VisualManagerGetDefaultFlag(CSysazoVisualManager* visualManager) => 0;

    /// <summary>
    /// Message 326 is CB_GETCOUNT, sent to the handle stored at offset 32 of the combo box.
    /// </summary>
    internal static unsafe int ComboBoxGetCount(CComboBox* comboBox) => SendMessageW((IntPtr)(*(int*)((nint)comboBox + 32)), 326, 0, 0);

    /// <summary>
    /// Multiplies in 64 bits and stores the product only when it fits in an int. On overflow the
    /// target is left unchanged and a failure HRESULT is returned.
    /// </summary>
    internal static unsafe int IntMultiply(int* piResult, int iLeft, int iRight)
    {
        var product = (long)iLeft * iRight;
        // Adding 2147483648 maps the int range onto 0 to 4294967295, so one unsigned comparison
        // checks both bounds. For example, 65536 * 32768 = 2147483648 falls just outside, while
        // -65536 * 32768 maps to 0 and fits.
        if ((ulong)(product + 2147483648L) <= 4294967295ul)
        {
            piResult[0] = (int)product;
            return 0; //S_OK
        }

        return unchecked((int)0x80070216); // HRESULT_FROM_WIN32(ERROR_ARITHMETIC_OVERFLOW)
    }

    /// <summary>
    /// The word at offset 4 of each device context object is its handle. A null source passes a
    /// zero handle.
    /// </summary>
    internal static unsafe int DcBitBlt(CDC* dc, int x, int y, int nWidth, int nHeight, CDC* pSrcDC, int xSrc, int ySrc, uint dwRop) => BitBlt((IntPtr)(*(int*)((nint)dc + 4)), x, y, nWidth, nHeight, (IntPtr)(pSrcDC != null ? *(int*)((nint)pSrcDC + 4) : default), xSrc, ySrc, dwRop);

    /// <summary>
    /// A null bitmap selects a zero handle.
    /// </summary>
    internal static unsafe CBitmap* DcSelectBitmap(CDC* dc, CBitmap* pBitmap) => (CBitmap*)DcSelectGdiObject((IntPtr)(*(int*)((nint)dc + 4)), (IntPtr)(pBitmap != null ? *(int*)((nint)pBitmap + 4) : default));

    /// <summary>
    /// A null pDC makes CreateCompatibleDC receive a zero handle. DcAttach then takes ownership of
    /// the new device context.
    /// </summary>
    internal static unsafe int DcCreateCompatible(CDC* dc, CDC* pDC) => DcAttach(dc, CreateCompatibleDC((IntPtr)(pDC != null ? *(int*)((nint)pDC + 4) : default)));

    internal static unsafe CWnd* WindowGetDescendant(CWnd* window, int nID, int bOnlyPerm) => GetDescendantWindow((IntPtr)(*(int*)((nint)window + 32)), nID, bOnlyPerm);

    /// <summary>
    /// A null brush passes a zero brush handle to FillRect.
    /// </summary>
    internal static unsafe void DcFillRect(CDC* dc, tagRECT* lpRect, CBrush* pBrush) => FillRect((IntPtr)(*(int*)((nint)dc + 4)), lpRect, (IntPtr)(pBrush != null ? *(int*)((nint)pBrush + 4) : default));

    /// <summary>
    /// Moves each edge inward. For example, (0,0,100,50) deflated by 2,3,4,5 becomes (2,3,96,45).
    /// No check keeps left at or below right.
    /// </summary>
    internal static unsafe void RectDeflate(CRect* rect, int l, int t, int r, int b)
    {
        *(int*)((nint)rect + 0) = *(int*)((nint)rect + 0) + l;
        *(int*)((nint)rect + 4) = *(int*)((nint)rect + 4) + t;
        *(int*)((nint)rect + 8) = *(int*)((nint)rect + 8) - r;
        *(int*)((nint)rect + 12) = *(int*)((nint)rect + 12) - b;
    }

    /// <summary>
    /// The mirror of RectDeflate. Each edge moves outward, so (2,3,96,45) inflated by 2,3,4,5
    /// returns to (0,0,100,50).
    /// </summary>
    internal static unsafe void RectInflate(CRect* rect, int l, int t, int r, int b)
    {
        *(int*)((nint)rect + 0) = *(int*)((nint)rect + 0) - l;
        *(int*)((nint)rect + 4) = *(int*)((nint)rect + 4) - t;
        *(int*)((nint)rect + 8) = *(int*)((nint)rect + 8) + r;
        *(int*)((nint)rect + 12) = *(int*)((nint)rect + 12) + b;
    }

    /// <summary>
    /// Writes both negated coordinates into the caller's result and returns that same pointer; the
    /// input point is unchanged.
    /// </summary>
    internal static unsafe CPoint* PointNegate(CPoint* point, CPoint* result)
    {
        *(int*)((nint)result + 0) = -*(int*)((nint)point + 0);
        *(int*)((nint)result + 4) = -*(int*)((nint)point + 4);
        return result;
    }

    /// <summary>
    /// GdiObjectAttach attaches the new region handle to the region object.
    /// </summary>
    internal static unsafe int RgnCreateRectIndirect(CRgn* region, tagRECT* lpRect) => GdiObjectAttach((CGdiObject*)region, (void*)CreateRectRgnIndirect(lpRect));

    /// <summary>
    /// Works like SerializeUIntElements, but the elements are button pointers, each moved as four
    /// bytes.
    /// </summary>
    internal static unsafe void SerializeButtonElements(CArchive* ar, CBCGPButton** pElements, int nCount)
    {
        if (nCount != 0 && pElements == null)
        {
            AfxThrowInvalidArgException();
        }

        {
            uint remaining;
            CBCGPButton** pData;
            if ((*(int*)((nint)ar + 24) & 1) == 0)
            {
                remaining = (uint)nCount;
                var rawData = pElements;
                if ((uint)nCount > 0)
                {
                    do
                    {
                        uint chunk;
                        if (remaining < 536870911)
                        {
                            chunk = remaining;
                        }
                        else
                        {
                            chunk = 536870911;
                        }

                        ArchiveWrite(ar, rawData, chunk * 4);
                        remaining -= chunk;
                        rawData = (CBCGPButton**)((int)(chunk * 4) + (nint)rawData);
                    } while (remaining > 0);
                }
            }
            else
            {
                remaining = (uint)nCount;
                pData = pElements;
                if ((uint)nCount > 0)
                {
                    do
                    {
                        uint chunk;
                        if (remaining < 536870911)
                        {
                            chunk = remaining;
                        }
                        else
                        {
                            chunk = 536870911;
                        }

                        var byteChunk = chunk * 4;
                        if (ArchiveRead(ar, pData, byteChunk) != byteChunk)
                        {
                            AfxThrowArchiveException(3, 0);
                            return;
                        }

                        remaining -= chunk;
                        pData = (CBCGPButton**)((int)(chunk * 4) + (nint)pData);
                    } while (remaining > 0);
                }
            }
        }
    }

    /// <summary>
    /// Records whether the module is a DLL, plus its instance handle. The attach notification goes
    /// out only in the DLL case, and the destructor relies on these same two words.
    /// </summary>
    internal static unsafe PostDllMain* PostDllMainConstruct(PostDllMain* postDllMain)
    {
        *(int*)postDllMain = 0;
        *(int*)postDllMain = AfxIsModuleDll();
        var instance = AfxGetInstanceHandleHelper();
        *(int*)((nint)postDllMain + 4) = (int)instance;
        if (*(int*)postDllMain != 0)
        {
            // Reason 1 is process attach.
            InternalDllMain(instance, 1, 0);
        }

        return postDllMain;
    }

    internal static unsafe void PostDllMainDestruct(PostDllMain* postDllMain)
    {
        // The detach notification (reason 0) uses the instance handle stored by the constructor,
        // and only if that constructor saw a DLL.
        if (*(int*)postDllMain != 0)
        {
            var instance = (void*)*(int*)((nint)postDllMain + 4);
            InternalDllMain(instance, 0, 0);
        }
    }

    internal static unsafe PostRawDllMain* PostRawDllMainConstruct(PostRawDllMain* postRawDllMain)
    {
        RawDllMain(0, 1, 0);
        return postRawDllMain;
    }

    /// <summary>
    /// Sends the attach notification now and queues RawDllMainDetach for exit, so the two calls
    /// stay paired.
    /// </summary>
    internal static unsafe void InitializeRawDllMain()
    {
        RawDllMain(0, 1, 0);
        _atexit_m(&RawDllMainDetach);
    }

    internal static unsafe void RawDllMainDetach()
    {
        RawDllMain(0, 0, 0);
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsManagedInitializationSafe()
    {
        // MaxValue means no native DllMain reason has been recorded, so managed startup is
        // allowed.
        if (__native_dllmain_reason == System.UInt32.MaxValue)
        {
            return true;
        }

        if (__native_vcclrit_reason != System.UInt32.MaxValue)
        {
            return true;
        }

        // Reasons 1 and 0 are process attach and detach. Managed initialization is refused while
        // the loader is inside either one.
        return __native_dllmain_reason != 1 && __native_dllmain_reason != 0;
    }

    internal static void ThrowNestedModuleLoadException(System.Exception innerException, System.Exception nestedException)
    {
        throw new CrtImplementationDetails.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new CrtImplementationDetails.ModuleLoadException(errorMessage);
    }

    internal static void ThrowModuleLoadException(string errorMessage, System.Exception innerException)
    {
        throw new CrtImplementationDetails.ModuleLoadException(errorMessage, innerException);
    }

    internal static void RegisterModuleUninitializer(System.EventHandler handler)
    {
        CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    [System.Security.SecuritySafeCritical]
    internal static unsafe System.Guid FromGuid(_GUID* guid)
    {
        // Reads the native 16-byte layout: a four-byte field, two two-byte fields, then eight
        // single bytes.
        return new System.Guid(*(System.UInt32*)guid, *(System.UInt16*)((nint)guid + 4), *(System.UInt16*)((nint)guid + 6), *(System.Byte*)((nint)guid + 8), *(System.Byte*)((nint)guid + 9), *(System.Byte*)((nint)guid + 10), *(System.Byte*)((nint)guid + 11), *(System.Byte*)((nint)guid + 12), *(System.Byte*)((nint)guid + 13), *(System.Byte*)((nint)guid + 14), *(System.Byte*)((nint)guid + 15));
    }

    [System.Security.SecuritySafeCritical]
    internal static unsafe int KeepAliveCallback(void* cookie)
    {
        // Keeps a boxed constant alive and always returns 0.
        System.GC.KeepAlive(System.Int32.MaxValue);
        return 0;
    }

    [System.Security.SecuritySafeCritical]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsInitializationPending()
    {
        // Initialization counts as pending if IsDefaultAppDomain() holds while
        // perProcessInitialized is false, or if IsManagedStartupSafe() holds while
        // nativeInitializedHere is false and native startup is still uninitialized.
        return (IsDefaultAppDomain() && !perProcessInitialized) || (IsManagedStartupSafe() && !nativeInitializedHere && __native_startup_state == __enative_startup_state.uninitialized);
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool GetInitializedFlag()
    {
        return initializedFlag;
    }

    /// <summary>
    /// The helpers below each put one shutdown or progress variable back to its starting value.
    /// </summary>
    internal static void ResetUninitializeCounter()
    {
        uninitializeCounter = 0;
    }

    internal static void ResetUninitializeLatch()
    {
        uninitializeLatch = 0;
    }

    internal static void ResetLoadedFlag()
    {
        loadedFlag = false;
    }

    internal static void ResetFirstProgress()
    {
        nativeProgress = CrtImplementationDetails.Progress.State.Unloaded;
    }

    internal static void ResetSecondProgress()
    {
        defaultDomainProgress = CrtImplementationDetails.Progress.State.Unloaded;
    }

    internal static void ResetThirdProgress()
    {
        uninitializerProgress = CrtImplementationDetails.Progress.State.Unloaded;
    }

    internal static void ResetFourthProgress()
    {
        startupProgress = CrtImplementationDetails.Progress.State.Unloaded;
    }

    [System.Security.SecurityCritical]
    internal static unsafe void InitializeDefaultAppDomain(CrtImplementationDetails.LanguageSupport* _native_cor_data)
    {
        // The message is stored first, so a load failure inside InitializePerProcess is reported
        // with this text.
        SetHandleTarget((StringRoot*)_native_cor_data, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializePerProcess();
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe void InitializeUninitializer(CrtImplementationDetails.LanguageSupport* _native_cor_data)
    {
        SetHandleTarget((StringRoot*)_native_cor_data, "The C++ module failed to load during registration for the unload events.\n");
        // Registering DomainUnload here ensures domain cleanup runs when the uninitializer fires.
        RegisterModuleUninitializer(new System.EventHandler(DomainUnload));
    }

    [System.Security.SecurityCritical]
    internal static void ExitAppDomain()
    {
        _app_exit_callback();
    }

    [System.Security.SecurityCritical]
    internal static unsafe int ProcessExitCallback(void* cookie)
    {
        // Runs the exit callbacks first. The native C runtime is shut down only if
        // nativeRuntimeStarted was set, and the state returns to uninitialized so startup can run
        // again.
        _exit_callback();
        perProcessInitialized = false;
        if (nativeRuntimeStarted)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.uninitialized;
            nativeRuntimeStarted = false;
        }

        nativeInitializedHere = false;
        return 0;
    }

    [System.Runtime.ConstrainedExecution.PrePrepareMethod]
    [System.Security.SecurityCritical]
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    internal static void DomainUnload(object source, System.EventArgs arguments)
    {
        // Proceeds only when uninitializeCounter is nonzero. The exchange on uninitializeLatch lets
        // exactly one caller pass, so a second unload event does nothing.
        if ((uninitializeCounter != 0) && (System.Threading.Interlocked.Exchange(ref uninitializeLatch, 1) == 0))
        {
            // The counter is decremented before the domain exits. Only the domain that brings it
            // to zero goes on to call LastDomainCleanup after ExitAppDomain.
            var lastDomain = System.Threading.Interlocked.Decrement(ref domainCount) == 0;
            ExitAppDomain();
            if (lastDomain)
            {
                LastDomainCleanup();
            }
        }
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    internal static unsafe void CleanupOnFailure(CrtImplementationDetails.LanguageSupport* _native_cor_data, System.Exception innerException)
    {
        // Undoes the increment made in Initialize. If cleanup itself throws, that exception and
        // the original one are both wrapped in a nested load exception.
        try
        {
            var lastDomain = System.Threading.Interlocked.Decrement(ref domainCount) == 0;
            ExitAppDomain();
            if (lastDomain)
            {
                LastDomainCleanup();
            }
        }
        catch (System.Exception exception)
        {
            ThrowNestedModuleLoadException(innerException, exception);
        }
    }

    [System.Security.SecurityCritical]
    internal static unsafe CrtImplementationDetails.LanguageSupport* LanguageSupportConstruct(CrtImplementationDetails.LanguageSupport* _native_cor_data)
    {
        // The handle is created with a null target; SetHandleTarget later fills in the current
        // failure message.
        AllocateHandle((StringRoot*)_native_cor_data);
        return _native_cor_data;
    }

    [System.Security.SecurityCritical]
    internal static unsafe void LanguageSupportDestruct(CrtImplementationDetails.LanguageSupport* _native_cor_data)
    {
        FreeHandle((StringRoot*)_native_cor_data);
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    internal static unsafe void Initialize(CrtImplementationDetails.LanguageSupport* _native_cor_data)
    {
        var _local_is_app_domain_default_state_initialized = false;

        System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            SetHandleTarget((StringRoot*)_native_cor_data, "The C++ module failed to load.\n");
            // The increment sits in an empty try's finally inside a constrained region, so a
            // thread abort cannot separate it from setting the flag.
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            try
            { }
            finally
            {
                System.Threading.Interlocked.Increment(ref domainCount);
                _local_is_app_domain_default_state_initialized = true;
            }
            // RunStartupSteps may replace the handle's message as it moves through later steps, so
            // the failure text always names the last step reached.
            RunStartupSteps(_native_cor_data);
        }
        catch (System.Exception exception)
        {
            // The counter is undone only if the increment actually happened. A failure before it
            // needs no cleanup.
            if (_local_is_app_domain_default_state_initialized)
            {
                CleanupOnFailure(_native_cor_data, exception);
            }

            // The message is read back from the handle, so it is the text of the step that failed,
            // with the original exception as the inner exception.
            ThrowModuleLoadException(GetHandleTarget((StringRoot*)_native_cor_data), exception);
        }
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecuritySafeCritical]
    internal static unsafe StringRoot* AllocateHandle(StringRoot* _native_cor_data)
    {
        // The handle's address is kept as a 32-bit int in the first word of the native structure.
        System.IntPtr _gchandle = System.Runtime.InteropServices.GCHandle.ToIntPtr(System.Runtime.InteropServices.GCHandle.Alloc(null));
        *(int*)_native_cor_data = (int)_gchandle.ToPointer();
        return _native_cor_data;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe void FreeHandle(StringRoot* _native_cor_data)
    {
        System.IntPtr _gchandle = new System.IntPtr(*(int*)_native_cor_data);
        System.Runtime.InteropServices.GCHandle _managed_gchandle = (System.Runtime.InteropServices.GCHandle)_gchandle;
        // The word is zeroed after Free, so the structure no longer holds the freed handle.
        _managed_gchandle.Free();
        *(int*)_native_cor_data = 0;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe StringRoot* SetHandleTarget(StringRoot* _native_cor_data, System.String t)
    {
        System.IntPtr _gchandle = new System.IntPtr(*(int*)_native_cor_data);
        System.Runtime.InteropServices.GCHandle _managed_gchandle = ((System.Runtime.InteropServices.GCHandle)_gchandle);
        // The handle is replaced by a fresh string on every step; the earlier text is dropped.
        _managed_gchandle.Target = t;
        return _native_cor_data;
    }

    [System.Security.SecuritySafeCritical]
    internal static unsafe System.String GetHandleTarget(StringRoot* _native_cor_data)
    {
        System.IntPtr _gchandle = new System.IntPtr(*(int*)_native_cor_data);
        System.Runtime.InteropServices.GCHandle _managed_gchandle = (System.Runtime.InteropServices.GCHandle)_gchandle;
        return (System.String)_managed_gchandle.Target;
    }

    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe System.ValueType GetLockHandle()
    {
        // Returns the GCHandle built from lockHandle, boxed, or null if lockHandle is null.
        return (lockHandle != null) ? (System.ValueType)System.Runtime.InteropServices.GCHandle.FromIntPtr(new System.IntPtr(lockHandle)) : null;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe void SetLockObject(System.Object value)
    {
        // lockHandle is cleared before AllocateLockHandle receives the new object.
        lockHandle = null;
        AllocateLockHandle(value);
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecuritySafeCritical]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsLockCreated()
    {
        return GetLockObject() != null;
    }

    /// <summary>
    /// When no lock object exists, one is created and the count restarts at 0, so the first
    /// reference always leaves lockReferenceCount at 1.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static void AddLockReference()
    {
        if (!(IsLockCreated()))
        {
            SetLockObject(new System.Object());
            lockReferenceCount = 0;
        }

        lockReferenceCount += 1;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static void ReleaseLockReference()
    {
        // For example, after two adds lockReferenceCount is 2. The first release leaves 1, and the
        // second brings it to 0 and calls FreeLockHandle.
        lockReferenceCount -= 1;
        if (lockReferenceCount == 0)
        {
            FreeLockHandle();
        }
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static void EnterLock()
    {
        // Monitor.Enter blocks until the object returned by GetLockObject() is free, so calls must
        // pair with ExitLock.
        System.Threading.Monitor.Enter(GetLockObject());
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static void ExitLock()
    {
        System.Threading.Monitor.Exit(GetLockObject());
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool TryEnterLock()
    {
        // Enters only if the lock object exists. The result tells the caller whether a matching
        // exit is needed.
        var entered = false;
        if (IsLockCreated())
        {
            EnterLock();
            entered = true;
        }

        return entered;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool TryExitLock()
    {
        // Exits only if the lock object exists, and returns whether it did.
        var exited = false;
        if (IsLockCreated())
        {
            ExitLock();
            exited = true;
        }

        return exited;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool AddLockReferenceAndCheck()
    {
        // Adds a reference, creating the lock object if needed, then confirms that the object now
        // exists.
        AddLockReference();
        return IsLockCreated();
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static void ReleaseLock()
    {
        ReleaseLockReference();
    }
}
