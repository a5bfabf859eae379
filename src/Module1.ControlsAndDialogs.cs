/*
 * Helpers that act on native controls, dialogs, lists, trees and archives by reading and writing
 * fields at fixed word offsets through raw pointers. The element serializers share one pattern:
 * bit 1 of the archive word at byte 24 picks reading or writing, and the buffer moves in chunks
 * capped so each byte count stays below 2^31. List and tree helpers follow the next, left, parent
 * and right words of linked nodes. Dialog helpers bind controls by resource ID and filter messages
 * before the base handler sees them. Lazy getters construct an object once and cache its pointer
 * in the owner.
 */
using System.Runtime.InteropServices;

internal partial class Module1
{
	/// <summary>
	/// The type is stored as a plain int at byte 688 (word 172); nothing here checks its range.
	/// </summary>
	internal unsafe static void DlgFilterSetType(CDlgFilter* self, int nType)
	{
		*((int*)self + 172) = nType;
	}

	/// <summary>
	/// Walks from the head node (word 1) by following each node's first word, which is its next
	/// link, nIndex times. The count at word 3 (byte 12) bounds the walk, so a negative index or
	/// one at or past the count returns null. For example, index 2 in a three-node list follows the
	/// next link twice and returns the third node.
	/// </summary>
	internal unsafe static __POSITION* TileFilterListFindIndex(TileFilterList* self, int nIndex)
	{
		if (nIndex < *((int*)self + 3) && nIndex >= 0)
		{
			// Index 0 returns the head itself without entering the loop.
			TileFilterList.CNode* node = (TileFilterList.CNode*)*((int*)self + 1);
			if (nIndex != 0)
			{
				do
				{
					nIndex--;
					node = (TileFilterList.CNode*)*(int*)node;
				}
				while (nIndex != 0);
			}
			return (__POSITION*)node;
		}
		return null;
	}

	internal unsafe static CBCGPWinUITileExFilter** TileFilterListGetAt(TileFilterList* self, __POSITION* position)
	{
		// The element is stored 8 bytes into the node, after the two link words, so the position
		// is turned into a pointer to that slot with no bounds or null check.
		return (CBCGPWinUITileExFilter**)((byte*)position + 8);
	}

	/// <summary>
	/// Rounds to the nearest int with halves going toward positive infinity. For example, 2.5 gives
	/// lower 2.0, and 2.5 - 2 = 0.5 takes the first branch to 3.0, so 3; -2.5 gives lower -3.0, and
	/// -2.5 - (-3) = 0.5 gives -2.0, so -2; -2.7 gives lower -3.2, truncated to -3, and the
	/// difference 0.3 picks lower, which truncates to -3.
	/// </summary>
	internal static int bcg_round(double val)
	{
		double rounded;
		var lower = val - 0.5;
		// The cast truncates toward zero, so for negative values the integer part of lower can sit
		// above lower itself; the comparison measures how far val lies past that integer.
		if (val - (int)lower >= 0.5)
		{
			rounded = val + 0.5;
		}
		else
		{
			rounded = lower;
		}
		return (int)rounded;
	}

	internal unsafe static void WindowInvalidate(CWnd* self, int bErase)
	{
		// The window handle sits at byte 32 (word 8); a null rectangle invalidates the whole
		// client area.
		InvalidateRect(*((int*)self + 8), null, bErase);
	}

	internal unsafe static void ComBstrDestruct(ATL.CComBSTR* self)
	{
		// The string pointer is the object's first word; it is passed to SysFreeString and the
		// field itself is not cleared.
		SysFreeString(*(int*)self);
	}

	internal unsafe static void SerializeBoolElements(CArchive* ar, bool* pElements, int nCount)
	{
		if (nCount != 0 && pElements == null)
		{
			AfxThrowInvalidArgException();
		}
		uint nMaxSize;
		// Each bool is moved as one byte, so a chunk of up to 2147483647 elements is also its byte
		// count.
		if ((*((int*)ar + 6) & 1) == 0)
		{
			var remaining = (uint)nCount;
			var cursor = pElements;
			if (remaining > 0u)
			{
				do
				{
					uint chunk;
					if (remaining < 2147483647u)
					{
						chunk = remaining;
					}
					else
					{
						chunk = 2147483647u;
					}
					ArchiveWrite(ar, cursor, chunk);
					remaining -= chunk;
					// The pointer advances by chunk bytes, one per element.
					cursor = (bool*)(chunk + cursor);
				}
				while (remaining > 0u);
			}
		}
		else
		{
			nMaxSize = (uint)nCount;
			var cursor = pElements;
			if (nMaxSize > 0u)
			{
				do
				{
					uint chunk;
					if (nMaxSize < 2147483647u)
					{
						chunk = nMaxSize;
					}
					else
					{
						chunk = 2147483647u;
					}
					// A short read stops the loop with archive exception code 3, leaving the rest
					// of the buffer as it was.
					if (ArchiveRead(ar, cursor, chunk) != chunk)
					{
						AfxThrowArchiveException(3, 0);
						break;
					}
					nMaxSize -= chunk;
					cursor = (bool*)(chunk + cursor);
				}
				while (nMaxSize > 0u);
			}
		}
	}

	internal unsafe static void ChartVisualObjectExDestruct(CBCGPChartVisualObjectEx* self)
	{
		ChartVisualObjectDestruct((CBCGPChartVisualObject*)self);
	}

	internal unsafe static void cbm(CBCGPChartVisualObjectEx* self, CBCGPGraphicsManager* pGM, CBCGPPoint* ptStart, CBCGPPoint* ptEnd, CBCGPChartSeries* pSeries, int nDataPointIndex)
	{
	}

	internal unsafe static int WindowIsWindowVisible(CWnd* self)
	{
		return IsWindowVisible(*((int*)self + 8));
	}

	internal unsafe static void GridCtrlEx1EXTHideToolTip(CBCGPGridCtrlEx1EXT* self)
	{
		// The tooltip control is embedded 312 bytes into the grid object rather than pointed to.
		var toolTip = (CBCGPInplaceToolTipCtrl*)((byte*)self + 312);
		// Word 86 is byte 344, which is 312 + 32, so both the nonzero check and IsWindowVisible
		// look at the embedded tooltip's own window handle; the tooltip is hidden only when that
		// window exists and is visible.
		if (toolTip != null && *((int*)toolTip + 8) != 0 && IsWindowVisible(*((int*)self + 86)) != 0)
		{
			InplaceToolTipCtrlHide(toolTip);
		}
	}

	/// <summary>
	/// Searches from the head (word 1) or, when startAfter is given, from the node that follows it,
	/// so repeated calls passing the last result find later matches. Returns the first node whose
	/// value equals searchValue, or null when the walk reaches the end.
	/// </summary>
	internal unsafe static __POSITION* IntListFind(IntList* self, int searchValue, __POSITION* startAfter)
	{
		IntList.CNode* node;
		if (startAfter == null)
		{
			node = (IntList.CNode*)*((int*)self + 1);
		}
		else
		{
			node = (IntList.CNode*)*(int*)startAfter;
		}
		if (node != null)
		{
			while (true)
			{
				// The int value is the third word of each node, after the next and previous links.
				var value = (int*)node + 2;
				if (value == null)
				{
					AfxThrowInvalidArgException();
					return (__POSITION*)node;
				}
				if (*value == searchValue)
				{
					return (__POSITION*)node;
				}
				// The first word of the node is the next link; a null next ends the search with no
				// match.
				node = (IntList.CNode*)*(int*)node;
				if (node == null)
				{
					break;
				}
			}
		}
		return null;
	}

	internal unsafe static int RectWidth(CRect* self)
	{
		// Right is word 2 and left is word 0, so (10,0,40,0) gives 30; a rectangle with right
		// below left gives a negative width.
		return *((int*)self + 2) - *(int*)self;
	}

	internal unsafe static void TileExFilterOnRectChanged(CBCGPWinUITileExFilter* self, CBCGPRect* rectOld)
	{
		WinUIBaseObjectOnRectChanged((CBCGPWinUIBaseObject*)self, rectOld);
	}

	internal unsafe static void SerializeDateTimeElements(CArchive* ar, ATL.COleDateTime* pElements, int nCount)
	{
		if (nCount != 0 && pElements == null)
		{
			AfxThrowInvalidArgException();
		}
		uint nMaxSize;
		// Each date-time element is 12 bytes, so chunks stop at 178956970 elements, keeping chunk
		// * 12 at 2147483640 or less.
		if ((*((int*)ar + 6) & 1) == 0)
		{
			var remaining = (uint)nCount;
			var cursor = pElements;
			if (remaining > 0u)
			{
				do
				{
					uint chunk;
					if (remaining < 178956970u)
					{
						chunk = remaining;
					}
					else
					{
						chunk = 178956970u;
					}
					var byteCount = chunk * 12u;
					ArchiveWrite(ar, cursor, byteCount);
					remaining -= chunk;
					// Advancing through a byte pointer moves exactly byteCount bytes, one full
					// chunk of 12-byte elements.
					cursor = (ATL.COleDateTime*)((byte*)cursor + byteCount);
				}
				while (remaining > 0u);
			}
		}
		else
		{
			nMaxSize = (uint)nCount;
			var cursor = pElements;
			if (nMaxSize > 0u)
			{
				do
				{
					uint chunk;
					if (nMaxSize < 178956970u)
					{
						chunk = nMaxSize;
					}
					else
					{
						chunk = 178956970u;
					}
					var byteCount = chunk * 12u;
					if (ArchiveRead(ar, cursor, byteCount) != byteCount)
					{
						AfxThrowArchiveException(3, 0);
						break;
					}
					nMaxSize -= chunk;
					cursor = (ATL.COleDateTime*)((byte*)cursor + byteCount);
				}
				while (nMaxSize > 0u);
			}
		}
	}

	internal unsafe static void SerializeGridRowElements(CArchive* ar, CBCGPGridRow** pElements, int nCount)
	{
		if (nCount != 0 && pElements == null)
		{
			AfxThrowInvalidArgException();
		}
		// Grid row pointers are moved as four bytes each, so the chunk limit of 536870911 keeps
		// chunk * 4 within 2147483644.
		uint nMaxSize;
		if ((*((int*)ar + 6) & 1) == 0)
		{
			var remaining = (uint)nCount;
			var cursor = pElements;
			if (remaining > 0u)
			{
				do
				{
					uint chunk;
					if (remaining < 536870911u)
					{
						chunk = remaining;
					}
					else
					{
						chunk = 536870911u;
					}
					ArchiveWrite(ar, cursor, chunk * 4u);
					remaining -= chunk;
					// The address is rebuilt from a 32-bit uint, which matches the four-byte
					// element width this code assumes.
					cursor = (CBCGPGridRow**)(chunk * 4u + (uint)cursor);
				}
				while (remaining > 0u);
			}
		}
		else
		{
			nMaxSize = (uint)nCount;
			var cursor = pElements;
			if (nMaxSize > 0u)
			{
				do
				{
					uint chunk;
					if (nMaxSize < 536870911u)
					{
						chunk = nMaxSize;
					}
					else
					{
						chunk = 536870911u;
					}
					var byteCount = chunk * 4u;
					if (ArchiveRead(ar, cursor, byteCount) != byteCount)
					{
						AfxThrowArchiveException(3, 0);
						break;
					}
					nMaxSize -= chunk;
					cursor = (CBCGPGridRow**)(chunk * 4u + (uint)cursor);
				}
				while (nMaxSize > 0u);
			}
		}
	}

	internal unsafe static void StringMapAssocDestruct(StringMap.CAssoc* self)
	{
		StringDestruct((ATL.CStringT*)self);
	}

	internal unsafe static void SerializeTileFilterElements(CArchive* ar, CBCGPWinUITileExFilter** pElements, int nCount)
	{
		if (nCount != 0 && pElements == null)
		{
			AfxThrowInvalidArgException();
		}
		uint nMaxSize;
		// Same chunked scheme as the grid row serializer, for tile filter pointers of four bytes
		// each.
		if ((*((int*)ar + 6) & 1) == 0)
		{
			var remaining = (uint)nCount;
			var cursor = pElements;
			if (remaining > 0u)
			{
				do
				{
					uint chunk;
					if (remaining < 536870911u)
					{
						chunk = remaining;
					}
					else
					{
						chunk = 536870911u;
					}
					ArchiveWrite(ar, cursor, chunk * 4u);
					remaining -= chunk;
					cursor = (CBCGPWinUITileExFilter**)(chunk * 4u + (uint)cursor);
				}
				while (remaining > 0u);
			}
		}
		else
		{
			nMaxSize = (uint)nCount;
			var cursor = pElements;
			if (nMaxSize > 0u)
			{
				do
				{
					uint chunk;
					if (nMaxSize < 536870911u)
					{
						chunk = nMaxSize;
					}
					else
					{
						chunk = 536870911u;
					}
					var byteCount = chunk * 4u;
					if (ArchiveRead(ar, cursor, byteCount) != byteCount)
					{
						AfxThrowArchiveException(3, 0);
						break;
					}
					nMaxSize -= chunk;
					cursor = (CBCGPWinUITileExFilter**)(chunk * 4u + (uint)cursor);
				}
				while (nMaxSize > 0u);
			}
		}
	}

	internal unsafe static void TileFilterListRemoveAll(TileFilterList* self)
	{
		// The walk follows next links to the end without touching node contents; node memory goes
		// back as a whole when the block chain at word 5 (byte 20) is freed below.
		var node = (TileFilterList.CNode*)*((int*)self + 1);
		if (node != null)
		{
			do
			{
				node = (TileFilterList.CNode*)*(int*)node;
			}
			while (node != null);
		}
		*((int*)self + 3) = 0;
		*((int*)self + 4) = 0;
		*((int*)self + 2) = 0;
		*((int*)self + 1) = 0;
		// Count (word 3), free list (word 4), tail (word 2) and head (word 1) are all zeroed
		// first, so the list reads as empty once the blocks are gone; word 5 is then cleared so a
		// second call frees nothing twice.
		PlexFreeDataChain(*((int*)self + 5));
		*((int*)self + 5) = 0;
	}

	internal unsafe static void TileHandlerClear(CTileHandler* self)
	{
		// The three string lists are embedded at bytes 168, 196 and 224, 28 bytes apart, and each
		// is emptied in turn.
		StringListRemoveAll((StringList*)((int*)self + 42));
		StringListRemoveAll((StringList*)((int*)self + 49));
		StringListRemoveAll((StringList*)((int*)self + 56));
	}

	internal unsafe static CBCGPWinUITiles* TilesCtrlExGetTiles(CBCGPWinUITilesCtrlEx* self)
	{
		// The tiles object is created on first call and cached in word 66 (byte 264); later calls
		// return the cached pointer.
		if (*((int*)self + 66) == 0)
		{
			CBCGPWinUITilesEx* tiles;
			var memory = (CBCGPWinUITilesEx*)@new(8528u);
			var constructed = false;
			try
			{
				if (memory != null)
				{
					tiles = TilesExConstruct(memory);
					// The flag is set on both paths, so it stays false only when TilesExConstruct
					// throws.
					constructed = true;
				}
				else
				{
					tiles = null;
					constructed = true;
				}
			}
			finally
			{
				if (!constructed)
				{
					// Reached only when construction threw; the raw 8528-byte block is released
					// before the exception continues.
					___CxxCallUnwindDelDtor((delegate*<void*, void>)(&ObjectDelete), memory);
				}
			}
			*((int*)self + 66) = (int)tiles;
			*((sbyte*)tiles + 8496) = 1;
		}
		return (CBCGPWinUITiles*)*((int*)self + 66);
	}

	internal unsafe static void TilesCtrlExDestruct(CBCGPWinUITilesCtrlEx* self)
	{
		WinUITilesCtrlDestruct((CBCGPWinUITilesCtrl*)self);
	}

	internal unsafe static void cdx(CBCGPWinUITilesEx* self, CBCGPGraphicsManager* pGM, CBCGPRect* rectCaption)
	{
	}

	internal unsafe static double cdz(CBCGPWinUITilesEx* self, CBCGPGraphicsManager* pGM)
	{
		return 0.0;
	}

	internal unsafe static CBCGPWinUITilesGroupCaptionEx* TilesExCreateGroupCaption(CBCGPWinUITilesEx* self, int nGroupID)
	{
		// Allocates 2344 bytes and constructs the caption for nGroupID in place; a null allocation
		// gives a null result, and a throwing constructor frees the block through the unwind
		// helper.
		var memory = (CBCGPWinUITilesGroupCaptionEx*)@new(2344u);
		var constructed = false;
		CBCGPWinUITilesGroupCaptionEx* result;
		try
		{
			if (memory != null)
			{
				result = GroupCaptionExConstruct(memory, nGroupID);
				constructed = true;
			}
			else
			{
				result = null;
				constructed = true;
			}
		}
		finally
		{
			if (!constructed)
			{
				___CxxCallUnwindDelDtor((delegate*<void*, void>)(&ObjectDelete), memory);
			}
		}
		return result;
	}

	internal unsafe static void SerializeGroupCaptionElements(CArchive* ar, CBCGPWinUITilesGroupCaption** pElements, int nCount)
	{
		if (nCount != 0 && pElements == null)
		{
			AfxThrowInvalidArgException();
		}
		uint nMaxSize;
		// Same chunked scheme, for group caption pointers of four bytes each.
		if ((*((int*)ar + 6) & 1) == 0)
		{
			var remaining = (uint)nCount;
			var cursor = pElements;
			if (remaining > 0u)
			{
				do
				{
					uint chunk;
					if (remaining < 536870911u)
					{
						chunk = remaining;
					}
					else
					{
						chunk = 536870911u;
					}
					ArchiveWrite(ar, cursor, chunk * 4u);
					remaining -= chunk;
					cursor = (CBCGPWinUITilesGroupCaption**)(chunk * 4u + (uint)cursor);
				}
				while (remaining > 0u);
			}
		}
		else
		{
			nMaxSize = (uint)nCount;
			var cursor = pElements;
			if (nMaxSize > 0u)
			{
				do
				{
					uint chunk;
					if (nMaxSize < 536870911u)
					{
						chunk = nMaxSize;
					}
					else
					{
						chunk = 536870911u;
					}
					var byteCount = chunk * 4u;
					if (ArchiveRead(ar, cursor, byteCount) != byteCount)
					{
						AfxThrowArchiveException(3, 0);
						break;
					}
					nMaxSize -= chunk;
					cursor = (CBCGPWinUITilesGroupCaption**)(chunk * 4u + (uint)cursor);
				}
				while (nMaxSize > 0u);
			}
		}
	}

	internal unsafe static CBCGPWinUITiles* TilesCtrlBottomExGetTiles(CBCGPWinUITilesCtrlBottomEx* self)
	{
		// Same lazy creation as TilesCtrlExGetTiles, cached in word 66, but without setting the
		// byte at 8496.
		if (*((int*)self + 66) == 0)
		{
			var memory = (CBCGPWinUITilesEx*)@new(8528u);
			var constructed = false;
			CBCGPWinUITilesEx* tiles;
			try
			{
				if (memory != null)
				{
					tiles = TilesExConstruct(memory);
					constructed = true;
				}
				else
				{
					tiles = null;
					constructed = true;
				}
			}
			finally
			{
				if (!constructed)
				{
					___CxxCallUnwindDelDtor((delegate*<void*, void>)(&ObjectDelete), memory);
				}
			}
			*((int*)self + 66) = (int)tiles;
		}
		return (CBCGPWinUITiles*)*((int*)self + 66);
	}

	internal unsafe static void TilesCtrlBottomExDestruct(CBCGPWinUITilesCtrlBottomEx* self)
	{
		WinUITilesCtrlDestruct((CBCGPWinUITilesCtrl*)self);
	}

	/// <summary>
	/// Stores cx in word 0 and cy in word 1 and returns self so the call can sit in an expression.
	/// </summary>
	internal unsafe static CSize* SizeConstruct(CSize* self, int initCX, int initCY)
	{
		*(int*)self = initCX;
		*((int*)self + 1) = initCY;
		return self;
	}

	internal unsafe static int cer(CBCGPGridCtrlEx1EXT* self)
	{
		return 1;
	}

	/// <summary>
	/// Writes 20 into words 375, 376, 377 and 380 (bytes 1500 to 1508 and 1520); words 378 and 379
	/// are left as they were.
	/// </summary>
	internal unsafe static void GridCtrlEx1EXTSetRowHeight(CBCGPGridCtrlEx1EXT* self)
	{
		*((int*)self + 375) = 20;
		*((int*)self + 376) = 20;
		*((int*)self + 377) = 20;
		*((int*)self + 380) = 20;
	}

	/// <summary>
	/// The module handle is cached in word 1; a nonzero value means it was already resolved and no
	/// lookup runs.
	/// </summary>
	internal unsafe static HINSTANCE__* DllIsolationWrapperGetModuleHandle(CDllIsolationWrapperBase* self)
	{
		if (*((int*)self + 1) == 0)
		{
			var moduleName = (ATL.CSimpleStringT*)((byte*)self + 12);
			// An already loaded module is found first by name, from the string at byte 12, without
			// changing its load count.
			var moduleHandle = GetModuleHandleW(StringToPointer(moduleName));
			*((int*)self + 1) = (int)moduleHandle;
			if (moduleHandle == null)
			{
				// Only when the module is not loaded is it loaded here, and the byte at 8 records
				// whether that load succeeded. If it failed, word 1 stays 0 and the next call
				// tries again.
				var library = LoadLibraryW(StringToPointer(moduleName));
				*((int*)self + 1) = (int)library;
				*((sbyte*)self + 8) = (sbyte)(library == null ? 0 : 1);
			}
		}
		return (HINSTANCE__*)*((int*)self + 1);
	}

	internal unsafe static void cfe(CBCGPGridCtrlEx1EXT* self, CDC* pDC)
	{
		dli((CBCGPGridCtrl*)self, pDC);
	}

	internal unsafe static int GridCtrlEx1EXTGetSortImage(CBCGPGridCtrlEx1EXT* self, int nColumn, int bSortArrow)
	{
		// The header image index is shifted by 3 and the results 4 and 5 swap. For example, an
		// image of 1 becomes 4 and then 5; 2 becomes 5 and then 4; 0 becomes 3 and is kept.
		var image = GridCtrlGetHeaderImage((CBCGPGridCtrl*)self, nColumn, bSortArrow) + 3;
		if (image == 5)
		{
			image = 4;
		}
		else if (image == 4)
		{
			image = 5;
		}
		return image;
	}

	internal unsafe static void SerializeColorElements(CArchive* ar, CBCGPColor* pElements, int nCount)
	{
		if (nCount != 0 && pElements == null)
		{
			AfxThrowInvalidArgException();
		}
		uint nMaxSize;
		// Colours are 32 bytes each, so chunks stop at 67108863 elements, keeping chunk * 32 at
		// 2147483616 or less.
		if ((*((int*)ar + 6) & 1) == 0)
		{
			var remaining = (uint)nCount;
			var cursor = pElements;
			if (remaining > 0u)
			{
				do
				{
					uint chunk;
					if (remaining < 67108863u)
					{
						chunk = remaining;
					}
					else
					{
						chunk = 67108863u;
					}
					var byteCount = chunk * 32u;
					ArchiveWrite(ar, cursor, byteCount);
					remaining -= chunk;
					cursor = (CBCGPColor*)((byte*)cursor + byteCount);
				}
				while (remaining > 0u);
			}
		}
		else
		{
			nMaxSize = (uint)nCount;
			var cursor = pElements;
			if (nMaxSize > 0u)
			{
				do
				{
					uint chunk;
					if (nMaxSize < 67108863u)
					{
						chunk = nMaxSize;
					}
					else
					{
						chunk = 67108863u;
					}
					var byteCount = chunk * 32u;
					if (ArchiveRead(ar, cursor, byteCount) != byteCount)
					{
						AfxThrowArchiveException(3, 0);
						break;
					}
					nMaxSize -= chunk;
					cursor = (CBCGPColor*)((byte*)cursor + byteCount);
				}
				while (nMaxSize > 0u);
			}
		}
	}

	internal unsafe static void delete(void* pointer, void* placement)
	{
	}

	internal unsafe static CRuntimeClass* DlgNextBackGetRuntimeClass()
	{
		return DialogRuntimeClass();
	}

	internal unsafe static void DlgNextBackDoDataExchange(CDlgNextBack* self, CDataExchange* pDX)
	{
		// Binds controls 1005 to 1008 to embedded window objects 1952 bytes apart, starting at
		// byte 488.
		DDX_Control(pDX, 1005, (CWnd*)((int*)self + 122));
		DDX_Control(pDX, 1006, (CWnd*)((int*)self + 610));
		DDX_Control(pDX, 1007, (CWnd*)((int*)self + 1098));
		DDX_Control(pDX, 1008, (CWnd*)((int*)self + 1586));
	}

	internal unsafe static AFX_MSGMAP* DlgNextBackGetMessageMap(CDlgNextBack* self)
	{
		return DlgNextBackGetThisMessageMap();
	}

	internal unsafe static int DlgNextBackPreTranslateMessage(CDlgNextBack* self, tagMSG* pMsg)
	{
		// The MSG layout holds the window handle in word 0, the message in word 1 and wParam in
		// word 2.
		var key = *((int*)pMsg + 2);
		// A wParam of 13 or 27, the Enter and Escape virtual-key codes, is swallowed for every
		// message type, so these keys never reach the dialog's default handling.
		if (key == 13 || key == 27)
		{
			return 1;
		}
		return DialogPreTranslateMessage((CBCGPDialog*)self, pMsg);
	}

	internal unsafe static void cgh(CDlgNextBack* self)
	{
	}

	internal unsafe static CRuntimeClass* DlgOuterGetRuntimeClass()
	{
		return DialogRuntimeClass();
	}

	internal unsafe static void DlgOuterDoDataExchange(CDlgOuter* self, CDataExchange* pDX)
	{
	}

	internal unsafe static AFX_MSGMAP* DlgOuterGetMessageMap(CDlgOuter* self)
	{
		return DlgOuterGetThisMessageMap();
	}

	internal unsafe static void DlgOuterOnSize(CDlgOuter* self, uint nType, int cx, int cy)
	{
		DialogOnSize((CBCGPDialog*)self, nType, cx, cy);
		// The child window is embedded at byte 480 of the dialog.
		var child = (CWnd*)((byte*)self + 480);
		// The child is moved only after its window exists (handle word nonzero), since OnSize can
		// arrive before the child is created; it is then stretched to fill the whole client area
		// and repainted.
		if (child != null && *((int*)child + 8) != 0)
		{
			WindowMoveWindow(child, 0, 0, cx, cy, 1);
		}
	}

	internal unsafe static int DlgOuterPreTranslateMessage(CDlgOuter* self, tagMSG* pMsg)
	{
		var key = *((int*)pMsg + 2);
		if (key == 13 || key == 27)
		{
			return 1;
		}
		return DialogPreTranslateMessage((CBCGPDialog*)self, pMsg);
	}

	internal unsafe static CRuntimeClass* DlgPleaseWaitGetRuntimeClass()
	{
		return DialogRuntimeClass();
	}

	internal unsafe static void DlgPleaseWaitDoDataExchange(CDlgPleaseWait* self, CDataExchange* pDX)
	{
		// Controls 1029 and 1030 and 1005 bind to window objects embedded at bytes 648, 888 and
		// 1016.
		DDX_Control(pDX, 1029, (CWnd*)((int*)self + 162));
		DDX_Control(pDX, 1030, (CWnd*)((int*)self + 222));
		DDX_Control(pDX, 1005, (CWnd*)((int*)self + 254));
	}

	internal unsafe static AFX_MSGMAP* DlgPleaseWaitGetMessageMap(CDlgPleaseWait* self)
	{
		return DlgPleaseWaitGetThisMessageMap();
	}

	internal unsafe static void MapDestruct(std.ac* self)
	{
		TreeDestruct((std.ip*)self);
	}

	internal unsafe static int DlgPleaseWaitPreTranslateMessage(CDlgPleaseWait* self, tagMSG* pMsg)
	{
		// Enter and Escape are swallowed first, as in the other dialogs.
		switch (*((int*)pMsg + 2))
		{
		case 13:
		case 27:
			return 1;
		}
		var message = *((int*)pMsg + 1);
		// 163 is WM_NCLBUTTONDBLCLK, a double click on the non-client area such as the caption,
		// which is blocked here.
		if (message == 163)
		{
			return 1;
		}
		// 515 is WM_LBUTTONDBLCLK, a double click in the client area, which is blocked too.
		if (message == 515)
		{
			return 1;
		}
		// 260 is WM_SYSKEYDOWN and 115 is VK_F4, so Alt+F4 cannot close this dialog.
		if (message == 260 && *((int*)pMsg + 2) == 115)
		{
			return 1;
		}
		return DialogPreTranslateMessage((CBCGPDialog*)self, pMsg);
	}

	internal unsafe static void chq(std.it* self)
	{
		delete((void*)*((int*)self + 1));
	}

	internal unsafe static void chs(std.iv* self)
	{
		delete((void*)*(int*)self);
	}

	internal unsafe static void NodeAllocatorDeallocate(std.iy* self, std.ix._Node* _Ptr, uint __unnamed001)
	{
		delete(_Ptr);
	}

	/// <summary>
	/// Erases a subtree: each pass recurses into the right child (word 2), then moves to the left
	/// child (word 0), destroys the string stored at byte 12 and frees the node. The loop ends on a
	/// node whose nil flag at byte 21 is set, so the sentinel itself is never freed.
	/// </summary>
	internal unsafe static void TreeErase(std.ip* self, std.iz._Node* _Rootnode)
	{
		var node = _Rootnode;
		while (*((sbyte*)_Rootnode + 21) == 0)
		{
			TreeErase(self, (std.iz._Node*)*((int*)node + 2));
			// The left link is read before the node is freed, since the node's memory is no longer
			// usable afterwards.
			node = *(std.iz._Node**)node;
			StringDestruct((ATL.CStringT*)((byte*)_Rootnode + 12));
			delete(_Rootnode);
			_Rootnode = node;
		}
	}

	internal unsafe static void StringAllocatorConstruct(std.iq* _Alval, ATL.CStringT* _Pdest, ATL.CStringT* _Src)
	{
		var target = _Pdest;
		var memory = (void*)_Pdest;
		var constructed = false;
		try
		{
			// A null destination skips the copy and still counts as constructed, so the cleanup in
			// finally only runs if StringCopyConstruct throws.
			if (_Pdest != null)
			{
				StringCopyConstruct(_Pdest, _Src);
				constructed = true;
			}
			else
			{
				constructed = true;
			}
		}
		finally
		{
			if (!constructed)
			{
				delete(target, memory);
			}
		}
	}

	internal unsafe static void SwapChars(sbyte* _Left, sbyte* _Right)
	{
		var temp = *_Left;
		*_Left = *_Right;
		*_Right = temp;
	}

	internal unsafe static std.iw* TreeEnd(std.ip* self, std.iw* result)
	{
		*(int*)result = *((int*)self + 1);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool TreeIteratorEquals(std.ik* self, std.ik* _Right)
	{
		return *(int*)self == *(int*)_Right;
	}

	internal unsafe static std.iz._Node** TreeRoot(std.ip* self)
	{
		// The root is reached through the head node's parent link at byte 4.
		return (std.iz._Node**)(*((int*)self + 1) + 4);
	}

	internal unsafe static void ValueAllocatorDestroy(std.ir* _Alval, std.jc* _Pdest)
	{
		StringDestruct((ATL.CStringT*)_Pdest);
	}

	internal unsafe static std.iz._Node** TreeLeft(std.iz._Node* _Pnode)
	{
		// Node layout used by these accessors: left at 0, parent at 4, right at 8, value at 12,
		// colour at byte 20, nil flag at byte 21.
		return (std.iz._Node**)_Pnode;
	}

	internal unsafe static std.iz._Node** TreeParent(std.iz._Node* _Pnode)
	{
		return (std.iz._Node**)_Pnode + 1;
	}

	internal unsafe static std.iz._Node** TreeRight(std.iz._Node* _Pnode)
	{
		return (std.iz._Node**)_Pnode + 2;
	}

	internal unsafe static sbyte* TreeColor(std.iz._Node* _Pnode)
	{
		return (sbyte*)_Pnode + 20;
	}

	internal unsafe static sbyte* TreeIsNil(std.iz._Node* _Pnode)
	{
		return (sbyte*)_Pnode + 21;
	}

	internal unsafe static std.jc* TreeKey(std.jc* _Val)
	{
		return _Val;
	}

	internal unsafe static std.jc* TreeValue(std.iz._Node* _Pnode)
	{
		return (std.jc*)((byte*)_Pnode + 12);
	}

	internal unsafe static void NodeAllocatorDeallocate(std.jb* self, std.iz._Node* _Ptr, uint __unnamed001)
	{
		delete(_Ptr);
	}

	internal unsafe static std.jd* TreeInsertValue(std.ip* self, std.jd* result, std.je* _Val)
	{
		// A node holding a copy of the value is built first and then linked in; result receives
		// the iterator from TreeInsert.
		TreeInsert(self, result, TreeBuyNode((std.it*)self, _Val), false);
		return result;
	}

	internal unsafe static void MapValueDestruct(std.je* self)
	{
		StringDestruct((ATL.CStringT*)self);
	}

	internal unsafe static ATL.CStringT* StringListGetTail(StringList* self)
	{
		// The tail node pointer is word 2 (byte 8); an empty list raises an invalid-argument
		// exception before any dereference.
		uint data = (uint)(*((int*)self + 2));
		if (data == 0u)
		{
			AfxThrowInvalidArgException();
		}
		// The stored string sits 8 bytes into the node, after the next and previous links.
		return (ATL.CStringT*)(data + 8u);
	}

	internal unsafe static int ProgressCtrlSetPos(CProgressCtrl* self, int nPos)
	{
		// 1026 is PBM_SETPOS; the control's previous position comes back as the result.
		return SendMessageW(*((int*)self + 8), 1026u, (uint)nPos, 0);
	}

	internal unsafe static void ReportCtrlHightSetRowHeight(CBCGPReportCtrlHight* self)
	{
		*((int*)self + 375) = 20;
		*((int*)self + 376) = 20;
		*((int*)self + 377) = 20;
		*((int*)self + 380) = 20;
	}

	internal unsafe static CRuntimeClass* DlgShowhideSeriesGetRuntimeClass()
	{
		return DialogRuntimeClass();
	}

	internal unsafe static void ReportCtrlHightDestruct(CBCGPReportCtrlHight* self)
	{
		ReportCtrlDestruct((CBCGPReportCtrl*)self);
	}

	internal unsafe static void ButtonCheckDestruct(CBCGPButtonCheck* self)
	{
		ButtonDestruct((CBCGPButton*)self);
	}

	internal unsafe static void DlgShowhideSeriesDoDataExchange(CDlgShowhideSeries* self, CDataExchange* pDX)
	{
		DDX_Control(pDX, 1003, (CWnd*)((int*)self + 1616));
		DDX_Control(pDX, 1011, (CWnd*)((int*)self + 2106));
		DDX_Control(pDX, 1012, (CWnd*)((int*)self + 2596));
		DDX_Control(pDX, 1013, (CWnd*)((int*)self + 3086));
		DDX_Control(pDX, 1014, (CWnd*)((int*)self + 3576));
		DDX_Control(pDX, 1015, (CWnd*)((int*)self + 4066));
		DDX_Control(pDX, 1016, (CWnd*)((int*)self + 4556));
		DDX_Control(pDX, 1017, (CWnd*)((int*)self + 5046));
	}

	internal unsafe static AFX_MSGMAP* DlgShowhideSeriesGetMessageMap(CDlgShowhideSeries* self)
	{
		return DlgShowhideSeriesGetThisMessageMap();
	}

	internal unsafe static void DlgShowhideSeriesEndDialog(CDlgShowhideSeries* self)
	{
		DialogEndDialog((CBCGPDialog*)self);
	}

	internal unsafe static void DlgShowhideSeriesOnKillFocus(CDlgShowhideSeries* self, CWnd* pNewWnd)
	{
		// Losing focus destroys the dialog window, so it closes as soon as the user clicks
		// elsewhere.
		WindowDestroyWindow((CWnd*)self);
	}

	internal unsafe static void DlgShowhideSeriesOnSysCommand(CDlgShowhideSeries* self, uint nID, int lParam)
	{
		// 61536 is SC_CLOSE; OnClose runs first, and the command still goes on to the base handler
		// below.
		if (nID == 61536u)
		{
			WindowOnClose((CWnd*)self);
		}
		DialogOnSysCommand((CBCGPDialog*)self, nID, lParam);
	}

	internal unsafe static CRuntimeClass* DlgSqlSettingsGetRuntimeClass()
	{
		return DialogRuntimeClass();
	}

	internal unsafe static void DlgSqlSettingsDoDataExchange(CDlgSqlSettings* self, CDataExchange* pDX)
	{
		var firstText = (ATL.CStringT*)((byte*)self + 480);
		// Each text field is exchanged and then limited to three characters; the DDV call has to
		// follow its DDX_Text so that it checks the value just read.
		DDX_Text(pDX, 1000, firstText);
		DDV_MaxChars(pDX, firstText, 3);
		var secondText = (ATL.CStringT*)((byte*)self + 484);
		DDX_Text(pDX, 1001, secondText);
		DDV_MaxChars(pDX, secondText, 3);
		// IDs 1000 and 1001 are bound a second time as controls, embedded at bytes 488 and 1656.
		DDX_Control(pDX, 1000, (CWnd*)((int*)self + 122));
		DDX_Control(pDX, 1001, (CWnd*)((int*)self + 414));
	}

	internal unsafe static AFX_MSGMAP* DlgSqlSettingsGetMessageMap(CDlgSqlSettings* self)
	{
		return DlgSqlSettingsGetThisMessageMap();
	}

	internal unsafe static int DialogCreate(CDialog* self, uint nIDTemplate, CWnd* pParentWnd)
	{
		// The template ID is narrowed to 16 bits, the width of a resource ID.
		return DialogCreate(self, (ushort)nIDTemplate, pParentWnd);
	}

	internal unsafe static CRuntimeClass* cko()
	{
		return PropertySheetRuntimeClass();
	}

	internal unsafe static CRuntimeClass* DlgSaveReportPage1GetRuntimeClass()
	{
		return PropertyPageRuntimeClass();
	}

	internal unsafe static void DlgSaveReportPage1DoDataExchange(CDlgSaveReportPage1* self, CDataExchange* pDX)
	{
	}

	internal unsafe static AFX_MSGMAP* DlgSaveReportPage1GetMessageMap(CDlgSaveReportPage1* self)
	{
		return DlgSaveReportPage1GetThisMessageMap();
	}

	internal unsafe static int cle(CDlgSaveReportPage1* self)
	{
		dmm((CBCGPPropertyPage*)self);
		return 1;
	}

	internal unsafe static int DlgSaveReportPage1OnSetActive(CDlgSaveReportPage1* self)
	{
		// The parent window of the page, found from the page's handle at byte 32, receives the
		// message.
		var parent = WindowFromHandle(GetParent(*((int*)self + 8)));
		// 1136 is PSM_SETWIZBUTTONS and lParam 4 is PSWIZB_FINISH, so showing this page leaves
		// only the Finish button enabled.
		PostMessageW(*((int*)parent + 8), 1136u, 0u, 4);
		return PropertyPageOnSetActive((CBCGPPropertyPage*)self);
	}

	internal unsafe static HDC__* DcGetSafeHdc(CDC* self)
	{
		// A null object gives a null handle; otherwise the handle is word 1 (byte 4).
		return self == null ? null : (HDC__*)*((int*)self + 1);
	}

	internal unsafe static int WindowIsIconic(CWnd* self)
	{
		return IsIconic(*((int*)self + 8));
	}

	internal unsafe static void NorraLioAppFillSheetBackground(CNorraLioApp* self, CDC* pDCSheet, CRect rectSheetClient, uint refColor)
	{
		FillRectWithColor(pDCSheet, rectSheetClient, refColor);
	}

	internal unsafe static void DLLDocNotify(uint wParam, int lParam, int* pResult)
	{
	}

	internal unsafe static uint cmd(CWinApp* self)
	{
		return 5000u;
	}

	internal unsafe static void* cme(CWinApp* self)
	{
		return null;
	}

	internal unsafe static uint cmf(CWinApp* self)
	{
		return 0u;
	}

	internal unsafe static int cmg(CWinApp* self)
	{
		// Each of these six returns one bit of the word at byte 172, masked but not shifted, so a
		// set bit yields its own value, 32 here, not 1.
		return *((int*)self + 43) & 32;
	}

	internal unsafe static int cmh(CWinApp* self)
	{
		return *((int*)self + 43) & 16;
	}

	internal unsafe static int cmi(CWinApp* self)
	{
		return *((int*)self + 43) & 8;
	}

	internal unsafe static int cmj(CWinApp* self)
	{
		return *((int*)self + 43) & 4;
	}

	internal unsafe static int cmk(CWinApp* self)
	{
		return *((int*)self + 43) & 2;
	}

	internal unsafe static int cml(CWinApp* self)
	{
		return *((int*)self + 43) & 1;
	}

	internal unsafe static void SerializeChartSeriesElements(CArchive* ar, CBCGPChartSeries** pElements, int nCount)
	{
		if (nCount != 0 && pElements == null)
		{
			AfxThrowInvalidArgException();
		}
		uint nMaxSize;
		// Same chunked scheme, for chart series pointers of four bytes each.
		if ((*((int*)ar + 6) & 1) == 0)
		{
			var remaining = (uint)nCount;
			var cursor = pElements;
			if (remaining > 0u)
			{
				do
				{
					uint chunk;
					if (remaining < 536870911u)
					{
						chunk = remaining;
					}
					else
					{
						chunk = 536870911u;
					}
					ArchiveWrite(ar, cursor, chunk * 4u);
					remaining -= chunk;
					cursor = (CBCGPChartSeries**)(chunk * 4u + (uint)cursor);
				}
				while (remaining > 0u);
			}
		}
		else
		{
			nMaxSize = (uint)nCount;
			var cursor = pElements;
			if (nMaxSize > 0u)
			{
				do
				{
					uint chunk;
					if (nMaxSize < 536870911u)
					{
						chunk = nMaxSize;
					}
					else
					{
						chunk = 536870911u;
					}
					var byteCount = chunk * 4u;
					if (ArchiveRead(ar, cursor, byteCount) != byteCount)
					{
						AfxThrowArchiveException(3, 0);
						break;
					}
					nMaxSize -= chunk;
					cursor = (CBCGPChartSeries**)(chunk * 4u + (uint)cursor);
				}
				while (nMaxSize > 0u);
			}
		}
	}

	internal static int _AfxInitManaged()
	{
		return 0;
	}

	internal unsafe static void SerializeDWordElements(CArchive* ar, uint* pElements, int nCount)
	{
		if (nCount != 0 && pElements == null)
		{
			AfxThrowInvalidArgException();
		}
		uint nMaxSize;
		// Same chunked scheme for 32-bit unsigned values; a read chunk shorter than requested
		// raises archive exception code 3.
		if ((*((int*)ar + 6) & 1) == 0)
		{
			var remaining = (uint)nCount;
			var cursor = pElements;
			if (remaining > 0u)
			{
				do
				{
					uint chunk;
					if (remaining < 536870911u)
					{
						chunk = remaining;
					}
					else
					{
						chunk = 536870911u;
					}
					ArchiveWrite(ar, cursor, chunk * 4u);
					remaining -= chunk;
					cursor = (uint*)(chunk * 4u + (uint)cursor);
				}
				while (remaining > 0u);
			}
		}
		else
		{
			nMaxSize = (uint)nCount;
			var cursor = pElements;
			if (nMaxSize > 0u)
			{
				do
				{
					uint chunk;
					if (nMaxSize < 536870911u)
					{
						chunk = nMaxSize;
					}
					else
					{
						chunk = 536870911u;
					}
					var byteCount = chunk * 4u;
					if (ArchiveRead(ar, cursor, byteCount) != byteCount)
					{
						AfxThrowArchiveException(3, 0);
						break;
					}
					nMaxSize -= chunk;
					cursor = (uint*)(chunk * 4u + (uint)cursor);
				}
				while (nMaxSize > 0u);
			}
		}
	}
}
