// Stand-in for the Win32 API. No windowing system runs here, so windows are rows of a table
// (handle, parent, id, style, rectangle, flags, font, text, combo items, progress position,
// received messages, timers), and device contexts and GDI objects are rows of another. Drawing
// calls are recorded on their device context, not rendered.
using System;
using System.Collections.Generic;
using System.IO;

internal struct HWND__ { }
internal struct HDC__ { }
internal struct HINSTANCE__ { }
internal struct tagMSG { }
internal struct tagNMHDR { }
internal struct _GUID { }

internal struct tagRECT
{
    internal int left;
    internal int top;
    internal int right;
    internal int bottom;
}

internal sealed class Window
{
    internal int Parent;
    internal int Id;
    internal int Style;
    internal tagRECT Rect;
    internal bool Visible;
    internal bool Enabled = true;
    internal bool Iconic;
    internal bool Invalidated;
    internal int Font;
    internal string Text = "";
    internal List<string> Items = new List<string>();
    internal int Selection = -1;
    internal int Position;
    internal List<(uint Message, uint WParam, int LParam)> Received = new List<(uint, uint, int)>();
    internal HashSet<uint> Timers = new HashSet<uint>();
}

internal sealed class GdiObject
{
    internal string Kind;
    internal int Width;
    internal int Height;
    internal uint Color;
    internal tagRECT Rect;
    internal int Bitmap;
    internal List<string> Drawn = new List<string>();
}

internal static unsafe partial class Module1
{
    internal static readonly Dictionary<int, Window> Windows = new Dictionary<int, Window>();
    internal static readonly Dictionary<int, GdiObject> GdiObjects = new Dictionary<int, GdiObject>();
    private static int lastHandle = 0x1000;

    internal static int NewWindow(int parent, int id)
    {
        var handle = ++lastHandle;
        Windows[handle] = new Window { Parent = parent, Id = id };
        return handle;
    }

    internal static int NewGdiObject(GdiObject gdiObject)
    {
        var handle = ++lastHandle;
        GdiObjects[handle] = gdiObject;
        return handle;
    }

    private static Window WindowOf(int handle) => Windows.TryGetValue(handle, out var window) ? window : null;

    internal static int SendMessageW(HWND__* hWnd, uint message, uint wParam, int lParam) => SendMessageW((int)hWnd, message, wParam, lParam);

    internal static int SendMessageW(IntPtr hWnd, uint message, uint wParam, int lParam) => SendMessageW((int)hWnd, message, wParam, lParam);

    internal static int SendMessageW(int hWnd, uint message, uint wParam, int lParam)
    {
        var window = WindowOf(hWnd);
        if (window == null)
        {
            return 0;
        }
        switch (message)
        {
            case 48: // WM_SETFONT
                window.Font = (int)wParam;
                return 0;
            case 49: // WM_GETFONT
                return window.Font;
            case 326: // CB_GETCOUNT
                return window.Items.Count;
            case 333: // CB_SELECTSTRING: the first item after wParam that starts with the text
                var prefix = new string((char*)lParam);
                for (var i = 1; i <= window.Items.Count; i++)
                {
                    var index = ((int)wParam + i) % window.Items.Count;
                    if (window.Items[index].StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        return window.Selection = index;
                    }
                }
                return -1;
            case 334: // CB_SETCURSEL
                window.Selection = (int)wParam < window.Items.Count ? (int)wParam : -1;
                return window.Selection;
            case 1026: // PBM_SETPOS
                var previous = window.Position;
                // The position is not clamped here; a real progress bar clamps it to its range.
                window.Position = (int)wParam;
                return previous;
            default:
                window.Received.Add((message, wParam, lParam));
                return 0;
        }
    }

    internal static int PostMessageW(HWND__* hWnd, uint message, uint wParam, int lParam) => PostMessageW((int)hWnd, message, wParam, lParam);

    /// <summary>
    /// Posting adds to the same Received list as an unhandled send, and it does so at once. Unlike
    /// a real queue, the two cannot be told apart or reordered here.
    /// </summary>
    internal static int PostMessageW(int hWnd, uint message, uint wParam, int lParam)
    {
        var window = WindowOf(hWnd);
        window?.Received.Add((message, wParam, lParam));
        return window == null ? 0 : 1;
    }

    internal static int EnableWindow(HWND__* hWnd, int bEnable)
    {
        var window = WindowOf((int)hWnd);
        if (window == null)
        {
            return 0;
        }
        var wasDisabled = !window.Enabled;
        window.Enabled = bEnable != 0;
        return wasDisabled ? 1 : 0;
    }

    internal static int GetClientRect(HWND__* hWnd, tagRECT* lpRect)
    {
        var window = WindowOf((int)hWnd);
        if (window == null)
        {
            return 0;
        }
        // The client size equals the whole window rectangle here, since no border or caption is
        // taken away as Windows does.
        SetRect(lpRect, 0, 0, window.Rect.right - window.Rect.left, window.Rect.bottom - window.Rect.top);
        return 1;
    }

    internal static int GetWindowRect(HWND__* hWnd, tagRECT* lpRect)
    {
        var window = WindowOf((int)hWnd);
        if (window == null)
        {
            return 0;
        }
        *lpRect = window.Rect;
        return 1;
    }

    internal static int MoveWindow(HWND__* hWnd, int x, int y, int nWidth, int nHeight, int bRepaint)
    {
        var window = WindowOf((int)hWnd);
        if (window == null)
        {
            return 0;
        }
        // Rect keeps the coordinates as given. GetWindowRect returns them unchanged rather than in
        // screen coordinates, which is what Windows gives for child windows.
        window.Rect = new tagRECT { left = x, top = y, right = x + nWidth, bottom = y + nHeight };
        window.Invalidated |= bRepaint != 0;
        return 1;
    }

    internal static int KillTimer(HWND__* hWnd, uint uIDEvent) => WindowOf((int)hWnd)?.Timers.Remove(uIDEvent) == true ? 1 : 0;

    internal static int InvalidateRect(int hWnd, tagRECT* lpRect, int bErase)
    {
        var window = WindowOf(hWnd);
        if (window == null)
        {
            return 0;
        }
        window.Invalidated = true;
        return 1;
    }

    internal static int IsWindowVisible(int hWnd) => WindowOf(hWnd)?.Visible == true ? 1 : 0;

    internal static int IsIconic(int hWnd) => WindowOf(hWnd)?.Iconic == true ? 1 : 0;

    internal static HWND__* GetParent(int hWnd) => (HWND__*)(WindowOf(hWnd)?.Parent ?? 0);

    /// <summary>
    /// Only index -16, the style, is kept. Every other index, the extended style among them, reads
    /// 0 and cannot be set.
    /// </summary>
    internal static int GetWindowLongW(IntPtr hWnd, int nIndex) => nIndex == -16 ? WindowOf((int)hWnd)?.Style ?? 0 : 0;

    internal static int SetWindowLongW(IntPtr hWnd, int nIndex, int dwNewLong)
    {
        var window = WindowOf((int)hWnd);
        if (window == null || nIndex != -16)
        {
            return 0;
        }
        var previous = window.Style;
        window.Style = dwNewLong;
        return previous;
    }

    internal static int OffsetRect(tagRECT* lprc, int dx, int dy)
    {
        if (lprc == null)
        {
            return 0;
        }
        lprc->left += dx;
        lprc->right += dx;
        lprc->top += dy;
        lprc->bottom += dy;
        return 1;
    }

    internal static int IsRectEmpty(tagRECT* lprc) => lprc == null || lprc->right <= lprc->left || lprc->bottom <= lprc->top ? 1 : 0;

    internal static int SetRect(tagRECT* lprc, int xLeft, int yTop, int xRight, int yBottom)
    {
        if (lprc == null)
        {
            return 0;
        }
        *lprc = new tagRECT { left = xLeft, top = yTop, right = xRight, bottom = yBottom };
        return 1;
    }

    private static GdiObject GdiObjectOf(IntPtr handle) => GdiObjects.TryGetValue((int)handle, out var gdiObject) ? gdiObject : null;

    internal static int BitBlt(IntPtr hdc, int x, int y, int cx, int cy, IntPtr hdcSrc, int x1, int y1, uint rop)
    {
        var dc = GdiObjectOf(hdc);
        dc?.Drawn.Add($"BitBlt {x},{y} {cx}x{cy} from {hdcSrc} at {x1},{y1} rop {rop:X}");
        return dc == null ? 0 : 1;
    }

    internal static IntPtr CreateCompatibleDC(IntPtr hdc)
    {
        if (hdc != IntPtr.Zero && GdiObjectOf(hdc) == null)
        {
            return IntPtr.Zero;
        }
        // The new DC holds no bitmap, where Windows selects a 1-by-1 monochrome bitmap into it.
        return (IntPtr)NewGdiObject(new GdiObject { Kind = "DC" });
    }

    internal static int FillRect(IntPtr hDC, tagRECT* lprc, IntPtr hbr)
    {
        var dc = GdiObjectOf(hDC);
        var brush = GdiObjectOf(hbr);
        if (dc == null || brush == null)
        {
            return 0;
        }
        dc.Drawn.Add($"Fill {lprc->left},{lprc->top},{lprc->right},{lprc->bottom} {brush.Color:X6}");
        return 1;
    }

    internal static IntPtr CreateRectRgnIndirect(tagRECT* lprect) => (IntPtr)NewGdiObject(new GdiObject { Kind = "Region", Rect = *lprect });

    /// <summary>Writes a BITMAP (24 bytes) or a LOGBRUSH (12 bytes); a null buffer asks the size.</summary>
    internal static int GetObjectW(void* h, int c, void* pv)
    {
        var gdiObject = GdiObjectOf((IntPtr)h);
        var size = gdiObject?.Kind == "Bitmap" ? 24 : gdiObject?.Kind == "Brush" ? 12 : 0;
        if (pv == null || size == 0)
        {
            return size;
        }
        if (c < size)
        {
            return 0;
        }
        var fields = (int*)pv;
        ZeroBytes(pv, (uint)size);
        if (gdiObject.Kind == "Bitmap")
        {
            fields[1] = gdiObject.Width;
            fields[2] = gdiObject.Height;
            fields[3] = gdiObject.Width * 4;
            *(short*)(fields + 4) = 1;
            *((short*)(fields + 4) + 1) = 32;
        }
        else
        {
            fields[1] = (int)gdiObject.Color;
        }
        return size;
    }

    internal static int CopyFileW(char* lpExistingFileName, char* lpNewFileName, int bFailIfExists)
    {
        try
        {
            File.Copy(new string(lpExistingFileName), new string(lpNewFileName), bFailIfExists == 0);
            return 1;
        }
        catch (IOException)
        {
            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Nothing is closed here: any nonzero handle answers 1, even one already closed.
    /// </summary>
    internal static int CloseHandle(IntPtr hObject) => hObject != IntPtr.Zero ? 1 : 0;

    internal static IntPtr GetCurrentProcess() => (IntPtr)(-1);

    /// <summary>Ends this process for real when handed its own pseudo-handle.</summary>
    internal static int TerminateProcess(IntPtr hProcess, uint uExitCode)
    {
        if (hProcess != (IntPtr)(-1))
        {
            return 0;
        }
        Environment.Exit((int)uExitCode);
        return 1;
    }

    internal static void Sleep(uint dwMilliseconds) => System.Threading.Thread.Sleep((int)dwMilliseconds);

    private static readonly Dictionary<string, int> modules = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only names loaded through LoadLibraryW are found, so a null name gives null here. Windows
    /// would answer a null name with the executable's handle.
    /// </summary>
    internal static HINSTANCE__* GetModuleHandleW(char* lpModuleName) => modules.TryGetValue(new string(lpModuleName), out var handle) ? (HINSTANCE__*)handle : null;

    /// <summary>Loads a module that lies on disk as a file of that name.</summary>
    internal static HINSTANCE__* LoadLibraryW(char* lpLibFileName)
    {
        var name = new string(lpLibFileName);
        if (!File.Exists(name))
        {
            return null;
        }
        // No search path is used and nothing is loaded. Each call hands out a fresh handle with no
        // reference count, so loading the same name again replaces its handle.
        return (HINSTANCE__*)(modules[name] = ++lastHandle);
    }
}
