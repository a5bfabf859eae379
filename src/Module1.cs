/*
 * Thin helpers for MFC- and COM-based dialogs, most of them reaching object fields at fixed byte
 * offsets rather than through named members. Window wrappers read the native handle stored 32
 * bytes into a CWnd and forward to Win32 calls. List helpers treat a list as head at +4, tail at
 * +8, count at +12, free list at +16 and block chain at +20. The serialize helpers move arrays of
 * 4-byte elements through a CArchive in the direction set by the archive's mode flag. The string
 * wrappers share a reference-counted 12-byte block, and several dialog handlers reset, toggle or
 * tear down state held inside CDlgMain.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;

internal unsafe static partial class Module1
{
  internal static int CopyFile(char* lpExistingFileName, char* lpNewFileName, int bFailIfExists)
  {
    return CopyFileW(lpExistingFileName, lpNewFileName, bFailIfExists);
  }

  internal static CRuntimeClass* IniFileGetRuntimeClass()
  {
    return StdioFileRuntimeClass();
  }

  internal static void IniFileClose(CIniFile* self)
  {
    // Sections are released before the file is closed. Only when the int at offset 4 differs from
    // -1 does the stdio close run.
    IniFileClear(self);
    if (*(int*)((nint)self + 4) != -1)
    {
      StdioFileClose((CStdioFile*)(self));
    }
  }

  internal static void IniFileClear(CIniFile* self)
  {
    // The section list sits at offset 44 of the object, so its head node is read at 48. Each node
    // holds its next link at offset 0 and a section pointer 8 bytes in.
    __POSITION* pos = *(__POSITION**)((nint)self + 48);

    if (pos != null)
    {
      do
      {
        __POSITION* current = pos;
        pos = *(__POSITION**)pos;
        // The next link is read first. The section at node+8 is then destructed and freed, and
        // null entries are skipped.
        CIniFile.CIniSection* section = *(CIniFile.CIniSection**)((nint)current + 8);

        if (section != null)
        {
          IniSectionDestruct(section);
          delete(section);
        }
      }
      while (pos != null);
    }

    // This second pass walks the same list at offset 44, then zeroes count, free list, tail and
    // head so the list reads as empty.
    IniSectionList.CNode* node = *(IniSectionList.CNode**)((nint)self + 44 + 4);

    if (node != null)
    {
      do
      {
        node = *(IniSectionList.CNode**)node;
      }
      while (node != null);
    }

    *(int*)((nint)self + 44 + 12) = 0;
    *(int*)((nint)self + 44 + 16) = 0;
    *(int*)((nint)self + 44 + 8) = 0;
    *(int*)((nint)self + 44 + 4) = 0;
    // The block chain holding the nodes is freed only after the pointers are cleared, and its slot
    // is zeroed so the list can be reused.
    PlexFreeDataChain(*(int*)((nint)self + 44 + 20));
    *(int*)((nint)self + 44 + 20) = 0;
  }

  internal static void SerializeIniKeyElements(CArchive* ar, CIniFile.CIniSection.CIniKey** pElements, int nCount)
  {
    // A null array is accepted only when nCount is zero. Otherwise an invalid-argument exception
    // is raised before any transfer.
    if (nCount != 0 && pElements == null)
    {
      AfxThrowInvalidArgException();
    }

    uint remaining = (uint)nCount;
    CIniFile.CIniSection.CIniKey** current = pElements;

    // Bit 0 of the int at archive offset 24 picks the direction: clear means store (write), set
    // means load (read).
    if ((*(int*)((nint)ar + 24) & 1) == 0)
    {
      while (remaining > 0u)
      {
        // A chunk holds at most 536870911 elements, so chunk*4 is at most 2147483644 bytes and
        // stays below int.MaxValue. For example, nCount 3 gives one chunk of 12 bytes.
        uint chunk = remaining < 536870911u ? remaining : 536870911u;
        ArchiveWrite(ar, current, chunk * 4u);
        remaining -= chunk;
        current += chunk;
      }
    }
    else
    {
      while (remaining > 0u)
      {
        uint chunk = remaining < 536870911u ? remaining : 536870911u;
        uint bytes = chunk * 4u;
        // A short read raises an archive exception with cause 3. The loop stops there rather than
        // advancing past data it did not get.
        if (ArchiveRead(ar, current, bytes) != bytes)
        {
          AfxThrowArchiveException(3, 0);
          break;
        }
        remaining -= chunk;
        current += chunk;
      }
    }
  }

  internal static void ObjectSerialize(CObject* self, CArchive* ar)
  {
  }

  internal static void ObjectAssertValid(CObject* self)
  {
  }

  internal static void ObjectDump(CObject* self, CDumpContext* dc)
  {
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool StringEquals(ATL.CStringT* str1, char* psz2)
  {
    // A zero result from StringCompare means equal. The bool is marshaled as a single byte.
    return StringCompare(str1, psz2) == 0;
  }

  internal static void* ObjectNew(uint nSize)
  {
    return @new(nSize);
  }

  internal static void ObjectDelete(void* p)
  {
    delete(p);
  }

  internal static CRuntimeClass* DlgFilterGetRuntimeClass()
  {
    return DialogRuntimeClass();
  }

  internal static void ReportCtrlEXDestruct(CBCGPReportCtrlEX* self)
  {
    ReportCtrlDestruct((CBCGPReportCtrl*)(self));
  }

  internal static void DateTimeCtrlExDestruct(CBCGPDateTimeCtrlEx* self)
  {
    DateTimeCtrlDestruct((CBCGPDateTimeCtrl*)(self));
  }

  internal static void DlgFilterDoDataExchange(CDlgFilter* self, CDataExchange* pDX)
  {
    // Each call links the dialog control with the given ID to the CWnd object embedded at that
    // offset, so these offsets must match the class layout.
    DDX_Control(pDX, 1008, (CWnd*)((nint)(self) + 7240));
    DDX_Control(pDX, 1009, (CWnd*)((nint)(self) + 8584));
    DDX_Control(pDX, 1006, (CWnd*)((nint)(self) + 9928));
    DDX_Control(pDX, 1007, (CWnd*)((nint)(self) + 10620));
    DDX_Control(pDX, 1005, (CWnd*)((nint)(self) + 11312));
    DDX_Control(pDX, 1013, (CWnd*)((nint)(self) + 12024));
    DDX_Control(pDX, 1014, (CWnd*)((nint)(self) + 13896));
  }

  internal static AFX_MSGMAP* DlgFilterGetMessageMap(CDlgFilter* self)
  {
    return DlgFilterGetThisMessageMap();
  }

  internal static void GridItemSelectionDestruct(CBCGPGridItemSelection* self)
  {
    GridCheckItemDestruct((CBCGPGridCheckItem*)(self));
  }

  internal static int DlgFilterShowMessage(CDlgFilter* self, uint wp, int lp)
  {
    // Shows the string held at offset 672 in a message box and returns 0 as the message result.
    AfxMessageBox(StringGetString((ATL.CSimpleStringT*)((nint)self + 672)), 0u, 0u);
    return 0;
  }

  internal static void DlgFilterOnTimer(CDlgFilter* self, uint nIDEvent)
  {
    // The timer is killed before EndDialog, so the dialog closes on the first tick.
    KillTimer(*(HWND__**)((nint)self + 32), nIDEvent);
    DialogEndDialog((CBCGPDialog*)(self));
  }

  internal static __POSITION* ListGetHeadPosition(ab* self)
  {
    // Returns the head link at offset 4, which is null for an empty list.
    return *(__POSITION**)((nint)self + 4);
  }

  internal static void SerializeDCSettingsElements(CArchive* ar, stDCSettings** pElements, int nCount)
  {
    if (nCount != 0 && pElements == null)
    {
      AfxThrowInvalidArgException();
    }

    uint remaining = (uint)nCount;
    stDCSettings** current = pElements;

    // Same chunked store-or-load scheme as SerializeIniKeyElements, applied to stDCSettings
    // pointers.
    if ((*(int*)((nint)ar + 24) & 1) == 0)
    {
      while (remaining > 0u)
      {
        uint chunk = remaining < 536870911u ? remaining : 536870911u;
        ArchiveWrite(ar, current, chunk * 4u);
        remaining -= chunk;
        current += chunk;
      }
    }
    else
    {
      while (remaining > 0u)
      {
        uint chunk = remaining < 536870911u ? remaining : 536870911u;
        uint bytes = chunk * 4u;
        if (ArchiveRead(ar, current, bytes) != bytes)
        {
          AfxThrowArchiveException(3, 0);
          break;
        }
        remaining -= chunk;
        current += chunk;
      }
    }
  }

  internal static void SerializeIniSectionElements(CArchive* ar, CIniFile.CIniSection** pElements, int nCount)
  {
    if (nCount != 0 && pElements == null)
    {
      AfxThrowInvalidArgException();
    }

    uint remaining = (uint)nCount;
    CIniFile.CIniSection** current = pElements;

    // Same chunked scheme again, here for section pointers.
    if ((*(int*)((nint)ar + 24) & 1) == 0)
    {
      while (remaining > 0u)
      {
        uint chunk = remaining < 536870911u ? remaining : 536870911u;
        ArchiveWrite(ar, current, chunk * 4u);
        remaining -= chunk;
        current += chunk;
      }
    }
    else
    {
      while (remaining > 0u)
      {
        uint chunk = remaining < 536870911u ? remaining : 536870911u;
        uint bytes = chunk * 4u;
        if (ArchiveRead(ar, current, bytes) != bytes)
        {
          AfxThrowArchiveException(3, 0);
          break;
        }
        remaining -= chunk;
        current += chunk;
      }
    }
  }

  internal static void FileSetFilePath(CFile* self, char* lpszNewName)
  {
    // A null name raises an invalid-argument exception. Otherwise the path string at offset 12 is
    // replaced.
    if (lpszNewName != null)
    {
      StringAssign((ATL.CStringT*)((nint)self + 12), lpszNewName);
    }
    else
    {
      AfxThrowInvalidArgException();
    }
  }

  internal static int btc(CBCGPReportCtrlEX* self)
  {
    return 1;
  }

  internal static void WindowEnable(CWnd* self)
  {
    EnableWindow(*(HWND__**)((nint)self + 32), 1);
  }

  internal static void WindowDisable(CWnd* self)
  {
    EnableWindow(*(HWND__**)((nint)self + 32), 0);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool DateTimeLess(ATL.COleDateTime* self, ATL.COleDateTime* date)
  {
    // Values are compared only when both status ints at offset 8 are zero. If either is non-zero,
    // the result is false.
    if ((*(int*)((nint)self + 8) == 0) && (*(int*)((nint)date + 8) == 0))
    {
      double left = *(double*)self;
      double right = *(double*)date;
      double whole;

      // The threshold is half a second expressed in days (0.5/86400). Values at or below it are
      // mirrored around their ceiling so ordering follows time. For example, -1.25 has ceil -1 and
      // becomes -1-(-0.25) = -0.75, while -1.5 becomes -0.5, so -1.25 sorts before -1.5.
      if (!(left > -5.787037037037037e-06))
      {
        whole = ceil(left);
        left = whole - (left - whole);
      }

      if (!(right > -5.787037037037037e-06))
      {
        whole = ceil(right);
        right = whole - (right - whole);
      }

      return left < right;
    }
    return false;
  }

  internal static int GetObject(void* h, int c, void* pv)
  {
    return GetObjectW(h, c, pv);
  }

  internal static void WindowGetClientRect(CWnd* self, tagRECT* lpRect)
  {
    GetClientRect(*(HWND__**)((nint)self + 32), lpRect);
  }

  internal static HWND__* WindowGetSafeHwnd(CWnd* self)
  {
    // Null-safe: a null wrapper yields a null handle instead of a read at offset 32.
    return self == null ? null : *(HWND__**)((nint)self + 32);
  }

  internal static int WindowPostMessage(CWnd* self, uint message, uint wParam, int lParam)
  {
    return PostMessageW(*(HWND__**)((nint)self + 32), message, wParam, lParam);
  }

  internal static int RectHeight(CRect* self)
  {
    // Rect fields are left, top, right and bottom at offsets 0, 4, 8 and 12. For example, top 20
    // and bottom 70 give a height of 50.
    return *(int*)((nint)self + 12) - *(int*)((nint)self + 4);
  }

  internal static CRect* RectConstruct(CRect* c, int l, int t, int r, int b)
  {
    *(int*)c = l;
    *(int*)((nint)c + 4) = t;
    *(int*)((nint)c + 8) = r;
    *(int*)((nint)c + 12) = b;
    return c;
  }

  internal static void WindowMoveWindow(CWnd* self, tagRECT* lpRect, int bRepaint)
  {
    // Converts edges to position and size. For example, rect (10,20,110,70) moves the window to x
    // 10, y 20 with width 100 and height 50.
    int left = *(int*)lpRect;
    int top = *(int*)((nint)lpRect + 4);

    WindowMoveWindow(self, left, top, *(int*)((nint)lpRect + 8) - left, *(int*)((nint)lpRect + 12) - top, bRepaint);
  }

  internal static void WindowGetWindowRect(CWnd* self, tagRECT* lpRect)
  {
    GetWindowRect(*(HWND__**)((nint)self + 32), lpRect);
  }

  internal static CRect* RectConstruct(CRect* self)
  {
    *(int*)self = 0;
    *(int*)((nint)self + 4) = 0;
    *(int*)((nint)self + 8) = 0;
    *(int*)((nint)self + 12) = 0;
    return self;
  }

  internal static int ComboBoxSetCurSel(CComboBox* self, int nSelect)
  {
    // Sends message 334 with the index as wParam and returns SendMessageW's result unchanged.
    return SendMessageW(*(HWND__**)((nint)self + 32), 334u, (uint)nSelect, 0);
  }

  internal static int ComboBoxSelectString(CComboBox* self, int nStartAfter, char* lpszString)
  {
    return SendMessageW(*(HWND__**)((nint)self + 32), 333u, (uint)nStartAfter, (int)lpszString);
  }

  internal static void DateTimeCtrlExInitState(CBCGPDateTimeCtrlEx* self)
  {
    // The first argument ORs five global flag values. The second adds four more globals to the
    // same five, so every bit in the first also appears in the second.
    int flags = *bop | *bos | *bou | *boo | *bot;

    DateTimeCtrlSetState((CBCGPDateTimeCtrl*)self, (uint)flags, (uint)(*bov | *bor | *boq | flags | *bow));
  }

  internal static void* GdiObjectGetSafeHandle(CGdiObject* self)
  {
    // Null-safe: the GDI handle is read from offset 4 only for a non-null object.
    return self == null ? null : *(void**)((nint)self + 4);
  }

  internal static void WindowSetFont(CWnd* self, CFont* pFont, int bRedraw)
  {
    void* fontHandle;

    // A null font sends a null handle. bRedraw travels as lParam of message 48.
    if (pFont == null)
    {
      fontHandle = null;
    }
    else
    {
      fontHandle = *(void**)((nint)pFont + 4);
    }

    SendMessageW(*(HWND__**)((nint)self + 32), 48u, (uint)fontHandle, bRedraw);
  }

  internal static ATL.CStringT* StringListGetHead(StringList* self)
  {
    // The head node pointer is at offset 4. An empty list raises an invalid-argument exception
    // instead of returning, and the string element lies 8 bytes into the node.
    uint data = *(uint*)((nint)self + 4);
    if (data == 0u)
    {
      AfxThrowInvalidArgException();
    }
    return (ATL.CStringT*)(data + 8u);
  }

  internal static void OleVariantDestruct(COleVariant* self)
  {
    VariantClear((tagVARIANT*)(self));
  }

  internal static _variant_t* VariantConstruct(_variant_t* self, tagVARIANT* varSrc)
  {
    int hr;

    // VariantInit runs first so VariantCopy works on an initialized destination. A negative
    // HRESULT is raised through _com_issue_error.
    VariantInit((tagVARIANT*)(self));
    hr = VariantCopy((tagVARIANT*)(self), varSrc);
    if (hr < 0)
    {
      _com_issue_error(hr);
    }
    return self;
  }

  internal static _variant_t* VariantConstruct(_variant_t* self, char* pSrc)
  {
    *(short*)self = 8;
    char* value = SysAllocString(pSrc);

    *(char**)((nint)self + 8) = value;

    if ((value == null) && (pSrc != null))
    {
      _com_issue_error(-2147024882);
    }
    return self;
  }

  internal static void VariantDestruct(_variant_t* self)
  {
    VariantClear((tagVARIANT*)(self));
  }

  internal static int WindowSendMessage(CWnd* self, uint message, uint wParam, int lParam)
  {
    return SendMessageW(*(HWND__**)((nint)self + 32), message, wParam, lParam);
  }

  [SecuritySafeCritical]
  internal static CSQLShell SQLShellRootMember(SQLShellRoot* self)
  {
    // The root's first int holds a GCHandle value, and converting it back yields the managed
    // CSQLShell. SQLShellRootValue reads it the same way.
    GCHandle handle = (GCHandle)new IntPtr(*(int*)self);
    return (CSQLShell)handle.Target;
  }

  [DebuggerStepThrough]
  [SecurityCritical]
  internal static void SQLShellRootDestruct(SQLShellRoot* self)
  {
    // The handle is freed and the slot zeroed, so the root no longer holds the released handle
    // value.
    GCHandle handle = (GCHandle)new IntPtr(*(int*)self);
    handle.Free();
    *(int*)self = 0;
  }

  [SecuritySafeCritical]
  internal static CSQLShell SQLShellRootValue(SQLShellRoot* self)
  {
    GCHandle handle = (GCHandle)new IntPtr(*(int*)self);
    return (CSQLShell)handle.Target;
  }

  internal static void WindowDoDataExchange(CWnd* self, CDataExchange* pDX)
  {
  }

  internal static void IntListRemoveAll(IntList* self)
  {
    // Walks the node links from the head, then clears the list with the same reset as the other
    // list helpers.
    IntList.CNode* node = *(IntList.CNode**)((nint)self + 4);

    if (node != null)
    {
      do
      {
        node = *(IntList.CNode**)node;
      }
      while (node != null);
    }

    *(int*)((nint)self + 12) = 0;
    *(int*)((nint)self + 16) = 0;
    *(int*)((nint)self + 8) = 0;
    *(int*)((nint)self + 4) = 0;
    PlexFreeDataChain(*(int*)((nint)self + 20));
    *(int*)((nint)self + 20) = 0;
  }

  internal static void SerializeIntElements(CArchive* ar, int* pElements, int nCount)
  {
    if (nCount != 0 && pElements == null)
    {
      AfxThrowInvalidArgException();
    }

    uint remaining = (uint)nCount;
    int* current = pElements;

    // Same chunked scheme as the pointer serializers; ints are also 4 bytes, so the byte math is
    // identical.
    if ((*(int*)((nint)ar + 24) & 1) == 0)
    {
      while (remaining > 0u)
      {
        uint chunk = remaining < 536870911u ? remaining : 536870911u;
        ArchiveWrite(ar, current, chunk * 4u);
        remaining -= chunk;
        current += chunk;
      }
    }
    else
    {
      while (remaining > 0u)
      {
        uint chunk = remaining < 536870911u ? remaining : 536870911u;
        uint bytes = chunk * 4u;
        if (ArchiveRead(ar, current, bytes) != bytes)
        {
          AfxThrowArchiveException(3, 0);
          break;
        }
        remaining -= chunk;
        current += chunk;
      }
    }
  }

  internal static ATL.COleDateTime* DateTimeConstruct(ATL.COleDateTime* self)
  {
    *(double*)self = 0d;
    *(int*)((nint)self + 8) = 0;
    return self;
  }

  internal static _bstr_t* BstrConstruct(_bstr_t* self, sbyte* s)
  {
    // The 12-byte block holds the wide string at 0, the narrow string at 4 and a reference count
    // at 8 that starts at 1.
    _bstr_t.Data_t* data = (_bstr_t.Data_t*)@new(12u);
    bool constructed = false;

    try
    {
      if (data != null)
      {
        *(int*)((nint)data + 4) = 0;
        *(int*)((nint)data + 8) = 1;
        *(char**)data = ConvertStringToBSTR(s);
      }
      constructed = true;
    }
    finally
    {
      // If ConvertStringToBSTR throws, constructed stays false and the block is deleted. A failed
      // allocation is stored as null and then reported through _com_issue_error.
      if (!constructed)
      {
        delete(data);
      }
    }

    *(_bstr_t.Data_t**)self = data;
    if (data == null)
    {
      _com_issue_error(-2147024882);
    }
    return self;
  }

  internal static _bstr_t* BstrConstruct(_bstr_t* self, char* s)
  {
    _bstr_t.Data_t* data = (_bstr_t.Data_t*)@new(12u);
    bool constructed = false;

    try
    {
      if (data != null)
      {
        *(int*)((nint)data + 4) = 0;
        *(int*)((nint)data + 8) = 1;
        char* value = SysAllocString(s);
        *(char**)data = value;
        // A null result for a non-null source throws inside the try, so the finally frees the
        // block before the error propagates.
        if (value == null && s != null)
        {
          _com_issue_error(-2147024882);
        }
      }
      constructed = true;
    }
    finally
    {
      if (!constructed)
      {
        delete(data);
      }
    }

    *(_bstr_t.Data_t**)self = data;
    if (data == null)
    {
      _com_issue_error(-2147024882);
    }
    return self;
  }

  internal static _bstr_t* BstrAppend(_bstr_t* self, _bstr_t* s)
  {
    _bstr_t.Data_t* combined = null;
    _bstr_t.Data_t* allocated = (_bstr_t.Data_t*)@new(12u);
    bool constructed = false;

    try
    {
      if (allocated != null)
      {
        // BstrDataConstruct builds a new block from both operands. combined stays null if the
        // allocation failed, which triggers the error below.
        combined = BstrDataConstruct(allocated, self, s);
      }
      constructed = true;
    }
    finally
    {
      if (!constructed)
      {
        delete(allocated);
      }
    }

    if (combined == null)
    {
      _com_issue_error(-2147024882);
    }

    // The old block is released only after the combined one exists, so self keeps its previous
    // string if construction throws.
    _bstr_t.Data_t* previous = *(_bstr_t.Data_t**)self;
    if (previous != null)
    {
      BstrDataRelease(previous);
      *(int*)self = 0;
    }
    *(_bstr_t.Data_t**)self = combined;
    return self;
  }

  internal static uint BstrDataRelease(_bstr_t.Data_t* self)
  {
    // The decrement is atomic, and only the release that brings the count to zero frees both
    // strings and the block. With two owners, the first call returns 1 and the second returns 0
    // and frees.
    uint count = (uint)InterlockedDecrement((int*)((nint)self + 8));

    if (count == 0u && self != null)
    {
      char* wide = *(char**)self;
      if (wide != null)
      {
        SysFreeString(wide);
      }

      sbyte* narrow = *(sbyte**)((nint)self + 4);
      if (narrow != null)
      {
        DeleteNarrowString(narrow);
      }

      delete(self);
    }
    return count;
  }

  internal static void BstrFree(_bstr_t* self)
  {
    // Drops this wrapper's reference and nulls the pointer, so a second call does nothing.
    _bstr_t.Data_t* data = *(_bstr_t.Data_t**)self;
    if (data != null)
    {
      BstrDataRelease(data);
      *(int*)self = 0;
    }
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool StringEquals(ATL.CStringT* str1, ATL.CStringT* str2)
  {
    // Compares str1 against str2's raw buffer.
    return StringCompare(str1, StringGetString((ATL.CSimpleStringT*)str2)) == 0;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool StringNotEquals(ATL.CStringT* str1, char* psz2)
  {
    return StringCompare(str1, psz2) != 0;
  }

  internal static ATL.CStringT* StringListGetNext(StringList* self, __POSITION** rPosition)
  {
    // A position is a node pointer. The call advances it to the next link at offset 0 and returns
    // the element 8 bytes in. The caller must pass a non-null position, and the position becomes
    // null after the tail.
    StringList.CNode* node = (StringList.CNode*)*rPosition;
    *rPosition = *(__POSITION**)node;
    return (ATL.CStringT*)((nint)node + 8);
  }

  internal static __POSITION* StringListGetHeadPosition(StringList* self)
  {
    return *(__POSITION**)((nint)self + 4);
  }

  internal static int StringListGetCount(StringList* self)
  {
    return *(int*)((nint)self + 12);
  }

  internal static void StringListRemoveAll(StringList* self)
  {
    StringList.CNode* node = *(StringList.CNode**)((nint)self + 4);

    if (node != null)
    {
      do
      {
        // Each string element is destructed while its node is still reachable. The nodes' memory
        // goes away with the block chain freed below.
        StringDestruct((ATL.CStringT*)((nint)node + 8));
        node = *(StringList.CNode**)node;
      }
      while (node != null);
    }

    *(int*)((nint)self + 12) = 0;
    *(int*)((nint)self + 16) = 0;
    *(int*)((nint)self + 8) = 0;
    *(int*)((nint)self + 4) = 0;
    PlexFreeDataChain(*(int*)((nint)self + 20));
    *(int*)((nint)self + 20) = 0;
  }

  internal static void ThrowOleError(int hr)
  {
    // -2147024882 becomes a memory exception. Every other HRESULT goes to AfxThrowOleException.
    if (hr == -2147024882)
    {
      AfxThrowMemoryException();
    }
    AfxThrowOleException(hr);
  }

  internal static CRuntimeClass* DlgGridToolBarGetRuntimeClass()
  {
    return DialogRuntimeClass();
  }

  internal static void DlgGridToolBarDoDataExchange(CDlgGridToolBar* self, CDataExchange* pDX)
  {
    DDX_Control(pDX, 1005, (CWnd*)((nint)(self) + 480));
  }

  internal static AFX_MSGMAP* DlgGridToolBarGetMessageMap(CDlgGridToolBar* self)
  {
    return DlgGridToolBarGetThisMessageMap();
  }

  internal static void DlgGridToolBarOnSize(CDlgGridToolBar* self, uint nType, int cx, int cy)
  {
    // Base sizing runs first. The child at +480 is then stretched from the origin to cx by cy, but
    // only when its handle at +32 is non-zero, so calls before the control exists move nothing.
    DialogOnSize((CBCGPDialog*)(self), nType, cx, cy);

    CWnd* grid = (CWnd*)((nint)self + 480);

    if (grid != null && *(int*)((nint)grid + 32) != 0)
    {
      WindowMoveWindow(grid, 0, 0, cx, cy, 1);
    }
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool ShowHideSeriesIsEmpty(ST_ShowHideSeries* self)
  {
    // Returns true only when all eight leading bytes are zero. The first non-zero byte returns
    // false.
    byte* flags = (byte*)self;

    if (flags[0] != 0)
    {
      return false;
    }
    if (flags[1] != 0)
    {
      return false;
    }
    if (flags[2] != 0)
    {
      return false;
    }
    if (flags[3] != 0)
    {
      return false;
    }
    if (flags[4] != 0)
    {
      return false;
    }
    if (flags[5] != 0)
    {
      return false;
    }
    if (flags[6] != 0)
    {
      return false;
    }
    return flags[7] == 0;
  }

  internal static void NorraLioAppClearSeriesColors(CNorraLioApp* self)
  {
    // Two lists are emptied: series at +804 and colors at +832. NorraLioAppGetSeriesColor pairs
    // them by position, so they must keep equal length and order.
    ChartSeriesList.CNode* pos = *(ChartSeriesList.CNode**)((nint)self + 804 + 4);

    if (pos != null)
    {
      do
      {
        pos = *(ChartSeriesList.CNode**)pos;
      }
      while (pos != null);
    }

    *(int*)((nint)self + 804 + 12) = 0;
    *(int*)((nint)self + 804 + 16) = 0;
    *(int*)((nint)self + 804 + 8) = 0;
    *(int*)((nint)self + 804 + 4) = 0;
    PlexFreeDataChain(*(int*)((nint)self + 804 + 20));
    *(int*)((nint)self + 804 + 20) = 0;

    ColorList.CNode* pos2 = *(ColorList.CNode**)((nint)self + 832 + 4);

    if (pos2 != null)
    {
      do
      {
        pos2 = *(ColorList.CNode**)pos2;
      }
      while (pos2 != null);
    }

    *(int*)((nint)self + 832 + 12) = 0;
    *(int*)((nint)self + 832 + 16) = 0;
    *(int*)((nint)self + 832 + 8) = 0;
    *(int*)((nint)self + 832 + 4) = 0;
    PlexFreeDataChain(*(int*)((nint)self + 832 + 20));
    *(int*)((nint)self + 832 + 20) = 0;
  }

  internal static uint NorraLioAppGetSeriesColor(CNorraLioApp* self, CBCGPChartSeries* pSeries)
  {
    // Heads sit at 808 (series) and 836 (colors), and both walks advance in step, so the n-th
    // series maps to the n-th color read 8 bytes into its node. For example, series A, B with
    // colors 10, 20 give 20 for B. When no series matches, the result is 255.
    __POSITION* pos = *(__POSITION**)((nint)self + 808);
    __POSITION* seriesValues = *(__POSITION**)((nint)self + 836);

    if (pos != null)
    {
      do
      {
        ChartSeriesList.CNode* seriesNode = (ChartSeriesList.CNode*)pos;
        pos = *(__POSITION**)pos;
        __POSITION* valueNode = seriesValues;
        seriesValues = *(__POSITION**)seriesValues;
        uint value = *(uint*)((nint)valueNode + 8);
        if (pSeries == *(CBCGPChartSeries**)((nint)seriesNode + 8))
        {
          return value;
        }
      }
      while (pos != null);
    }
    return 255u;
  }

  internal static CRuntimeClass* DlgMainGetRuntimeClass()
  {
    return DialogRuntimeClass();
  }

  internal static void ChartCtrlExDestruct(CBCGPChartCtrlEx* self)
  {
    ChartCtrlDestruct((CBCGPChartCtrl*)(self));
  }

  internal static void DlgMainDoDataExchange(CDlgMain* self, CDataExchange* pDX)
  {
    // Binds 23 control IDs to CWnd members embedded across CDlgMain. Later code reads handles from
    // inside some of these members.
    DDX_Control(pDX, 1006, (CWnd*)((nint)(self) + 480));
    DDX_Control(pDX, 1007, (CWnd*)((nint)(self) + 596));
    DDX_Control(pDX, 1008, (CWnd*)((nint)(self) + 716));
    DDX_Control(pDX, 1010, (CWnd*)((nint)(self) + 22816));
    DDX_Control(pDX, 1011, (CWnd*)((nint)(self) + 22952));
    DDX_Control(pDX, 1012, (CWnd*)((nint)(self) + 23068));
    DDX_Control(pDX, 1009, (CWnd*)((nint)(self) + 30560));
    DDX_Control(pDX, 1001, (CWnd*)((nint)(self) + 32788));
    DDX_Control(pDX, 1002, (CWnd*)((nint)(self) + 32904));
    DDX_Control(pDX, 1004, (CWnd*)((nint)(self) + 41328));
    DDX_Control(pDX, 1003, (CWnd*)((nint)(self) + 43280));
    DDX_Control(pDX, 1017, (CWnd*)((nint)(self) + 45232));
    DDX_Control(pDX, 1018, (CWnd*)((nint)(self) + 47184));
    DDX_Control(pDX, 1019, (CWnd*)((nint)(self) + 49136));
    DDX_Control(pDX, 1020, (CWnd*)((nint)(self) + 51088));
    DDX_Control(pDX, 1021, (CWnd*)((nint)(self) + 53040));
    DDX_Control(pDX, 1022, (CWnd*)((nint)(self) + 54992));
    DDX_Control(pDX, 1023, (CWnd*)((nint)(self) + 56944));
    DDX_Control(pDX, 1024, (CWnd*)((nint)(self) + 58896));
    DDX_Control(pDX, 1025, (CWnd*)((nint)(self) + 60852));
    DDX_Control(pDX, 1026, (CWnd*)((nint)(self) + 60988));
    DDX_Control(pDX, 1027, (CWnd*)((nint)(self) + 61124));
    DDX_Control(pDX, 1032, (CWnd*)((nint)(self) + 61320));
  }

  internal static AFX_MSGMAP* DlgMainGetMessageMap(CDlgMain* self)
  {
    return DlgMainGetThisMessageMap();
  }

  internal static void bxc(CDlgMain* self)
  {
  }

  internal static int bxg(CDlgMain* self, uint wp, int lp)
  {
    return 1;
  }

  /// <summary>
  /// Sets the doubles at 21680 and 21688 to -1 and 0, empties the pointer list at 21624, sets the
  /// int at 61240 to -1 and returns 0 as the message result.
  /// </summary>
  internal static int DlgMainResetData(CDlgMain* self, uint c, int h)
  {
    *(double*)((nint)(self) + 21680) = -1d;
    *(double*)((nint)(self) + 21688) = 0d;
    PointerListRemoveAll((PointerList*)((nint)(self) + 21624));
    *(int*)((nint)(self) + 61240) = -1;
    return 0;
  }

  internal static void DlgMainExitProcess(CDlgMain* self)
  {
    // Calls TerminateProcess on the current process up to 101 times, sleeping one second between
    // calls. DestroyWindow is reached only if the loop finishes.
    uint attempts = 101u;
    do
    {
      TerminateProcess(GetCurrentProcess(), 0u);
      Sleep(1000u);
      attempts -= 1u;
    }
    while (attempts > 0u);
    WindowDestroyWindow((CWnd*)(self));
  }

  internal static void DlgMainToggleView(CDlgMain* self)
  {
    // All four child windows get command 0 first, each only when its handle at +32 is non-zero.
    CWnd* pWnd1 = (CWnd*)((nint)(self) + 3208);

    if (pWnd1 != null && *(int*)((nint)(pWnd1) + 32) != 0)
    {
      WindowShowWindow(pWnd1, 0);
    }

    CWnd* pWnd2 = (CWnd*)((nint)(self) + 3472);

    if (pWnd2 != null && *(int*)((nint)(pWnd2) + 32) != 0)
    {
      WindowShowWindow(pWnd2, 0);
    }

    CWnd* pWnd3 = (CWnd*)((nint)(self) + 15632);

    if (pWnd3 != null && *(int*)((nint)(pWnd3) + 32) != 0)
    {
      WindowShowWindow(pWnd3, 0);
    }

    CWnd* pWnd4 = (CWnd*)((nint)(self) + 23184);

    if (pWnd4 != null && *(int*)((nint)(pWnd4) + 32) != 0)
    {
      WindowShowWindow(pWnd4, 0);
    }

    // The byte at 29168 flips between 0 and 1. A new value of 1 gives windows two and three
    // command 5 while window one again gets 0. A new value of 0 gives window four command 5.
    byte tmp = (byte)((*(byte*)((nint)(self) + 29168) == 0) ? 1 : 0);
    *(byte*)((nint)(self) + 29168) = tmp;

    if (tmp != 0)
    {
      if (pWnd1 != null && *(int*)((nint)(pWnd1) + 32) != 0)
      {
        WindowShowWindow(pWnd1, 0);
      }

      if (pWnd2 != null && *(int*)((nint)(pWnd2) + 32) != 0)
      {
        WindowShowWindow(pWnd2, 5);
      }

      if (pWnd3 != null && *(int*)((nint)(pWnd3) + 32) != 0)
      {
        WindowShowWindow(pWnd3, 5);
      }
    }
    else if (pWnd4 != null && *(int*)((nint)(pWnd4) + 32) != 0)
    {
      WindowShowWindow(pWnd4, 5);
    }
  }

  internal static void bxo(CDlgMain* self)
  {
  }

  internal static void bxp(CDlgMain* self)
  {
  }

  internal static void DlgMainResetDataIndex(CDlgMain* self, tagNMHDR* pNMHDR, int* pResult)
  {
    // Resets the global index to -1 and sends message 1024 to the handle at 32936. That address is
    // offset 32 of the control at 32904, which is bound to ID 1002. The notification result is set
    // to 0.
    gm_nDataindex = -1d;
    SendMessageW(*(HWND__**)((nint)(self) + 32936), 1024u, 0u, 0);
    *pResult = 0;
  }

  internal static void byk(CDlgMain* self)
  {
  }

  internal static void byl(CDlgMain* self)
  {
  }

  internal static void bym(CDlgMain* self)
  {
  }

  internal static void byn(CDlgMain* self)
  {
  }

  internal static void byo(CDlgMain* self)
  {
  }

  internal static void byp(CDlgMain* self)
  {
  }

  internal static void byq(CDlgMain* self)
  {
  }

  internal static void byr(CDlgMain* self)
  {
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool StringNotEquals(ATL.CStringT* str1, ATL.CStringT* str2)
  {
    return StringCompare(str1, StringGetString((ATL.CSimpleStringT*)str2)) != 0;
  }

  internal static __POSITION* IntListGetHeadPosition(IntList* self)
  {
    return *(__POSITION**)((nint)self + 4);
  }

  internal static int* IntListGetNext(IntList* self, __POSITION** rPosition)
  {
    // Same stepping as StringListGetNext: the position moves to the next link, and the int is
    // returned from 8 bytes into the node.
    IntList.CNode* node = (IntList.CNode*)*rPosition;
    *rPosition = *(__POSITION**)node;
    return (int*)((nint)node + 8);
  }

  internal static void SerializeTilesElements(CArchive* ar, CBCGPWinUITiles** pElements, int nCount)
  {
    if (nCount != 0 && pElements == null)
    {
      AfxThrowInvalidArgException();
    }

    uint remaining = (uint)nCount;
    CBCGPWinUITiles** current = pElements;

    // Same chunked store-or-load scheme, here for tile pointers.
    if ((*(int*)((nint)ar + 24) & 1) == 0)
    {
      while (remaining > 0u)
      {
        uint chunk = remaining < 536870911u ? remaining : 536870911u;
        ArchiveWrite(ar, current, chunk * 4u);
        remaining -= chunk;
        current += chunk;
      }
    }
    else
    {
      while (remaining > 0u)
      {
        uint chunk = remaining < 536870911u ? remaining : 536870911u;
        uint bytes = chunk * 4u;
        if (ArchiveRead(ar, current, bytes) != bytes)
        {
          AfxThrowArchiveException(3, 0);
          break;
        }
        remaining -= chunk;
        current += chunk;
      }
    }
  }

  internal static void HtmlReportDestruct(CHtmlReport* self)
  {
    CkEmailDestruct((CkEmail*)(self));
  }
}
