// Stand-in for the BCGControlBar library: plain base classes that let the program's controls,
// dialogs and visual manager run. Nothing is drawn; base handlers do the least their callers need.
using System.Collections.Generic;

internal struct CBCGPDialog { }
internal struct CBCGPPropertyPage { }
internal struct CBCGPButton { }
internal struct CBCGPChartCtrl { }
internal struct CBCGPChartSeries { }
internal struct CBCGPChartVisualObject { }
internal struct CBCGPColor { }
internal struct CBCGPDateTimeCtrl { }
internal struct CBCGPGraphicsManager { }
internal struct CBCGPGridCheckItem { }
internal struct CBCGPGridCtrl { }
internal struct CBCGPGridRow { }
internal struct CBCGPHeaderCtrl { }
internal struct CBCGPInplaceToolTipCtrl { }
internal struct CBCGPPoint { }
internal struct CBCGPRect { }
internal struct CBCGPReportCtrl { }
internal struct CBCGPVisualManager2013 { }
internal struct CBCGPVisualManagerVS2012 { }
internal struct CBCGPWinUIBaseObject { }
internal struct CBCGPWinUITiles { }
internal struct CBCGPWinUITilesCtrl { }
internal struct CBCGPWinUITilesGroupCaption { }

internal static unsafe partial class Module1
{
    // The date-time control's state flags, one bit each, reached through pointers.
    internal static readonly int* bot = DateTimeFlag(0);
    internal static readonly int* boo = DateTimeFlag(1);
    internal static readonly int* bou = DateTimeFlag(2);
    internal static readonly int* bos = DateTimeFlag(3);
    internal static readonly int* bop = DateTimeFlag(4);
    internal static readonly int* bov = DateTimeFlag(5);
    internal static readonly int* bor = DateTimeFlag(6);
    internal static readonly int* boq = DateTimeFlag(7);
    internal static readonly int* bow = DateTimeFlag(8);

    private static int* DateTimeFlag(int bit)
    {
        var flag = (int*)@new(4);
        *flag = 1 << bit;
        return flag;
    }

    internal static readonly Dictionary<nint, uint> DateTimeStates = new Dictionary<nint, uint>();

    /// <summary>Sets the bits of the mask to those of the state.</summary>
    internal static void DateTimeCtrlSetState(CBCGPDateTimeCtrl* self, uint stateFlags, uint stateMask)
    {
        DateTimeStates.TryGetValue((nint)self, out var state);
        DateTimeStates[(nint)self] = (state & ~stateMask) | (stateFlags & stateMask);
    }

    internal static void DateTimeCtrlDestruct(CBCGPDateTimeCtrl* self) => DateTimeStates.Remove((nint)self);

    internal static void ReportCtrlDestruct(CBCGPReportCtrl* self)
    {
    }

    internal static void GridCheckItemDestruct(CBCGPGridCheckItem* self)
    {
    }

    internal static void ChartCtrlDestruct(CBCGPChartCtrl* self)
    {
    }

    internal static void ButtonDestruct(CBCGPButton* self)
    {
    }

    internal static void ChartVisualObjectDestruct(CBCGPChartVisualObject* self)
    {
    }

    internal static void WinUITilesCtrlDestruct(CBCGPWinUITilesCtrl* self)
    {
    }

    /// <summary>Hides the tooltip's window.</summary>
    internal static void InplaceToolTipCtrlHide(CBCGPInplaceToolTipCtrl* self) => WindowShowWindow((CWnd*)self, 0);

    internal static void WinUIBaseObjectOnRectChanged(CBCGPWinUIBaseObject* self, CBCGPRect* rectOld)
    {
    }

    internal static void dli(CBCGPGridCtrl* self, CDC* pDC)
    {
    }

    /// <summary>The base header image: the sort arrow's direction as given, 0 for none.</summary>
    internal static int GridCtrlGetHeaderImage(CBCGPGridCtrl* self, int nColumn, int bSortArrow) => bSortArrow;

    internal static int VisualManager2013OnDrawGridHeaderItemBorder(CBCGPVisualManager2013* self, CBCGPGridCtrl* pCtrl, CDC* pDC, CRect rect, int bPressed) => 0;

    internal static void VisualManagerVS2012OnDrawHeaderCtrlBorder(CBCGPVisualManagerVS2012* self, CBCGPHeaderCtrl* pCtrl, CDC* pDC, CRect* rect, int bIsPressed, int bIsHighlighted)
    {
    }

    /// <summary>Fills the rectangle with a solid colour on the device context (handle at +4).</summary>
    internal static void FillRectWithColor(CDC* pDC, CRect rect, uint color)
    {
        var brush = NewGdiObject(new GdiObject { Kind = "Brush", Color = color });
        FillRect((System.IntPtr)(*(int*)((nint)pDC + 4)), (tagRECT*)&rect, (System.IntPtr)brush);
        GdiObjects.Remove(brush);
    }

    internal static int DialogPreTranslateMessage(CBCGPDialog* self, tagMSG* pMsg) => 0;

    internal static void DialogOnSize(CBCGPDialog* self, uint nType, int cx, int cy)
    {
    }

    internal static void DialogOnSysCommand(CBCGPDialog* self, uint nID, int lParam)
    {
    }

    internal static int PropertyPageOnSetActive(CBCGPPropertyPage* self) => 1;

    internal static int dmm(CBCGPPropertyPage* self) => 1;

    /// <summary>Ends the dialog: its window is hidden.</summary>
    internal static void DialogEndDialog(CBCGPDialog* self) => WindowShowWindow((CWnd*)self, 0);
}
