// The program's own native classes and the list types it instantiates, opaque: their fields are
// reached through byte offsets in the Module1 routines.
internal struct CDlgMain { }
internal struct CDlgFilter { }
internal struct CDlgGridToolBar { }
internal struct CDlgNextBack { }
internal struct CDlgOuter { }
internal struct CDlgPleaseWait { }
internal struct CDlgSaveReportPage1 { }
internal struct CDlgShowhideSeries { }
internal struct CDlgSqlSettings { }
internal struct CSysazoMessageBox { }
internal struct CSysazoVisualManager { }
internal struct CNorraLioApp { }
internal struct CHtmlReport { }
internal struct CTileHandler { }
internal struct CRegistryHandling { }
internal struct ST_ShowHideSeries { }
internal struct stDCSettings { }
internal struct CBCGPButtonCheck { }
internal struct CBCGPChartCtrlEx { }
internal struct CBCGPChartVisualObjectEx { }
internal struct CBCGPDateTimeCtrlEx { }
internal struct CBCGPGridCtrlEx1EXT { }
internal struct CBCGPGridItemSelection { }
internal struct CBCGPReportCtrlEX { }
internal struct CBCGPReportCtrlHight { }
internal struct CBCGPWinUITileExFilter { }
internal struct CBCGPWinUITilesCtrlBottomEx { }
internal struct CBCGPWinUITilesCtrlEx { }
internal struct CBCGPWinUITilesEx { }
internal struct CBCGPWinUITilesGroupCaptionEx { }

// Settings file: a CStdioFile (handle at +4, path at +12) with a list of sections at +44. A
// section holds its name at +0 and a list of keys at +4; a key holds its name and its value.
internal struct CIniFile
{
    internal struct CIniSection
    {
        internal struct CIniKey { }
    }
}

// Raw GIF data at +144, its size at +148, the current offset at +152, the frame vector at +168,
// the index of the frame on show at +184, the stop request word at +188, the GIF flag at +216.
internal struct CPictureEx
{
    internal struct TFrame { }

    internal enum GIFBlockTypes
    {
        GIFBT_Image,
        GIFBT_ControlExt,
        GIFBT_PlainText,
        GIFBT_Extension,
        GIFBT_Trailer,
        GIFBT_Unknown,
    }
}

// A managed object that native code keeps through a GCHandle.
internal class CSQLShell { }

// CList, CArray and gcroot instantiations.
internal struct StringList { internal struct CNode { } }
internal struct ab { }
internal struct IniSectionList { internal struct CNode { } }
internal struct ColorList { internal struct CNode { } }
internal struct ChartSeriesList { internal struct CNode { } }
internal struct IntList { internal struct CNode { } }
internal struct SQLShellRoot { }
internal struct StringMap { internal struct CAssoc { } }
internal struct TileFilterList { internal struct CNode { } }
internal struct PointerList { }
internal struct WindowArray { }
