using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using RecordKit.Sources;

namespace Melrilia.Services.DisplayHighlight;

/// <summary>
/// A per-display layered, click-through, topmost overlay placed at the exact
/// display bounds. The selected display gets an indigo stroke and a
/// "&lt;Display icon&gt; &lt;Name&gt;" badge; the other displays are dimmed (or
/// left clear), and a countdown digit can be drawn centred on the display.
///
/// Pixel drawing: DIBSection (32-bit BGRA, top-down DIB) + UpdateLayeredWindow
/// with per-pixel premultiplied alpha at the display's physical-pixel origin.
/// </summary>
internal sealed class DisplayHighlightWindow : IDisposable
{
    // Logical sizes (device-independent px). Actual drawn sizes multiply by the
    // display's scale factor so the overlay reads the same at every DPI.
    private const int StrokeThicknessLogical = 4;
    private const int BadgePaddingHorizontalLogical = 16;
    private const int BadgePaddingVerticalLogical = 8;
    private const int BadgeIconGapLogical = 12;
    private const int BadgeFontHeightLogical = 14;
    private const int BadgeIconFontHeightLogical = 18;
    private const int CountdownFontHeightLogical = 200;

    // Indigo 5E51F8 accent.
    private const byte AccentR = 0x5E;
    private const byte AccentG = 0x51;
    private const byte AccentB = 0xF8;

    // Segoe MDL2 Assets "Display" glyph (E7F4).
    private const string DisplayGlyph = "\uE7F4";

    private static ushort s_classAtom;
    // Keep a strong handle on the managed delegate so GC can't collect it while
    // the window class is still registered.
    private static NativeMethods.WndProcDelegate? s_wndProcHolder;
    private const string ClassName = "MelriliaDisplayHighlightOverlay";

    private readonly ILogger _logger;

    private nint _hwnd;
    private RKDisplay _display;
    private bool _isSelected;
    private bool _isRecording;
    private bool _isCountingDown;
    private int? _countdownNumber;
    private bool _disposed;

    private const string NonRudeProperty = "NonRudeHWND";

    /// <summary>True if the exclude-from-capture display affinity was applied
    /// when the overlay window was created.</summary>
    public bool CaptureExclusionEffective { get; private set; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            Paint();
        }
    }

    public bool IsRecording
    {
        get => _isRecording;
        set
        {
            if (_isRecording == value) return;
            _isRecording = value;
            // Recording only changes the selected display's output (badge hidden, or everything
            // cleared), so unselected overlays skip the repaint.
            if (_isSelected) Paint();
        }
    }

    private bool _dimNonSelected = true;
    public bool DimNonSelected
    {
        get => _dimNonSelected;
        set
        {
            if (_dimNonSelected == value) return;
            _dimNonSelected = value;
            if (!_isSelected) Paint();
        }
    }

    // Countdown state lets the host push per-tick "3, 2, 1" to the selected
    // (or countdown target) overlay without tearing it down.
    public bool IsCountingDown
    {
        get => _isCountingDown;
        set
        {
            if (_isCountingDown == value) return;
            _isCountingDown = value;
            // A countdown on a display that is neither selected nor the target draws nothing, so
            // no repaint is needed.
            if (_isSelected || _isCountdownTarget) Paint();
        }
    }

    /// <summary>
    /// True on the display designated to show the countdown digit even when it
    /// isn't the selected display. The digit draws centred on that display.
    /// </summary>
    private bool _isCountdownTarget;
    public bool IsCountdownTarget
    {
        get => _isCountdownTarget;
        set
        {
            if (_isCountdownTarget == value) return;
            _isCountdownTarget = value;
            Paint();
        }
    }

    public int? CountdownNumber
    {
        get => _countdownNumber;
        set
        {
            if (_countdownNumber == value) return;
            _countdownNumber = value;
            if ((_isSelected || _isCountdownTarget) && _isCountingDown)
            {
                Paint();
            }
        }
    }

    public DisplayHighlightWindow(RKDisplay display, bool isSelected, ILogger logger)
    {
        _display = display;
        _isSelected = isSelected;
        _logger = logger;

        EnsureClassRegistered();

        // Exstyle: WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TOPMOST
        // Style: WS_POPUP so the window can be positioned at virtual-screen
        // coordinates (which may be negative).
        _hwnd = NativeMethods.CreateWindowExW(
            NativeMethods.WS_EX_LAYERED | NativeMethods.WS_EX_TRANSPARENT |
            NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE |
            NativeMethods.WS_EX_TOPMOST,
            ClassName,
            null,
            NativeMethods.WS_POPUP,
            _display.Bounds.X,
            _display.Bounds.Y,
            _display.Bounds.Width,
            _display.Bounds.Height,
            nint.Zero,
            nint.Zero,
            NativeMethods.GetModuleHandleW(null),
            nint.Zero);

        // GetLastWin32Error is read right away, before any other call could replace the error
        // code.
        if (_hwnd == nint.Zero)
        {
            var lastError = Marshal.GetLastWin32Error();
            throw new InvalidOperationException($"CreateWindowExW failed: {lastError}");
        }

        // Keep the overlay out of screen captures where the OS supports it.
        CaptureExclusionEffective = NativeMethods.ApplyExcludeFromCaptureLogged(
            _hwnd,
            _logger,
            $"DisplayHighlightOverlay[{_display.Name}]");

        // Mark the full-display overlay as non-rude so the shell doesn't treat it
        // as a full-screen application.
        NativeMethods.SetPropW(_hwnd, NonRudeProperty, new IntPtr(1));

        // This paints before showing so the first visible frame already has layered content rather
        // than an empty window.
        Paint();
        NativeMethods.ShowWindow(_hwnd, 4); // SW_SHOWNOACTIVATE
    }

    /// <summary>
    /// Moves the overlay to the new bounds of the display and repaints it.
    /// </summary>
    public void UpdateDisplay(RKDisplay display)
    {
        _display = display;
        // 20 is SWP_NOZORDER (4) | SWP_NOACTIVATE (16), so the topmost position and the foreground
        // focus are left as they are.
        NativeMethods.SetWindowPos(
            _hwnd,
            nint.Zero,
            display.Bounds.X,
            display.Bounds.Y,
            display.Bounds.Width,
            display.Bounds.Height,
            20u); // SWP_NOZORDER | SWP_NOACTIVATE
        Paint();
    }

    /// <summary>
    /// Paints one display, internal use only.
    /// </summary>
    private void Paint()
    {
        var bounds = _display.Bounds;
        var width = bounds.Width;
        var height = bounds.Height;
        // A zero or negative size would make CreateDIBSection fail, so nothing is painted and the
        // window keeps its last contents.
        if (width <= 0 || height <= 0) return;

        var screenDc = NativeMethods.GetDC(nint.Zero);
        var memDc = NativeMethods.CreateCompatibleDC(screenDc);

        // A negative biHeight makes a top-down DIB, so row 0 is the top of the display and
        // indexing is y * width + x. Each pixel is 32 bits, as BGRA in memory and read as
        // 0xAARRGGBB.
        var bmi = new NativeMethods.BITMAPINFO
        {
            bmiHeader = new NativeMethods.BITMAPINFOHEADER
            {
                biSize = (uint)Marshal.SizeOf<NativeMethods.BITMAPINFOHEADER>(),
                biWidth = width,
                biHeight = -height,
                biPlanes = 1,
                biBitCount = 32,
                biCompression = NativeMethods.BI_RGB,
            },
        };

        var dibSection = NativeMethods.CreateDIBSection(
            memDc,
            ref bmi,
            NativeMethods.DIB_RGB_COLORS,
            out var bits,
            nint.Zero,
            0);

        var oldObject = NativeMethods.SelectObject(memDc, dibSection);

        // Every painter overwrites all pixels of the new DIB first, because its initial contents
        // are not relied on here.
        try
        {
            if (_isSelected)
            {
                PaintSelected(bits, width, height, memDc);
            }
            else if (_isCountdownTarget)
            {
                // The countdown target shows the digit on a clear fill even
                // though it isn't the selected display.
                PaintCountdownOnly(bits, width, height, memDc);
            }
            else
            {
                PaintDim(bits, width, height);
            }

            // UpdateLayeredWindow also moves the window to this origin and size. This keeps it
            // aligned with the display even if a SetWindowPos changed it.
            var dstPoint = new NativeMethods.POINT(_display.Bounds.X, _display.Bounds.Y);
            var srcPoint = new NativeMethods.POINT(0, 0);
            var size = new NativeMethods.SIZE(width, height);
            var blend = new NativeMethods.BLENDFUNCTION
            {
                BlendOp = NativeMethods.AC_SRC_OVER,
                BlendFlags = 0,
                SourceConstantAlpha = 255,
                AlphaFormat = NativeMethods.AC_SRC_ALPHA,
            };

            NativeMethods.UpdateLayeredWindow(
                _hwnd,
                screenDc,
                ref dstPoint,
                ref size,
                memDc,
                ref srcPoint,
                0,
                ref blend,
                NativeMethods.ULW_ALPHA);
        }
        finally
        {
            // Order matters: the DIB must be deselected before DeleteObject, and the memory DC is
            // deleted before the screen DC is released.
            NativeMethods.SelectObject(memDc, oldObject);
            NativeMethods.DeleteObject(dibSection);
            NativeMethods.DeleteDC(memDc);
            NativeMethods.ReleaseDC(nint.Zero, screenDc);
        }
    }

    /// <summary>
    /// Non-selected display: fills with a 40 % black dim when dimming is on,
    /// otherwise clears to fully transparent.
    /// </summary>
    private unsafe void PaintDim(nint bits, int width, int height)
    {
        var p = (uint*)bits.ToPointer();
        // 0x66 is alpha 102 (40 %). Black premultiplied leaves the colour bytes zero. When dimming
        // is off, a zero pixel is fully transparent, so the display looks untouched but the window
        // stays in place.
        var fill = _dimNonSelected ? 0x66000000u : 0u;
        var total = width * height;
        for (var i = 0; i < total; i++) p[i] = fill;
    }

    /// <summary>
    /// Countdown-target display only: clear to transparent and, while counting
    /// down, draw the accent tint and the digit.
    /// </summary>
    private unsafe void PaintCountdownOnly(nint bits, int width, int height, nint memDc)
    {
        var p = (uint*)bits.ToPointer();
        var total = width * height;

        for (var i = 0; i < total; i++) p[i] = 0u;

        if (!_isCountingDown) return;

        // 40% tint overlay underneath the digit. Same indigo as the selected
        // overlay stroke.
        CompositeTintAccent40OverDib(bits, width, height);
        if (_countdownNumber is { } n)
            DrawCountdownNumber(bits, width, height, memDc, n);
    }

    /// <summary>
    /// Paints the selected display: clears to transparent (hole), then draws the
    /// indigo stroke, the badge when not recording, and (if counting down) the
    /// tint and the digit.
    /// </summary>
    private unsafe void PaintSelected(nint bits, int width, int height, nint memDc)
    {
        var p = (uint*)bits.ToPointer();
        var totalPixels = width * height;

        // Clear everything to transparent — UpdateLayeredWindow treats premultiplied
        // alpha 0 as fully transparent.
        {
            for (var i = 0; i < totalPixels; i++) p[i] = 0u;
        }

        // Without capture exclusion the overlay would show up in the recording,
        // so it stays fully transparent while recording.
        if (!CaptureExclusionEffective && _isRecording && !_isCountingDown) return;

        // Rounds the logical thickness to device pixels and keeps at least one pixel. For example,
        // 4 at a scale factor of 1.25 gives 5, and 4 at 0.1 would round to 0 and is raised to 1.
        var stroke = (int)Math.Round(StrokeThicknessLogical * _display.ScaleFactor);
        if (stroke < 1) stroke = 1;
        DrawStrokeRect(bits, width, height, 0, stroke);

        if (!_isRecording)
        {
            DrawBadge(bits, width, height, memDc);
        }

        if (_isCountingDown)
        {
            CompositeTintAccent40OverDib(bits, width, height);
            if (_countdownNumber is { } number)
                DrawCountdownNumber(bits, width, height, memDc, number);
        }
    }

    /// <summary>
    /// Stamps an indigo stroke border of the given thickness, inset from the edges.
    /// </summary>
    private static unsafe void DrawStrokeRect(nint bits, int width, int height, int inset, int stroke)
    {
        var pixel = MakePremulPixel(AccentR, AccentG, AccentB, 0xff);

        // Top row
        FillRect(bits, width, height, inset, inset, width - inset, inset + stroke, pixel);
        // Bottom row
        FillRect(bits, width, height, inset, height - inset - stroke, width - inset, height - inset, pixel);
        // Left column
        FillRect(bits, width, height, inset, inset + stroke, inset + stroke, height - inset - stroke, pixel);
        // Right column
        FillRect(bits, width, height, width - inset - stroke, inset + stroke, width - inset, height - inset - stroke, pixel);
    }

    /// <summary>
    /// Draws the "&lt;Display icon&gt; &lt;DisplayName&gt;" tag at the top-left
    /// of the display's bounds, clamped to the display size.
    /// </summary>
    private unsafe void DrawBadge(nint bits, int width, int height, nint memDc)
    {
        var scale = _display.ScaleFactor;
        var paddingX = (int)Math.Round(BadgePaddingHorizontalLogical * scale);
        var paddingY = (int)Math.Round(BadgePaddingVerticalLogical * scale);
        var gap = (int)Math.Round(BadgeIconGapLogical * scale);
        var fontHeight = (int)Math.Round(BadgeFontHeightLogical * scale);
        var iconFontHeight = (int)Math.Round(BadgeIconFontHeightLogical * scale);

        var nameFont = NativeMethods.CreateFontW(
            -fontHeight,
            0,
            0,
            0,
            NativeMethods.FW_MEDIUM,
            0u,
            0u,
            0u,
            NativeMethods.DEFAULT_CHARSET,
            0,
            0,
            NativeMethods.CLEARTYPE_QUALITY,
            0,
            "Segoe UI");

        var iconFont = NativeMethods.CreateFontW(
            -iconFontHeight,
            0,
            0,
            0,
            NativeMethods.FW_REGULAR,
            0u,
            0u,
            0u,
            NativeMethods.DEFAULT_CHARSET,
            0,
            0,
            NativeMethods.CLEARTYPE_QUALITY,
            0,
            "Segoe MDL2 Assets");

        try
        {
            var name = _display.Name ?? string.Empty;
            // This is a rough width guess of 0.55 em per character, not a text measurement, so
            // long names can be cut at the badge's right padding by DrawTextW clipping. An empty
            // name still leaves room for the icon and both paddings.
            var estimatedNameWidth = (int)(name.Length * fontHeight * 0.55);
            var iconWidth = iconFontHeight;

            var badgeWidth = paddingX + iconWidth + gap + estimatedNameWidth + paddingX;
            var badgeHeight = paddingY + Math.Max(fontHeight, iconFontHeight) + paddingY;

            // This clamps the badge to the display so FillRect and ForceBadgeAlphaOpaque never
            // write past the DIB. The text rects may then be narrower than the text, or inverted.
            if (badgeWidth > width) badgeWidth = width;
            if (badgeHeight > height) badgeHeight = height;

            var badgeX = 0;
            var badgeY = 0;
            var badgeRight = badgeX + badgeWidth;
            var badgeBottom = badgeY + badgeHeight;

            var fillPixel = MakePremulPixel(AccentR, AccentG, AccentB, 0xff);
            FillRect(bits, width, height, badgeX, badgeY, badgeRight, badgeBottom, fillPixel);

            var oldIconFont = NativeMethods.SelectObject(memDc, iconFont);
            NativeMethods.SetBkMode(memDc, NativeMethods.TRANSPARENT);
            NativeMethods.SetTextColor(memDc, NativeMethods.Rgb(0xff, 0xff, 0xff));
            var iconRect = new NativeMethods.RECT(
                badgeX + paddingX,
                badgeY + paddingY,
                badgeX + paddingX + iconWidth,
                badgeBottom - paddingY);
            NativeMethods.DrawTextW(
                memDc,
                DisplayGlyph,
                DisplayGlyph.Length,
                ref iconRect,
                NativeMethods.DT_LEFT | NativeMethods.DT_SINGLELINE | NativeMethods.DT_VCENTER | NativeMethods.DT_NOPREFIX);

            NativeMethods.SelectObject(memDc, nameFont);
            var textLeft = badgeX + paddingX + iconWidth + gap;
            // The name rect starts 4 logical px above the padding. This shifts the vertically
            // centred text up relative to the icon rect.
            var nameTextRect = new NativeMethods.RECT(textLeft, badgeY + paddingY - (int)Math.Round(4d * scale), badgeRight - paddingX, badgeBottom - paddingY);
            NativeMethods.DrawTextW(
                memDc,
                name,
                name.Length,
                ref nameTextRect,
                NativeMethods.DT_LEFT | NativeMethods.DT_SINGLELINE | NativeMethods.DT_VCENTER | NativeMethods.DT_NOPREFIX);

            NativeMethods.SelectObject(memDc, oldIconFont);

            // GDI may have left alpha=0 in DIB bytes it drew. Force alpha 0xFF for
            // every pixel in the badge bounding box so the badge stays visible after
            // premultiplied UpdateLayeredWindow.
            ForceBadgeAlphaOpaque(bits, width, height, badgeX, badgeY, badgeRight, badgeBottom);
        }
        finally
        {
            NativeMethods.DeleteObject(nameFont);
            NativeMethods.DeleteObject(iconFont);
        }
    }

    /// <summary>
    /// Composites a 40 % premultiplied indigo tint over every pixel of the DIB
    /// (source-over).
    /// </summary>
    private static unsafe void CompositeTintAccent40OverDib(nint bits, int width, int height)
    {
        // 255 * 0.40 truncates to 102, and 153 is left for the existing pixel. The premultiplied
        // indigo source becomes R 0x5E*102/255 = 37, G 32, B 99, A 102.
        const int topAlpha = (int)(255.0 * 0.40);
        const int invTopAlpha = 255 - topAlpha;
        var srcR = (uint)(AccentR * topAlpha / 255);
        var srcG = (uint)(AccentG * topAlpha / 255);
        var srcB = (uint)(AccentB * topAlpha / 255);
        const uint srcA = (uint)topAlpha;

        var p = (uint*)bits.ToPointer();
        var n = width * height;
        for (var i = 0; i < n; i++)
        {
            var v = p[i];
            var dstA = (v >> 24) & 0xff;
            var dstR = (v >> 16) & 0xff;
            var dstG = (v >> 8) & 0xff;
            var dstB = v & 0xff;

            // This is source-over in premultiplied space. Each channel stays at or below 255
            // because src + dst*(255 - a)/255 is at most a + (255 - a).
            var outA = srcA + dstA * (uint)invTopAlpha / 255;
            var outR = srcR + dstR * (uint)invTopAlpha / 255;
            var outG = srcG + dstG * (uint)invTopAlpha / 255;
            var outB = srcB + dstB * (uint)invTopAlpha / 255;

            p[i] = (outA << 24) | (outR << 16) | (outG << 8) | outB;
        }
    }

    /// <summary>
    /// Draws the "3 / 2 / 1" countdown digit centred on the display.
    /// The digit is rendered white-on-black into a separate DIB, then composited
    /// onto the overlay as a soft shadow and as white.
    /// </summary>
    private void DrawCountdownNumber(nint bits, int width, int height, nint memDc, int number)
    {
        var scale = _display.ScaleFactor;
        var fontHeight = (int)Math.Round(CountdownFontHeightLogical * scale);
        // The glyph box is 0.8 x 1.2 of the font height. At a scale factor of 1.5, the font is 300
        // px and the box is 240 x 360. It is centred with integer halves, so odd leftovers put it
        // one pixel toward the top-left.
        var textWidth = (int)(fontHeight * 0.8);
        var textHeight = (int)(fontHeight * 1.2);

        var textX = (width - textWidth) / 2;
        var textY = (height - textHeight) / 2;

        // A separate DIB for the glyph so its intensity can be used as alpha.
        var glyphDc = NativeMethods.GetDC(nint.Zero);
        var glyphMemDc = NativeMethods.CreateCompatibleDC(glyphDc);
        var glyphBitmapInfo = new NativeMethods.BITMAPINFO
        {
            bmiHeader = new NativeMethods.BITMAPINFOHEADER
            {
                biSize = (uint)Marshal.SizeOf<NativeMethods.BITMAPINFOHEADER>(),
                biWidth = textWidth,
                biHeight = -textHeight,
                biPlanes = 1,
                biBitCount = 32,
                biCompression = NativeMethods.BI_RGB,
            },
        };

        var glyphBmp = NativeMethods.CreateDIBSection(
            glyphMemDc,
            ref glyphBitmapInfo,
            NativeMethods.DIB_RGB_COLORS,
            out var glyphBits,
            nint.Zero,
            0);
        var oldGlyphObject = NativeMethods.SelectObject(glyphMemDc, glyphBmp);

        var font = NativeMethods.CreateFontW(
            -fontHeight,
            0,
            0,
            0,
            NativeMethods.FW_BOLD,
            0u,
            0u,
            0u,
            NativeMethods.DEFAULT_CHARSET,
            0,
            0,
            NativeMethods.ANTIALIASED_QUALITY,
            0,
            "Segoe UI");

        try
        {
            // Opaque black background, white text; the per-channel max of each
            // pixel is then used as the glyph's coverage.
            FillRect(glyphBits, textWidth, textHeight, 0, 0, textWidth, textHeight, MakePremulPixel(0x00, 0x00, 0x00, 0xff));
            var oldFont = NativeMethods.SelectObject(glyphMemDc, font);
            NativeMethods.SetBkMode(glyphMemDc, NativeMethods.TRANSPARENT);
            NativeMethods.SetTextColor(glyphMemDc, NativeMethods.Rgb(0xff, 0xff, 0xff));

            var textRect = new NativeMethods.RECT(0, 0, textWidth, textHeight);
            var numberText = number.ToString();
            NativeMethods.DrawTextW(
                glyphMemDc,
                numberText,
                numberText.Length,
                ref textRect,
                NativeMethods.DT_SINGLELINE | NativeMethods.DT_CENTER | NativeMethods.DT_VCENTER | NativeMethods.DT_NOPREFIX);

            // Restores the font the glyph DC had before, so the finally block can delete the font
            // while it is no longer selected into any DC.
            NativeMethods.SelectObject(glyphMemDc, oldFont);

            var shadowOffset = Math.Max(2, (int)Math.Round(4d * scale));
            // The shadow goes first, shifted down by at least 2 px, so the white digit composited
            // next sits on top of it.
            CompositeIntensityAsShadow(bits, width, height, textX, textY + shadowOffset, glyphBits, textWidth, textHeight, opacity: 64);
            CompositeIntensityAsWhite(bits, width, height, textX, textY, glyphBits, textWidth, textHeight);
        }
        finally
        {
            NativeMethods.SelectObject(glyphMemDc, oldGlyphObject);
            NativeMethods.DeleteObject(glyphBmp);
            NativeMethods.DeleteObject(font);
            NativeMethods.DeleteDC(glyphMemDc);
            NativeMethods.ReleaseDC(nint.Zero, glyphDc);
        }
    }

    /// <summary>
    /// Composite a small glyph bitmap (e.g. the countdown digit) onto the destination
    /// as premultiplied white. The glyph's per-pixel brightness (per-channel max) is
    /// used as the alpha; pure black pixels are skipped.
    /// </summary>
    private static unsafe void CompositeIntensityAsWhite(
        nint dstBits,
        int dstW,
        int dstH,
        int dstX,
        int dstY,
        nint srcBits,
        int srcW,
        int srcH)
    {
        var src = (uint*)srcBits.ToPointer();
        var dst = (uint*)dstBits.ToPointer();
        for (var y = 0; y < srcH; y++)
        {
            var dy = dstY + y;
            // Rows and columns outside the destination are skipped one by one. This lets a digit
            // larger than the display, or positioned at a negative offset, clip instead of
            // overrunning.
            if (dy < 0 || dy >= dstH) continue;
            for (var x = 0; x < srcW; x++)
            {
                var dx = dstX + x;
                if (dx < 0 || dx >= dstW) continue;
                var srcPixel = src[y * srcW + x];
                var sr = (srcPixel >> 16) & 0xff;
                var sg = (srcPixel >> 8) & 0xff;
                var sb = srcPixel & 0xff;
                var brightness = Math.Max(sr, Math.Max(sg, sb));
                if (brightness == 0) continue;

                var dstIdx = dy * dstW + dx;
                var dstPixel = dst[dstIdx];
                var dstA = (dstPixel >> 24) & 0xff;
                var dstR = (dstPixel >> 16) & 0xff;
                var dstG = (dstPixel >> 8) & 0xff;
                var dstB = dstPixel & 0xff;
                // White at premultiplied alpha b is (b, b, b, b), so brightness serves as both
                // alpha and colour. The destination keeps (255 - b)/255 of itself. For example, b
                // = 128 over the 40 % tint gives alpha 128 + 102 * 127 / 255 = 178.
                var inv = 255u - brightness;
                var outA = brightness + dstA * inv / 255;
                var outR = brightness + dstR * inv / 255;
                var outG = brightness + dstG * inv / 255;
                var outB = brightness + dstB * inv / 255;
                dst[dstIdx] = (outA << 24) | (outR << 16) | (outG << 8) | outB;
            }
        }
    }

    /// <summary>
    /// Composite the glyph's per-channel-max intensity as a black shadow at the
    /// given opacity (0-255). Pure black source pixels are skipped.
    /// </summary>
    private static unsafe void CompositeIntensityAsShadow(
        nint dstBits,
        int dstW,
        int dstH,
        int dstX,
        int dstY,
        nint srcBits,
        int srcW,
        int srcH,
        int opacity)
    {
        var src = (uint*)srcBits.ToPointer();
        var dst = (uint*)dstBits.ToPointer();
        for (var y = 0; y < srcH; y++)
        {
            var dy = dstY + y;
            if (dy < 0 || dy >= dstH) continue;
            for (var x = 0; x < srcW; x++)
            {
                var dx = dstX + x;
                if (dx < 0 || dx >= dstW) continue;
                var srcPixel = src[y * srcW + x];
                var sr = (srcPixel >> 16) & 0xff;
                var sg = (srcPixel >> 8) & 0xff;
                var sb = srcPixel & 0xff;
                var brightness = Math.Max(sr, Math.Max(sg, sb));
                if (brightness == 0) continue;

                // The shadow's alpha is brightness times opacity over 255. With opacity 64, a
                // full-white glyph pixel gives 255 * 64 / 255 = 64, about 25 % black. Faint edge
                // pixels can round to 0 and are skipped so they leave the destination untouched.
                var scaled = (uint)((int)brightness * opacity) / 255u;
                if (scaled == 0) continue;

                var dstIdx = dy * dstW + dx;
                var dstPixel = dst[dstIdx];
                var dstA = (dstPixel >> 24) & 0xff;
                var dstR = (dstPixel >> 16) & 0xff;
                var dstG = (dstPixel >> 8) & 0xff;
                var dstB = dstPixel & 0xff;
                var inv = 255u - scaled;
                var outA = scaled + dstA * inv / 255;
                // Shadow colour is black, so premultiplied source RGB is zero and only the
                // destination's share survives. Alpha still gains the shadow's own alpha.
                var outR = dstR * inv / 255;
                var outG = dstG * inv / 255;
                var outB = dstB * inv / 255;
                dst[dstIdx] = (outA << 24) | (outR << 16) | (outG << 8) | outB;
            }
        }
    }

    private static unsafe void ForceBadgeAlphaOpaque(
        nint bits,
        int width,
        int height,
        int left,
        int top,
        int right,
        int bottom)
    {
        if (left < 0) left = 0;
        if (top < 0) top = 0;
        if (right > width) right = width;
        if (bottom > height) bottom = height;

        var pixels = (uint*)bits.ToPointer();
        for (var y = top; y < bottom; y++)
        {
            for (var x = left; x < right; x++)
            {
                var idx = y * width + x;
                var p = pixels[idx];
                pixels[idx] = (p & 0x00ffffffu) | 0xFF000000u;
            }
        }
    }

    private static unsafe void FillRect(
        nint bits,
        int width,
        int height,
        int left,
        int top,
        int right,
        int bottom,
        uint pixel)
    {
        if (left < 0) left = 0;
        if (top < 0) top = 0;
        if (right > width) right = width;
        if (bottom > height) bottom = height;
        // This clamps to the DIB and returns on an empty or inverted rect. Callers may pass a raw
        // geometry that extends outside or collapses.
        if (left >= right || top >= bottom) return;

        var pixels = (uint*)bits.ToPointer();
        for (var y = top; y < bottom; y++)
        {
            // The row offset is computed in long, so y * width * 4 cannot overflow int on very
            // large DIBs.
            var row = (uint*)((nint)pixels + (long)y * width * 4);
            for (var x = left; x < right; x++)
            {
                row[x] = pixel;
            }
        }
    }

    private static uint MakePremulPixel(byte r, byte g, byte b, byte a)
    {
        // Integer premultiply with truncation. Alpha 0xFF leaves the colour unchanged, and alpha 0
        // always gives a fully zero pixel.
        var pr = (byte)(r * a / 255);
        var pg = (byte)(g * a / 255);
        var pb = (byte)(b * a / 255);
        return ((uint)a << 24) | ((uint)pr << 16) | ((uint)pg << 8) | pb;
    }

    private static void EnsureClassRegistered()
    {
        // Registration happens once per process. The atom is static and shared by every overlay
        // instance.
        if (s_classAtom != 0) return;

        // This delegate is stored statically before its function pointer is taken, so the pointer
        // stays valid for as long as the class is registered.
        s_wndProcHolder = OverlayWndProc;

        var wndClassEx = new NativeMethods.WNDCLASSEX
        {
            cbSize = (uint)Marshal.SizeOf<NativeMethods.WNDCLASSEX>(),
            style = 0u,
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(s_wndProcHolder),
            cbClsExtra = 0,
            cbWndExtra = 0,
            hInstance = NativeMethods.GetModuleHandleW(null),
            hIcon = nint.Zero,
            hCursor = nint.Zero,
            hbrBackground = nint.Zero,
            lpszMenuName = nint.Zero,
            lpszClassName = Marshal.StringToHGlobalUni(ClassName),
            hIconSm = nint.Zero,
        };

        s_classAtom = NativeMethods.RegisterClassExW(ref wndClassEx);
        if (s_classAtom == 0)
        {
            var error = Marshal.GetLastWin32Error();
            // ERROR_CLASS_ALREADY_EXISTS is non-fatal: the existing class is reused.
            const int errorClassAlreadyExists = 1410;
            if (error != errorClassAlreadyExists)
                throw new InvalidOperationException($"RegisterClassExW failed: {error}");
            // 0xFFFF only marks the class as present for the check above. The atom value itself is
            // not used anywhere else.
            s_classAtom = 0xFFFF; // sentinel so we don't retry: the class is already there
        }
    }

    private static nint OverlayWndProc(nint hWnd, uint uMsg, nint wParam, nint lParam) =>
        NativeMethods.DefWindowProcW(hWnd, uMsg, wParam, lParam);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        if (_hwnd != nint.Zero)
        {
            // The property is removed before destroying the window, while the handle is still
            // valid. Dispose is idempotent through _disposed.
            NativeMethods.RemovePropW(_hwnd, NonRudeProperty);
            NativeMethods.DestroyWindow(_hwnd);
            _hwnd = nint.Zero;
        }
    }
}
