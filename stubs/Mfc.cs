// Stand-in for MFC: its exceptions, an archive over a memory buffer, list and array storage,
// dialog data exchange over the Win32 stand-in's window table, handle maps, and the static
// runtime-class and message-map records.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

internal struct CObject { }
internal struct CRuntimeClass { }
internal struct AFX_MSGMAP { }
internal struct CDumpContext { }
internal struct __POSITION { }
internal struct CArchive { }
internal struct CFile { }
internal struct CStdioFile { }
internal struct CWnd { }
internal struct CDialog { }
internal struct CComboBox { }
internal struct CProgressCtrl { }
internal struct CWinApp { }
internal struct CDC { }
internal struct CGdiObject { }
internal struct CFont { }
internal struct CBitmap { }
internal struct CBrush { }
internal struct CRgn { }
internal struct CPoint { }
internal struct CSize { }
internal struct COleVariant { }
internal struct CDllIsolationWrapperBase { }

/// <summary>Exchange state: saving flag at +0, the dialog's CWnd at +4.</summary>
internal unsafe struct CDataExchange
{
    internal int m_bSaveAndValidate;
    internal CWnd* m_pDlgWnd;
}

internal struct CRect
{
    internal int left;
    internal int top;
    internal int right;
    internal int bottom;
}

internal class CException : Exception
{
    internal CException(string message) : base(message) { }
}

internal class CInvalidArgException : CException
{
    internal CInvalidArgException() : base("Invalid argument.") { }
}

internal class CMemoryException : CException
{
    internal CMemoryException() : base("Out of memory.") { }
}

internal class CNotSupportedException : CException
{
    internal CNotSupportedException() : base("Not supported.") { }
}

internal class CUserException : CException
{
    internal CUserException() : base("Validation failed.") { }
}

internal class CArchiveException : CException
{
    internal CArchiveException(int cause) : base($"Archive error {cause}.") { m_cause = cause; }

    internal int m_cause;
}

internal class COleException : CException
{
    internal COleException(int sc) : base($"OLE error 0x{sc:X8}.") { m_sc = sc; }

    internal int m_sc;
}

internal static unsafe partial class Module1
{
    internal static void AfxThrowInvalidArgException() => throw new CInvalidArgException();

    internal static void AfxThrowMemoryException() => throw new CMemoryException();

    /// <summary>
    /// MFC's version also records the archive name in the exception, but here lpszArchiveName is
    /// ignored and only the cause is kept.
    /// </summary>
    internal static void AfxThrowArchiveException(int cause, int lpszArchiveName) => throw new CArchiveException(cause);

    internal static void AfxThrowOleException(int sc) => throw new COleException(sc);

    /// <summary>No one sees a message box here: its text is recorded, and it answers IDOK.</summary>
    internal static readonly List<string> MessageBoxes = new List<string>();

    internal static int AfxMessageBox(char* lpszText, uint nType, uint nIDHelp)
    {
        MessageBoxes.Add(new string(lpszText));
        return 1;
    }

    internal static int AfxIsModuleDll() => typeof(Module1).Assembly != Assembly.GetEntryAssembly() ? 1 : 0;

    internal static void* AfxGetInstanceHandleHelper() => (void*)Marshal.GetHINSTANCE(typeof(Module1).Module);

    // Attach notifications (reason 1) not yet matched by a detach (reason 0).
    internal static int dllMainAttached;
    internal static int rawDllMainAttached;

    /// <summary>
    /// This only counts attaches and detaches and answers 1 for every reason. MFC's version sets up
    /// and tears down module state. Thread notifications (2 and 3) leave the count unchanged here.
    /// </summary>
    internal static int InternalDllMain(void* hInstance, int dwReason, int lpReserved)
    {
        dllMainAttached += dwReason == 1 ? 1 : dwReason == 0 ? -1 : 0;
        return 1;
    }

    internal static int RawDllMain(int hInstance, int dwReason, int lpReserved)
    {
        rawDllMainAttached += dwReason == 1 ? 1 : dwReason == 0 ? -1 : 0;
        return 1;
    }

    // The memory archive keeps its buffer start at +28, its position at +32 and its end at +36:
    // the end of the data when loading, of the room when storing.
    internal static void ArchiveWrite(CArchive* ar, void* lpBuf, uint nMax)
    {
        var current = *(byte**)((nint)ar + 32);
        var end = *(byte**)((nint)ar + 36);
        if (current + nMax > end)
        {
            var start = *(byte**)((nint)ar + 28);
            var used = (uint)(current - start);
            var room = Math.Max(2 * (uint)(end - start), used + nMax);
            var grown = (byte*)@new(room);
            Buffer.MemoryCopy(start, grown, room, used);
            delete(start);
            *(byte**)((nint)ar + 28) = grown;
            *(byte**)((nint)ar + 36) = grown + room;
            current = grown + used;
        }
        Buffer.MemoryCopy(lpBuf, current, nMax, nMax);
        *(byte**)((nint)ar + 32) = current + nMax;
    }

    internal static uint ArchiveRead(CArchive* ar, void* lpBuf, uint nMax)
    {
        var current = *(byte**)((nint)ar + 32);
        var count = Math.Min(nMax, (uint)(*(byte**)((nint)ar + 36) - current));
        Buffer.MemoryCopy(current, lpBuf, nMax, count);
        *(byte**)((nint)ar + 32) = current + count;
        return count;
    }

    internal static void ArchiveWriteCount(CArchive* ar, uint dwCount)
    {
        // The count is always written as four bytes. MFC's WriteCount writes counts below 0xFFFF
        // as two bytes and only larger ones as the marker plus four bytes, so archives from the
        // two do not match.
        ArchiveWrite(ar, &dwCount, 4);
    }

    internal static uint ArchiveReadCount(CArchive* ar)
    {
        uint count = 0;
        if (ArchiveRead(ar, &count, 4) != 4)
        {
            AfxThrowArchiveException(3, 0);
        }
        return count;
    }

    /// <summary>CArray of pointers: storage +4, count +8, room +12, growth +16.</summary>
    internal static void WindowArraySetSize(WindowArray* self, int nNewSize, int nGrowBy)
    {
        if (nNewSize < 0)
        {
            AfxThrowInvalidArgException();
        }
        if (nGrowBy >= 0)
        {
            *(int*)((nint)self + 16) = nGrowBy;
        }
        var storage = *(int**)((nint)self + 4);
        var count = *(int*)((nint)self + 8);
        // The storage grows to exactly nNewSize, not by the growth step as in MFC. A new size of 0
        // keeps the storage here, while MFC frees it.
        if (nNewSize > *(int*)((nint)self + 12))
        {
            var grown = (int*)@new((uint)nNewSize * 4);
            Buffer.MemoryCopy(storage, grown, nNewSize * 4, count * 4);
            delete(storage);
            *(int**)((nint)self + 4) = grown;
            *(int*)((nint)self + 12) = nNewSize;
        }
        else if (nNewSize > count)
        {
            ZeroBytes(storage + count, (uint)(nNewSize - count) * 4);
        }
        *(int*)((nint)self + 8) = nNewSize;
    }

    /// <summary>Frees a chain of list blocks; each block's first word points to the next.</summary>
    internal static void PlexFreeDataChain(int pBlocks)
    {
        while (pBlocks != 0)
        {
            var next = *(int*)pBlocks;
            delete((void*)pBlocks);
            pBlocks = next;
        }
    }

    /// <summary>Closes the file: its handle at +4 becomes -1 and its path is emptied.</summary>
    internal static void StdioFileClose(CStdioFile* self)
    {
        CloseHandle((IntPtr)(*(int*)((nint)self + 4)));
        *(int*)((nint)self + 4) = -1;
        StringDestruct((ATL.CStringT*)((nint)self + 12));
    }

    /// <summary>The handle of the dialog's child with that id; MFC refuses a missing one.</summary>
    private static int DialogItem(CDataExchange* pDX, int nIDC)
    {
        var dialog = *(int*)((nint)pDX->m_pDlgWnd + 32);
        foreach (var pair in Windows)
        {
            if (pair.Value.Parent == dialog && pair.Value.Id == nIDC)
            {
                return pair.Key;
            }
        }
        throw new CNotSupportedException();
    }

    /// <summary>Attaches the dialog's child with that id to a CWnd that has no window yet.</summary>
    internal static void DDX_Control(CDataExchange* pDX, int nIDC, CWnd* rControl)
    {
        // The handle is only recorded as permanent. MFC also subclasses the control so that its
        // messages reach this object, which does not happen here.
        if (*(int*)((nint)rControl + 32) != 0)
        {
            return;
        }
        var handle = DialogItem(pDX, nIDC);
        *(int*)((nint)rControl + 32) = handle;
        permanentWindows[handle] = (nint)rControl;
    }

    internal static void DDX_Text(CDataExchange* pDX, int nIDC, ATL.CStringT* value)
    {
        var item = Windows[DialogItem(pDX, nIDC)];
        if (pDX->m_bSaveAndValidate != 0)
        {
            fixed (char* text = item.Text)
            {
                StringAssign(value, text);
            }
        }
        else
        {
            item.Text = new string(StringGetString((ATL.CSimpleStringT*)value));
        }
    }

    /// <summary>On saving, a text longer than the limit is refused: a message, then the exchange fails.</summary>
    internal static void DDV_MaxChars(CDataExchange* pDX, ATL.CStringT* value, int nChars)
    {
        // When loading, nothing happens here, while MFC limits the edit control to nChars. On a
        // failed save, the throw comes directly rather than through CDataExchange::Fail, so focus
        // is not moved back to the control.
        if (pDX->m_bSaveAndValidate != 0 && new string(StringGetString((ATL.CSimpleStringT*)value)).Length > nChars)
        {
            MessageBoxes.Add($"Enter no more than {nChars} characters.");
            throw new CUserException();
        }
    }

    private static readonly Dictionary<string, nint> staticRecords = new Dictionary<string, nint>();

    /// <summary>A static record whose first word points to its name, made once a name.</summary>
    internal static void* StaticRecord(string name)
    {
        lock (staticRecords)
        {
            if (!staticRecords.TryGetValue(name, out var record))
            {
                record = (nint)@new(24);
                *(IntPtr*)record = Marshal.StringToHGlobalAnsi(name);
                staticRecords[name] = record;
            }
            return (void*)record;
        }
    }

    internal static CRuntimeClass* DialogRuntimeClass() => (CRuntimeClass*)StaticRecord("CBCGPDialog");

    internal static CRuntimeClass* StdioFileRuntimeClass() => (CRuntimeClass*)StaticRecord("CStdioFile");

    internal static CRuntimeClass* PropertySheetRuntimeClass() => (CRuntimeClass*)StaticRecord("CBCGPPropertySheet");

    internal static CRuntimeClass* PropertyPageRuntimeClass() => (CRuntimeClass*)StaticRecord("CBCGPPropertyPage");

    internal static CRuntimeClass* VisualManager2013RuntimeClass() => (CRuntimeClass*)StaticRecord("CBCGPVisualManager2013");

    // Window objects attached to their handles, and the temporary ones made for other handles.
    internal static readonly Dictionary<int, nint> permanentWindows = new Dictionary<int, nint>();
    /// <summary>
    /// Temporary wrappers stay until the process ends, while MFC deletes its temporary objects at
    /// idle time.
    /// </summary>
    private static readonly Dictionary<int, nint> temporaryObjects = new Dictionary<int, nint>();

    private static void* TemporaryObject(int handle, uint size, int handleOffset)
    {
        if (handle == 0)
        {
            return null;
        }
        if (!temporaryObjects.TryGetValue(handle, out var wrapper))
        {
            wrapper = (nint)@new(size);
            *(int*)(wrapper + handleOffset) = handle;
            temporaryObjects[handle] = wrapper;
        }
        return (void*)wrapper;
    }

    internal static CWnd* WindowFromHandle(HWND__* hWnd) => permanentWindows.TryGetValue((int)hWnd, out var window) ? (CWnd*)window : (CWnd*)TemporaryObject((int)hWnd, 48, 32);

    internal static CGdiObject* GdiObjectFromHandle(int hObject) => (CGdiObject*)TemporaryObject(hObject, 8, 4);

    /// <summary>Selects a bitmap into a device context and answers the one it held.</summary>
    internal static CGdiObject* DcSelectGdiObject(IntPtr hDC, IntPtr hObject)
    {
        // Any object handed in takes the bitmap slot here, whatever its kind. Windows keeps a
        // separate current object for each kind: pen, brush, font, bitmap and region.
        var dc = GdiObjectOf(hDC);
        if (dc == null)
        {
            return null;
        }
        var previous = dc.Bitmap;
        dc.Bitmap = (int)hObject;
        return GdiObjectFromHandle(previous);
    }

    internal static int DcAttach(CDC* self, IntPtr hDC) => GdiObjectAttach((CGdiObject*)self, (void*)hDC);

    internal static int GdiObjectAttach(CGdiObject* self, void* hObject)
    {
        if (hObject == null)
        {
            return 0;
        }
        *(int*)((nint)self + 4) = (int)hObject;
        return 1;
    }

    /// <summary>The first descendant with that id; with bOnlyPerm, only one attached to an object.</summary>
    internal static CWnd* GetDescendantWindow(IntPtr hWnd, int nID, int bOnlyPerm)
    {
        foreach (var pair in Windows)
        {
            if (pair.Value.Parent == (int)hWnd)
            {
                if (pair.Value.Id == nID)
                {
                    if (bOnlyPerm == 0 || permanentWindows.ContainsKey(pair.Key))
                    {
                        return WindowFromHandle((HWND__*)pair.Key);
                    }
                    return null;
                }
                var found = GetDescendantWindow((IntPtr)pair.Key, nID, bOnlyPerm);
                if (found != null)
                {
                    return found;
                }
            }
        }
        return null;
    }

    internal static int WindowShowWindow(CWnd* self, int nCmdShow)
    {
        var window = WindowOf(*(int*)((nint)self + 32));
        var wasVisible = window?.Visible == true;
        if (window != null)
        {
            window.Visible = nCmdShow != 0;
        }
        return wasVisible ? 1 : 0;
    }

    internal static int WindowDestroyWindow(CWnd* self)
    {
        // Only this window's row is removed, so its children stay in the table. No destroy
        // messages are sent, unlike Windows, which destroys the children along with the window.
        var handle = *(int*)((nint)self + 32);
        if (!Windows.Remove(handle))
        {
            return 0;
        }
        permanentWindows.Remove(handle);
        *(int*)((nint)self + 32) = 0;
        return 1;
    }

    /// <summary>The default close: the window is destroyed.</summary>
    internal static void WindowOnClose(CWnd* self) => WindowDestroyWindow(self);

    internal static void dpc(CWnd* self)
    {
    }

    internal static void WindowMoveWindow(CWnd* self, int x, int y, int nWidth, int nHeight, int bRepaint)
    {
        MoveWindow(*(HWND__**)((nint)self + 32), x, y, nWidth, nHeight, bRepaint);
    }

    /// <summary>Creates the dialog's window under its parent; the window keeps the template id as its id.</summary>
    internal static int DialogCreate(CDialog* self, ushort nIDTemplate, CWnd* pParentWnd)
    {
        // This always answers 1 and makes a bare window. No template is loaded, no controls are
        // created and no WM_INITDIALOG is sent.
        var handle = NewWindow(pParentWnd == null ? 0 : *(int*)((nint)pParentWnd + 32), nIDTemplate);
        *(int*)((nint)self + 32) = handle;
        permanentWindows[handle] = (nint)self;
        return 1;
    }
}
