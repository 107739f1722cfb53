/*
 * P/Invoke declarations for drawing display-highlight overlays as layered popup windows, plus the
 * comctl32 calls for subclassing windows. An overlay is painted in several steps. First the window
 * is created with WS_EX_LAYERED. Next a 32-bit DIB section is created, selected into a memory DC
 * from CreateCompatibleDC, and drawn into, including text via CreateFontW and DrawTextW. Then it
 * is pushed to the screen with UpdateLayeredWindow using ULW_ALPHA and a BLENDFUNCTION.
 * ApplyExcludeFromCaptureLogged is the only member here with logic: it combines the affinity call
 * with an OS build check.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Melrilia;

/// <summary>
/// user32/gdi32/kernel32 calls for the display-highlight overlay windows: a layered popup per
/// display, painted from a 32-bit DIB with per-pixel alpha; and the comctl32 window subclass calls.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Extended styles go in dwExStyle. Layered is required for UpdateLayeredWindow, transparent
    /// lets mouse input fall through, tool window keeps the overlay off the taskbar, and
    /// no-activate stops it taking focus. WS_POPUP is a plain style and belongs in dwStyle.
    /// </summary>
    public const uint WS_EX_LAYERED = 0x00080000;
    public const uint WS_EX_TRANSPARENT = 0x00000020;
    public const uint WS_EX_TOOLWINDOW = 0x00000080;
    public const uint WS_EX_NOACTIVATE = 0x08000000;
    public const uint WS_EX_TOPMOST = 0x00000008;
    public const uint WS_POPUP = 0x80000000;

    /// <summary>
    /// BI_RGB means uncompressed pixels. AC_SRC_ALPHA makes UpdateLayeredWindow blend with each
    /// pixel's own alpha, which GDI expects premultiplied into the colour channels.
    /// </summary>
    public const uint BI_RGB = 0;
    public const uint DIB_RGB_COLORS = 0;
    public const byte AC_SRC_OVER = 0x00;
    public const byte AC_SRC_ALPHA = 0x01;
    public const uint ULW_ALPHA = 0x00000002;

    /// <summary>
    /// FW_* values are the weights passed to CreateFontW, and TRANSPARENT for SetBkMode stops text
    /// from filling its background box.
    /// </summary>
    public const int FW_REGULAR = 400;
    public const int FW_MEDIUM = 500;
    public const int FW_BOLD = 700;
    public const uint DEFAULT_CHARSET = 1;
    public const uint ANTIALIASED_QUALITY = 4;
    public const uint CLEARTYPE_QUALITY = 5;
    public const int TRANSPARENT = 1;

    /// <summary>
    /// DT_VCENTER only takes effect together with DT_SINGLELINE, and DT_NOPREFIX keeps an ampersand
    /// from being drawn as a mnemonic underline.
    /// </summary>
    public const uint DT_LEFT = 0x0000;
    public const uint DT_CENTER = 0x0001;
    public const uint DT_VCENTER = 0x0004;
    public const uint DT_SINGLELINE = 0x0020;
    public const uint DT_NOPREFIX = 0x0800;

    /// <summary>
    /// Private, so it is only applied through ApplyExcludeFromCaptureLogged.
    /// </summary>
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;

    /// <summary>
    /// A window procedure reaches native code as the nint lpfnWndProc, a reference the garbage
    /// collector cannot see, so the delegate instance must be kept alive while the class is in use.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate nint WndProcDelegate(nint hWnd, uint uMsg, nint wParam, nint lParam);

    /// <summary>
    /// biSize must equal the struct size. A negative biHeight gives a top-down DIB whose first row
    /// is the top of the image.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct BITMAPINFO
    {
        public BITMAPINFOHEADER bmiHeader;
        /// <summary>
        /// Placeholder for a one-entry colour table; with BI_RGB at 32 bits per pixel no colour
        /// table is read.
        /// </summary>
        public uint bmiColors; // RGBQUAD[1]
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct POINT
    {
        public int X;
        public int Y;

        public POINT(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SIZE
    {
        public int cx;
        public int cy;

        public SIZE(int cx, int cy)
        {
            this.cx = cx;
            this.cy = cy;
        }
    }

    /// <summary>
    /// BlendFlags must be zero. A SourceConstantAlpha of 255 leaves the per-pixel alpha unscaled,
    /// while 128 would halve every pixel's opacity.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct BLENDFUNCTION
    {
        public byte BlendOp;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public RECT(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }

    /// <summary>
    /// cbSize must be set to the struct's size before RegisterClassExW. The string and procedure
    /// fields are raw pointers, not marshalled managed values.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WNDCLASSEX
    {
        public uint cbSize;
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public nint lpszMenuName;
        public nint lpszClassName;
        public nint hIconSm;
    }

    /// <summary>
    /// Returns 0 on failure; SetLastError lets Marshal.GetLastWin32Error report why.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern nint CreateWindowExW(uint dwExStyle, string lpClassName, string? lpWindowName, uint dwStyle,
        int x, int y, int nWidth, int nHeight, nint hWndParent, nint hMenu, nint hInstance, nint lpParam);

    /// <summary>
    /// Returns the class atom, or 0 if registration failed.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern ushort RegisterClassExW(ref WNDCLASSEX lpwcx);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern nint DefWindowProcW(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern bool DestroyWindow(nint hWnd);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);

    /// <summary>
    /// Attaches a named value to a window, and RemovePropW detaches it and returns the stored
    /// value.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern bool SetPropW(nint hWnd, string lpString, nint hData);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern nint RemovePropW(nint hWnd, string lpString);

    [DllImport("user32.dll", SetLastError = true, ExactSpelling = true)]
    private static extern bool SetWindowDisplayAffinity(nint hWnd, uint dwAffinity);

    /// <summary>
    /// pptDst and psize place the window on screen, and pptSrc is the origin inside the bitmap
    /// selected into hdcSrc. crKey is ignored when dwFlags is ULW_ALPHA.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern bool UpdateLayeredWindow(nint hWnd, nint hdcDst, ref POINT pptDst, ref SIZE psize,
        nint hdcSrc, ref POINT pptSrc, uint crKey, ref BLENDFUNCTION pblend, uint dwFlags);

    /// <summary>
    /// Each DC obtained here must be returned with ReleaseDC on the same window handle.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern nint GetDC(nint hWnd);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern int ReleaseDC(nint hWnd, nint hDC);

    /// <summary>
    /// A cchText of -1 measures the string up to its terminator, which the Unicode marshaller
    /// appends.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern int DrawTextW(nint hdc, string lpchText, int cchText, ref RECT lprc, uint format);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    public static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    public static extern bool DeleteDC(nint hdc);

    /// <summary>
    /// ppvBits receives the pixel memory owned by the returned bitmap, which stays valid only until
    /// DeleteObject on that bitmap.
    /// </summary>
    [DllImport("gdi32.dll", ExactSpelling = true)]
    public static extern nint CreateDIBSection(nint hdc, ref BITMAPINFO pbmi, uint usage, out nint ppvBits,
        nint hSection, uint offset);

    /// <summary>
    /// Returns the object previously selected, which must be selected back before the DC or the new
    /// object is deleted.
    /// </summary>
    [DllImport("gdi32.dll", ExactSpelling = true)]
    public static extern nint SelectObject(nint hdc, nint h);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    public static extern bool DeleteObject(nint ho);

    /// <summary>
    /// A negative cHeight asks for a character height in pixels rather than a cell height.
    /// </summary>
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern nint CreateFontW(int cHeight, int cWidth, int cEscapement, int cOrientation, int cWeight,
        uint bItalic, uint bUnderline, uint bStrikeOut, uint iCharSet, uint iOutPrecision, uint iClipPrecision,
        uint iQuality, uint iPitchAndFamily, string pszFaceName);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    public static extern int SetBkMode(nint hdc, int mode);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    public static extern uint SetTextColor(nint hdc, uint color);

    /// <summary>
    /// Passing null returns the handle of the running executable, the usual hInstance for class
    /// registration and window creation.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern nint GetModuleHandleW(string? lpModuleName);

    /// <summary>COLORREF: 0x00BBGGRR.</summary>
    public static uint Rgb(byte r, byte g, byte b) => r | ((uint)g << 8) | ((uint)b << 16);

    /// <summary>
    /// Keeps the window out of screen captures. True only when that took effect: before
    /// Windows 10 2004 the same call only blacks the window out in captures.
    /// </summary>
    public static bool ApplyExcludeFromCaptureLogged(nint hwnd, ILogger logger, string context)
    {
        // Success alone is not enough, since older builds accept the same affinity value without
        // excluding the window. So the build check runs only after the call succeeds, and either
        // failure returns false.
        if (!SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE))
        {
            // Read immediately after the call, because SetLastError on the import captures the
            // error only for that call.
            logger.LogWarning("{Context}: SetWindowDisplayAffinity failed ({Error}); the window shows in captures",
                context, Marshal.GetLastWin32Error());
            return false;
        }
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
        {
            logger.LogWarning("{Context}: exclude-from-capture needs Windows 10 2004; the window is blacked out in captures instead", context);
            return false;
        }
        logger.LogInformation("{Context}: excluded from screen capture", context);
        return true;
    }

    // Window subclassing, shared by the main window's size limits and the hotkey manager.
    public delegate nint SubclassProc(nint hwnd, uint msg, nuint wParam, nint lParam, nuint subclassId, nuint refData);

    /// <summary>
    /// The marshaller makes a native thunk for the delegate that lives only as long as the delegate
    /// does, so the caller must hold a reference until RemoveWindowSubclass. Removal takes the same
    /// procedure and id pair as installation.
    /// </summary>
    [DllImport("comctl32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWindowSubclass(nint hWnd, SubclassProc pfnSubclass, nuint uIdSubclass, nuint dwRefData);

    [DllImport("comctl32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool RemoveWindowSubclass(nint hWnd, SubclassProc pfnSubclass, nuint uIdSubclass);

    /// <summary>
    /// Subclass procedures pass messages they do not handle here, so the next handler in the chain
    /// still sees them.
    /// </summary>
    [DllImport("comctl32.dll")]
    public static extern nint DefSubclassProc(nint hWnd, uint uMsg, nuint wParam, nint lParam);
}
