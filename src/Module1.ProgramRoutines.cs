/*
 * The program's own routines that the other parts call: the module's start, the GIF block reader
 * of the picture control, the constructors of the tiles, group caption and visual manager
 * objects, the settings and data lists that are emptied, and the dialogs' message maps.
 */
internal partial class Module1
{
    /// <summary>
    /// Runs the start-up chain once, when the module is first used, as a mixed module does when
    /// it loads.
    /// </summary>
    static unsafe Module1()
    {
        var languageSupport = default(CrtImplementationDetails.LanguageSupport);
        LanguageSupportConstruct(&languageSupport);
        try
        {
            Initialize(&languageSupport);
        }
        finally
        {
            LanguageSupportDestruct(&languageSupport);
        }
    }

    internal static double gm_nDataindex;

    /// <summary>
    /// The type of the GIF block at the current offset (152) of the raw data (144), within the
    /// size (148).
    /// </summary>
    internal static unsafe CPictureEx.GIFBlockTypes PictureExGetCurrentBlockType(CPictureEx* picture)
    {
        var data = *(byte**)((nint)picture + 144);
        var offset = *(int*)((nint)picture + 152);
        var size = *(int*)((nint)picture + 148);
        if (offset < 0 || offset >= size)
        {
            return CPictureEx.GIFBlockTypes.GIFBT_Unknown;
        }

        switch (data[offset])
        {
            case 0x2C:
                return CPictureEx.GIFBlockTypes.GIFBT_Image;
            case 0x3B:
                return CPictureEx.GIFBlockTypes.GIFBT_Trailer;
            case 0x21 when offset + 1 < size:
                switch (data[offset + 1])
                {
                    case 0xF9:
                        return CPictureEx.GIFBlockTypes.GIFBT_ControlExt;
                    case 0x01:
                        return CPictureEx.GIFBlockTypes.GIFBT_PlainText;
                    default:
                        return CPictureEx.GIFBlockTypes.GIFBT_Extension;
                }
            default:
                return CPictureEx.GIFBlockTypes.GIFBT_Unknown;
        }
    }

    /// <summary>
    /// The length in bytes of the block at the current offset, its sub-blocks and an image's
    /// local colour table included. 0 for an unknown block, -1 when the block runs past the end.
    /// </summary>
    internal static unsafe int PictureExGetCurrentBlockLength(CPictureEx* picture)
    {
        var data = *(byte**)((nint)picture + 144);
        var offset = *(int*)((nint)picture + 152);
        var size = *(int*)((nint)picture + 148);
        int length;
        switch (PictureExGetCurrentBlockType(picture))
        {
            case CPictureEx.GIFBlockTypes.GIFBT_Trailer:
                return 1;
            case CPictureEx.GIFBlockTypes.GIFBT_Image:
                // The descriptor is 10 bytes; its last byte says whether a local colour table
                // follows and how large it is. The LZW code size byte comes next.
                if (offset + 10 > size)
                {
                    return -1;
                }
                var packed = data[offset + 9];
                length = 10 + ((packed & 0x80) != 0 ? 3 << ((packed & 7) + 1) : 0) + 1;
                break;
            case CPictureEx.GIFBlockTypes.GIFBT_Unknown:
                return 0;
            default:
                length = 2;
                break;
        }

        // Data sub-blocks: a length byte and that many bytes, ended by a zero length.
        while (true)
        {
            if (offset + length >= size)
            {
                return -1;
            }
            var subBlock = data[offset + length];
            length += subBlock + 1;
            if (subBlock == 0)
            {
                return length;
            }
        }
    }

    /// <summary>
    /// The animation loop. With no frames in the vector at +168 it returns at once. Otherwise,
    /// until the stop word at +188 is set, it stores the index of a frame at +184, invalidates the
    /// picture's window (+32) so that its paint draws that frame, and waits the frame's delay
    /// (hundredths of a second, its word at +20) in steps of 10 ms that each look at the stop word;
    /// the first frame follows the last.
    /// </summary>
    internal static unsafe void PictureExAnimate(CPictureEx* picture)
    {
        var frames = (std.jt*)((nint)picture + 168);
        var count = (uint)((*(int*)((nint)frames + 4) - *(int*)frames) / 28);
        if (count == 0)
        {
            return;
        }

        var stop = (int*)((nint)picture + 188);
        for (uint index = 0; *stop == 0; index = (index + 1) % count)
        {
            *(int*)((nint)picture + 184) = (int)index;
            InvalidateRect(*(int*)((nint)picture + 32), null, 0);
            var delay = *(int*)((nint)FramesAt(frames, index) + 20);
            for (var waited = 0; waited < delay && *stop == 0; waited++)
            {
                Sleep(10);
            }
        }
    }

    internal static unsafe AFX_MSGMAP* PictureExGetThisMessageMap() => (AFX_MSGMAP*)StaticRecord("CPictureEx message map");

    internal static unsafe AFX_MSGMAP* DlgFilterGetThisMessageMap() => (AFX_MSGMAP*)StaticRecord("CDlgFilter message map");

    internal static unsafe AFX_MSGMAP* DlgGridToolBarGetThisMessageMap() => (AFX_MSGMAP*)StaticRecord("CDlgGridToolBar message map");

    internal static unsafe AFX_MSGMAP* DlgMainGetThisMessageMap() => (AFX_MSGMAP*)StaticRecord("CDlgMain message map");

    internal static unsafe AFX_MSGMAP* DlgNextBackGetThisMessageMap() => (AFX_MSGMAP*)StaticRecord("CDlgNextBack message map");

    internal static unsafe AFX_MSGMAP* DlgOuterGetThisMessageMap() => (AFX_MSGMAP*)StaticRecord("CDlgOuter message map");

    internal static unsafe AFX_MSGMAP* DlgPleaseWaitGetThisMessageMap() => (AFX_MSGMAP*)StaticRecord("CDlgPleaseWait message map");

    internal static unsafe AFX_MSGMAP* DlgShowhideSeriesGetThisMessageMap() => (AFX_MSGMAP*)StaticRecord("CDlgShowhideSeries message map");

    internal static unsafe AFX_MSGMAP* DlgSqlSettingsGetThisMessageMap() => (AFX_MSGMAP*)StaticRecord("CDlgSqlSettings message map");

    internal static unsafe AFX_MSGMAP* DlgSaveReportPage1GetThisMessageMap() => (AFX_MSGMAP*)StaticRecord("CDlgSaveReportPage1 message map");

    internal static unsafe AFX_MSGMAP* MessageBoxGetThisMessageMap() => (AFX_MSGMAP*)StaticRecord("CSysazoMessageBox message map");

    internal static unsafe CBCGPWinUITilesEx* TilesExConstruct(CBCGPWinUITilesEx* tiles) => tiles;

    /// <summary>The group caption keeps its group id at +4.</summary>
    internal static unsafe CBCGPWinUITilesGroupCaptionEx* GroupCaptionExConstruct(CBCGPWinUITilesGroupCaptionEx* caption, int nGroupID)
    {
        *(int*)((nint)caption + 4) = nGroupID;
        return caption;
    }

    internal static unsafe CSysazoVisualManager* VisualManagerConstruct(CSysazoVisualManager* visualManager) => visualManager;

    /// <summary>
    /// Frees a settings section: each key of the list at +4 (its name and value, then the key),
    /// the list's blocks, and the section's name.
    /// </summary>
    internal static unsafe void IniSectionDestruct(CIniFile.CIniSection* section)
    {
        var node = *(int**)((nint)section + 8);
        while (node != null)
        {
            var key = (ATL.CStringT*)node[2];
            if (key != null)
            {
                StringDestruct(key);
                StringDestruct((ATL.CStringT*)((nint)key + 4));
                delete(key);
            }
            node = (int*)*node;
        }

        PointerListRemoveAll((PointerList*)((nint)section + 4));
        StringDestruct((ATL.CStringT*)section);
    }

    /// <summary>Empties a list whose elements own nothing: the nodes go with the blocks.</summary>
    internal static unsafe void PointerListRemoveAll(PointerList* list)
    {
        *(int*)((nint)list + 12) = 0;
        *(int*)((nint)list + 16) = 0;
        *(int*)((nint)list + 8) = 0;
        *(int*)((nint)list + 4) = 0;
        PlexFreeDataChain(*(int*)((nint)list + 20));
        *(int*)((nint)list + 20) = 0;
    }
}
