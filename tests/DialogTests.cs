/*
 * Drives Module1's dialog, window, drawing, file and application functions through raw memory.
 * Each test allocates objects with Module1.@new, writes handles or fields at fixed byte offsets,
 * calls one function, and reads the result back from the object's memory or from Module1's window,
 * GDI object and message-box records. The three helpers share one convention: an object's window
 * handle is the int at offset 32 and indexes Module1.Windows. Dialog builds that window and its
 * children, Exchange points a data exchange at the dialog, and Of reads back the window of any
 * member at a given address.
 */
using System;
using System.IO;
using Xunit;

public unsafe class DialogTests
{
    // A dialog object whose window (handle at +32) has the given children: id, then handle.
    private static byte* Dialog(uint size, params int[] childIds)
    {
        // The size must cover every member offset a test later reads, up to 61240 for the main
        // dialog. The handle is written before any child is made because each child is parented to
        // it.
        var dialog = (byte*)Module1.@new(size);
        *(int*)(dialog + 32) = Module1.NewWindow(0, 0);
        foreach (var id in childIds)
        {
            // Children are created in the order given, each under the dialog's handle with its id,
            // so a later exchange can attach a member to the window with a matching id.
            Module1.NewWindow(*(int*)(dialog + 32), id);
        }
        return dialog;
    }

    /// <summary>
    /// The save flag selects the direction: 0 attaches controls, 1 reads their text back and
    /// validates it. m_pDlgWnd points at the dialog object itself.
    /// </summary>
    private static CDataExchange* Exchange(byte* dialog, bool save)
    {
        var exchange = (CDataExchange*)Module1.@new(16);
        exchange->m_bSaveAndValidate = save ? 1 : 0;
        exchange->m_pDlgWnd = (CWnd*)dialog;
        return exchange;
    }

    /// <summary>
    /// Adds 32 to the given address, so passing a member's address such as filter + 13896 returns
    /// that member's own window rather than the dialog's.
    /// </summary>
    private static Window Of(byte* wnd) => Module1.Windows[*(int*)(wnd + 32)];

    [Fact]
    public void DataExchangeAttachesChildrenAndValidatesTexts()
    {
        // Seven child ids are created. After the exchange with save off, the member at 13896 holds
        // the window whose Id is 1014, the last id listed.
        var filter = Dialog(14000, 1008, 1009, 1006, 1007, 1005, 1013, 1014);
        Module1.DlgFilterDoDataExchange((CDlgFilter*)filter, Exchange(filter, false));
        Assert.Equal(1014, Of(filter + 13896).Id);

        var settings = Dialog(1700, 1000, 1001);
        Module1.DlgSqlSettingsDoDataExchange((CDlgSqlSettings*)settings, Exchange(settings, false));
        // The first exchange, with save off, attaches the member at 488. Saving then copies its
        // text 123 into the string at 480 unchanged.
        Of(settings + 488).Text = "123";
        Module1.DlgSqlSettingsDoDataExchange((CDlgSqlSettings*)settings, Exchange(settings, true));
        Assert.Equal("123", new string(Module1.StringGetString((ATL.CSimpleStringT*)(settings + 480))));
        // The longer text 1234 makes the saving exchange throw CUserException.
        Of(settings + 488).Text = "1234";
        Assert.Throws<CUserException>(() => Module1.DlgSqlSettingsDoDataExchange((CDlgSqlSettings*)settings, Exchange(settings, true)));

        // With no child windows created, the toolbar's exchange throws CNotSupportedException.
        var missing = Dialog(600);
        Assert.Throws<CNotSupportedException>(() => Module1.DlgGridToolBarDoDataExchange((CDlgGridToolBar*)missing, Exchange(missing, false)));
    }

    [Fact]
    public void KeyFiltersSwallowEnterEscapeAndPleaseWaitMessages()
    {
        // Four ints are read as a tagMSG with 4-byte fields: index 1 is the message and index 2
        // the wParam. The array is reused, so each step changes one field and keeps the other from
        // the step before.
        var message = stackalloc int[4];
        message[2] = 13;
        // A return of 1 swallows the message and 0 passes it on. The dialog pointer is null, so
        // these filters decide from the message alone.
        Assert.Equal(1, Module1.DlgNextBackPreTranslateMessage(null, (tagMSG*)message));
        message[2] = 65;
        Assert.Equal(0, Module1.DlgOuterPreTranslateMessage(null, (tagMSG*)message));
        message[1] = 515;
        // Message 515 is swallowed with wParam 65. Message 260 is passed on with wParam 65 and
        // swallowed once wParam becomes 115.
        Assert.Equal(1, Module1.DlgPleaseWaitPreTranslateMessage(null, (tagMSG*)message));
        message[1] = 260;
        Assert.Equal(0, Module1.DlgPleaseWaitPreTranslateMessage(null, (tagMSG*)message));
        message[2] = 115;
        Assert.Equal(1, Module1.DlgPleaseWaitPreTranslateMessage(null, (tagMSG*)message));
    }

    [Fact]
    public void DialogHandlers()
    {
        // The outer exchange here takes a null exchange pointer. The member at 480 then has its
        // handle at 512, a window with id 7.
        var outer = Dialog(600, 7);
        Module1.DlgOuterDoDataExchange((CDlgOuter*)outer, null);
        *(int*)(outer + 512) = Module1.NewWindow(0, 7);
        // Resizing to 300 by 200 stretches the member window at 480 to the full height, so its
        // bottom becomes 200.
        Module1.DlgOuterOnSize((CDlgOuter*)outer, 0, 300, 200);
        Assert.Equal(200, Of(outer + 480).Rect.bottom);

        // The dialog starts visible with timer 3 registered. Its message text is the string at
        // 672.
        var filter = Dialog(1000);
        Of(filter).Visible = true;
        Of(filter).Timers.Add(3);
        fixed (char* p = "No rows.")
        {
            Module1.StringAssign((ATL.CStringT*)(filter + 672), p);
        }
        // The text is read back as the newest entry in MessageBoxes.
        Module1.DlgFilterShowMessage((CDlgFilter*)filter, 0, 0);
        Assert.Equal("No rows.", Module1.MessageBoxes[Module1.MessageBoxes.Count - 1]);
        // OnTimer with the registered id 3 removes that timer and hides the dialog.
        Module1.DlgFilterOnTimer((CDlgFilter*)filter, 3);
        Assert.Empty(Of(filter).Timers);
        Assert.False(Of(filter).Visible);
        // SetType stores its argument in the int at 688.
        Module1.DlgFilterSetType((CDlgFilter*)filter, 9);
        Assert.Equal(9, *(int*)(filter + 688));

        // The handle written at 32936 belongs to the member at 32904, because Of adds 32. It is a
        // child of the main dialog with id 1002.
        var main = Dialog(62000);
        *(int*)(main + 32936) = Module1.NewWindow(*(int*)(main + 32), 1002);
        var result = 5;
        // ResetDataIndex sets the global gm_nDataindex to -1, sends message 1024 to the member
        // window at 32904, and overwrites the result slot, which started at 5, with 0.
        Module1.DlgMainResetDataIndex((CDlgMain*)main, null, &result);
        Assert.Equal(-1d, Module1.gm_nDataindex);
        Assert.Equal(1024u, Of(main + 32904).Received[0].Message);
        Assert.Equal(0, result);
        *(int*)(main + 3472 + 32) = Module1.NewWindow(0, 1);
        *(int*)(main + 23184 + 32) = Module1.NewWindow(0, 2);
        // Handles for the two views are placed at their member offsets plus 32. The first toggle
        // shows the view at 3472; the second hides it and shows the one at 23184.
        Module1.DlgMainToggleView((CDlgMain*)main);
        Assert.True(Of(main + 3472).Visible);
        Module1.DlgMainToggleView((CDlgMain*)main);
        Assert.False(Of(main + 3472).Visible);
        Assert.True(Of(main + 23184).Visible);
        // ResetData leaves -1 in the int at 61240.
        Module1.DlgMainResetData((CDlgMain*)main, 0, 0);
        Assert.Equal(-1, *(int*)(main + 61240));

        var series = Dialog(21000);
        // After system command 61536, the dialog's own handle slot at 32 reads 0.
        Module1.DlgShowhideSeriesOnSysCommand((CDlgShowhideSeries*)series, 61536, 0);
        Assert.Equal(0, *(int*)(series + 32));

        var page = Dialog(600);
        var sheet = Dialog(64);
        // The page's window is parented to the sheet so that OnSetActive can reach it. The sheet
        // records one message, equal to (1136, 0, 4), whose first item is the message number.
        Module1.Windows[*(int*)(page + 32)].Parent = *(int*)(sheet + 32);
        Assert.Equal(1, Module1.DlgSaveReportPage1OnSetActive((CDlgSaveReportPage1*)page));
        Assert.Equal((1136u, 0u, 4), Of(sheet).Received[0]);

        var created = Module1.@new(64);
        // DialogCreate with id 130 and the sheet as parent returns 1 and gives the new object a
        // window whose Id is 130.
        Assert.Equal(1, Module1.DialogCreate((CDialog*)created, 130u, (CWnd*)sheet));
        Assert.Equal(130, Of((byte*)created).Id);
    }

    [Fact]
    public void WindowWrappers()
    {
        // Forty bytes suffice because only the handle at 32 is used. The same object is cast in
        // turn to combo box, window, progress control and message box, and each wrapper acts on
        // the one window record.
        var combo = Dialog(40);
        Of(combo).Items.AddRange(new[] { "alpha", "beta", "ALPS" });
        fixed (char* p = "al")
        {
            // The search starts after index 0, so alpha is skipped. Beta does not match, and ALPS
            // matches regardless of case, giving index 2.
            Assert.Equal(2, Module1.ComboBoxSelectString((CComboBox*)combo, 0, p));
        }
        // Index 5 is past the three items, so the selection fails with -1 and the count stays 3.
        Assert.Equal(-1, Module1.ComboBoxSetCurSel((CComboBox*)combo, 5));
        Assert.Equal(3, Module1.ComboBoxGetCount((CComboBox*)combo));
        Module1.WindowDisable((CWnd*)combo);
        Assert.False(Of(combo).Enabled);
        // The font wrapper keeps its handle at offset 4. SetFont then GetFont returns an object
        // with that same handle, 321.
        var font = (byte*)Module1.@new(8);
        *(int*)(font + 4) = 321;
        Module1.WindowSetFont((CWnd*)combo, (CFont*)font, 1);
        Assert.Equal(321, *(int*)((byte*)Module1.WindowGetFont((CWnd*)combo) + 4));
        Of(combo).Position = 4;
        // SetPos returns the previous position, 4, not the new 9.
        Assert.Equal(4, Module1.ProgressCtrlSetPos((CProgressCtrl*)combo, 9));
        var rect = (tagRECT*)Module1.@new(16);
        // RectConstruct returns its rect, so it feeds MoveWindow directly. Moving to 10,20 to
        // 40,60 gives a client rect whose bottom is 40, that is 60 minus 20.
        Module1.WindowMoveWindow((CWnd*)combo, (tagRECT*)Module1.RectConstruct((CRect*)rect, 10, 20, 40, 60), 0);
        Module1.WindowGetClientRect((CWnd*)combo, rect);
        Assert.Equal(40, rect->bottom);
        // GetSafeHwnd on a null window returns null.
        Assert.True(Module1.WindowGetSafeHwnd(null) == null);
        Of(combo).Style = 0x50;
        // ResetStyle leaves a style of 0x50 as it was.
        Module1.MessageBoxResetStyle((CSysazoMessageBox*)combo);
        Assert.Equal(0x50, Of(combo).Style);
        // The child with id 77 lies two levels down, under a window with id 1. GetDescendant finds
        // it when the last argument is 0 and returns null when it is 1.
        var child = Module1.NewWindow(Module1.NewWindow(*(int*)(combo + 32), 1), 77);
        Assert.Equal(child, *(int*)((byte*)Module1.WindowGetDescendant((CWnd*)combo, 77, 0) + 32));
        Assert.True(Module1.WindowGetDescendant((CWnd*)combo, 77, 1) == null);

        // The tooltip member is at 312, so its handle is the int at 344. The first hide runs while
        // it is still invisible; the second turns it from visible to hidden.
        var grid = Dialog(400);
        *(int*)(grid + 344) = Module1.NewWindow(0, 0);
        Module1.GridCtrlEx1EXTHideToolTip((CBCGPGridCtrlEx1EXT*)grid);
        Of(grid + 312).Visible = true;
        Module1.GridCtrlEx1EXTHideToolTip((CBCGPGridCtrlEx1EXT*)grid);
        Assert.False(Of(grid + 312).Visible);
    }

    [Fact]
    public void DrawingAndFiles()
    {
        // The DC and GDI wrappers keep their handle at offset 4. CreateCompatible with a null
        // source DC returns 1.
        var dc = (CDC*)Module1.@new(8);
        Assert.Equal(1, Module1.DcCreateCompatible(dc, null));
        var bitmap = (CBitmap*)Module1.@new(8);
        *(int*)((byte*)bitmap + 4) = Module1.NewGdiObject(new GdiObject { Kind = "Bitmap", Width = 3, Height = 2 });
        // Selecting returns the bitmap selected before: null the first time, then this bitmap when
        // null is selected back in.
        Assert.True(Module1.DcSelectBitmap(dc, bitmap) == null);
        Assert.Equal(*(int*)((byte*)bitmap + 4), *(int*)((byte*)Module1.DcSelectBitmap(dc, null) + 4));
        var size = stackalloc int[6];
        // GetObject fills 24 bytes. Int index 2 of that block is the bitmap height, 2.
        Assert.Equal(24, Module1.GetObject(Module1.GdiObjectGetSafeHandle((CGdiObject*)bitmap), 24, size));
        Assert.Equal(2, size[2]);
        var rect = new CRect { right = 4, bottom = 4 };
        // The background fill and the BitBlt each add one entry to the DC's Drawn list, which
        // gives the count of 2.
        Module1.NorraLioAppFillSheetBackground(null, dc, rect, 0xFF0000);
        Assert.Equal(1, Module1.DcBitBlt(dc, 0, 0, 4, 4, null, 0, 0, 0xCC0020));
        Assert.Equal(2, Module1.GdiObjects[(int)Module1.DcGetSafeHdc(dc)].Drawn.Count);
        var region = (CRgn*)Module1.@new(8);
        Assert.Equal(1, Module1.RgnCreateRectIndirect(region, (tagRECT*)&rect));

        // GetTempFileName already creates the target file. So CopyFile with fail-if-exists 1
        // returns 0, and with 0 it overwrites the target, which then holds data.
        var from = Path.GetTempFileName();
        var to = Path.GetTempFileName();
        File.WriteAllText(from, "data");
        fixed (char* f = from)
        fixed (char* t = to)
        {
            Assert.Equal(0, Module1.CopyFile(f, t, 1));
            Assert.Equal(1, Module1.CopyFile(f, t, 0));
        }
        Assert.Equal("data", File.ReadAllText(to));
    }

    [Fact]
    public void ControlsAndApplicationObjects()
    {
        // GetTiles returns the same pointer on a second call, so the tiles object is made once and
        // kept. Its byte at 8496 is 1.
        var ctrl = (CBCGPWinUITilesCtrlEx*)Module1.@new(300);
        var tiles = Module1.TilesCtrlExGetTiles(ctrl);
        Assert.True(tiles == Module1.TilesCtrlExGetTiles(ctrl));
        Assert.Equal(1, *((byte*)tiles + 8496));
        // Caption creation stores its argument 12 at offset 4. GetSortImage maps an argument of 1
        // to 5 and 2 to 4.
        Assert.Equal(12, *(int*)((byte*)Module1.TilesExCreateGroupCaption(null, 12) + 4));
        Assert.Equal(5, Module1.GridCtrlEx1EXTGetSortImage(null, 0, 1));
        Assert.Equal(4, Module1.GridCtrlEx1EXTGetSortImage(null, 0, 2));
        var date = (CBCGPDateTimeCtrlEx*)Module1.@new(8);
        // InitState records 0x1F in DateTimeStates, keyed by the control's address.
        Module1.DateTimeCtrlExInitState(date);
        Assert.Equal(0x1Fu, Module1.DateTimeStates[(nint)date]);
        Assert.True(Module1.VisualManagerCreateObject() != null);
        var app = (CWinApp*)Module1.@new(200);
        ((int*)app)[43] = 0x21;
        Assert.Equal(32, Module1.cmg(app));
        Assert.Equal(0, Module1.cmh(app));

        var wrapper = (CDllIsolationWrapperBase*)Module1.@new(16);
        // The wrapper's path at offset 12 is this test assembly's own file, so loading it yields a
        // handle. The first call sets the byte at 8 to 1, and the second returns the same handle.
        var module = typeof(Module1).Assembly.Location;
        fixed (char* p = module)
        {
            Module1.StringAssign((ATL.CStringT*)((byte*)wrapper + 12), p);
        }
        var handle = Module1.DllIsolationWrapperGetModuleHandle(wrapper);
        Assert.True(handle != null);
        Assert.Equal(1, *((byte*)wrapper + 8));
        Assert.True(Module1.DllIsolationWrapperGetModuleHandle(wrapper) == handle);
    }
}
