/*
 * Loads a JPG into an editable RGBA bitmap and lets callers chain drawing steps onto it, then
 * write the result out as JPEG or PNG bytes. Steps that draw on the photo (watermark, order text)
 * work on the current surface as it stands. AddStrip then lengthens the long side with a white
 * band, and every strip method draws through RenderIntoStripLogical in a rotated local space whose
 * X runs along the band. AddOrderTextToImage must run before AddStrip, and strip methods throw
 * until AddStrip has run. A DockStart or DockEnd graphic leaves its rectangle in shared state, so
 * AddTextToStrip called afterwards keeps its text clear of it.
 */
using SkiaSharp;
using System;
using System.IO;
using System.Linq;
using DalveTro.Services;

namespace DalveTro.ImageProcessing
{
    public class SkiaImageBuilder : IDisposable
    {
        /// <summary>
        /// Working surface and its canvas; ReplaceSurface swaps both for larger ones, and both are
        /// null after Dispose, which EnsureReady turns into an exception.
        /// </summary>
        private SKBitmap? _bmp;
        private SKCanvas? _canvas;

        /// <summary>
        /// Set by AddStrip (a square image counts as landscape); decides whether the band sits on
        /// the right or the bottom and whether strip drawing is rotated.
        /// </summary>
        private bool _isLandscape;

        // Strip state
        private bool _hasStrip;
        /// <summary>
        /// In surface pixels: right of the old image for landscape, below it for portrait.
        /// </summary>
        private SKRect _stripRectDest;              // area inside expanded surface
        private StripOverlayMode _stripOverlayMode;
        /// <summary>
        /// Written only by a DockStart or DockEnd graphic and read by AddTextToStrip; AddStrip and
        /// every AddGraphicToStrip call clear it first.
        /// </summary>
        private SKRect? _stripOverlayRectLogical;   // e.g. Dock rect in logical strip coordinates

        /// <summary>
        /// Throws on a blank path, a missing file or a failed decode; the decoded bitmap is drawn
        /// into a fresh Rgba8888 premultiplied bitmap, then disposed when the constructor ends.
        /// </summary>
        public SkiaImageBuilder(string inputJpgPath)
        {
            if (string.IsNullOrWhiteSpace(inputJpgPath))
                throw new ArgumentException("Input path is null/empty.", nameof(inputJpgPath));

            if (!File.Exists(inputJpgPath))
                throw new FileNotFoundException("Input JPG not found.", inputJpgPath);

            using var decoded = SKBitmap.Decode(inputJpgPath)
                ?? throw new InvalidOperationException("Failed to decode input JPG.");

            var info = new SKImageInfo(decoded.Width, decoded.Height, SKColorType.Rgba8888, SKAlphaType.Premul);

            _bmp = new SKBitmap(info);
            _canvas = new SKCanvas(_bmp);
            _canvas.Clear(SKColors.Transparent);
            _canvas.DrawBitmap(decoded, 0, 0);
            _canvas.Flush();
        }

        /// <summary>
        /// A blank or missing watermark path is a silent no-op, so the chain continues unchanged.
        /// </summary>
        public SkiaImageBuilder AddWatermark(string watermarkPngFilePath, float opacity = 1.0f)
        {
            EnsureReady();

            if (string.IsNullOrWhiteSpace(watermarkPngFilePath) || !File.Exists(watermarkPngFilePath))
                return this;

            // The watermark is rotated 90° if needed so its orientation matches the image's.
            bool targetLandscape = _bmp!.Width >= _bmp.Height;

            using var watermark = LoadAndOrientToMatch(watermarkPngFilePath, targetLandscape);
            using var wm = SKImage.FromBitmap(watermark);

            // Fit inside signature without cropping so long watermarks remain visible.
            float scale = MathF.Min(
                (float)_bmp.Width / watermark.Width,
                (float)_bmp.Height / watermark.Height);
            // Contain-fit, centered: a 3000x2000 image and 1000x400 watermark give scales 3 and 5,
            // min 3, so 3000x1200 drawn at dx 0, dy 400.
            float fittedW = watermark.Width * scale;
            float fittedH = watermark.Height * scale;
            float dx = (_bmp.Width - fittedW) / 2f;
            float dy = (_bmp.Height - fittedH) / 2f;

            SKRect dest = SKRect.Create(dx, dy, fittedW, fittedH);

            var sampling = new SKSamplingOptions(SKCubicResampler.Mitchell);

            // The paint's alpha multiplies the watermark's own alpha; opacity is clamped to 0..1
            // and truncated, so 0.5 gives alpha 127.
            using var paint = new SKPaint
            {
                IsAntialias = true,
                Color = SKColors.White.WithAlpha((byte)(255 * Math.Clamp(opacity, 0f, 1f))),
            };

            _canvas!.DrawImage(wm, dest, sampling, paint);
            return this;
        }

        /// <summary>
        /// Draws order text inside the photo in one of four corners, using fontSize as an upper
        /// bound and shrinking it to fit.
        /// </summary>
        public SkiaImageBuilder AddOrderTextToImage(
            string orderText,
            float fontSize,
            string colorHex,
            OrderTextPlacement placement = OrderTextPlacement.BottomRight)
        {
            EnsureReady();

            if (fontSize <= 0)
                throw new ArgumentOutOfRangeException(nameof(fontSize), "Font size must be > 0.");

            // Placement uses the current surface width and height, which after AddStrip would
            // include the band.
            if (_hasStrip)
                throw new InvalidOperationException("AddOrderTextToImage must be called before AddStrip.");

            if (string.IsNullOrWhiteSpace(orderText))
                return this;

            if (!TryParseHexColor(colorHex, out SKColor color))
                throw new ArgumentException("Color must be a valid hex value in RRGGBB or AARRGGBB format.", nameof(colorHex));

            // Margin grows with the requested size: fontSize 100 gives max(40, 60) = 60 px on
            // every side.
            float margin = Math.Max(40f, fontSize * 0.6f);
            float availW = _bmp!.Width - margin * 2f;
            float availH = _bmp.Height - margin * 2f;
            if (availW < 2 || availH < 2) return this;

            using var paint = new SKPaint { Color = color, IsAntialias = true };
            using var font = new SKFont { Size = fontSize };
            // Binary search between 2 and the requested size; it returns 2 even when nothing fits,
            // so the next check can still skip drawing.
            font.Size = FindBestFontSize(orderText, paint, font, availW, availH, 2, fontSize);

            font.MeasureText(orderText, out SKRect tb, paint);
            if (tb.Width > availW || tb.Height > availH)
                return this;

            // Ink bounds are relative to the drawing origin, so subtracting tb.Left/Right and
            // tb.Top/Bottom puts the visible glyph edges exactly one margin from the chosen
            // corner.
            float x = placement is OrderTextPlacement.TopLeft or OrderTextPlacement.BottomLeft
                ? margin - tb.Left
                : _bmp.Width - margin - tb.Right;

            float y = placement is OrderTextPlacement.TopLeft or OrderTextPlacement.TopRight
                ? margin - tb.Top
                : _bmp.Height - margin - tb.Bottom;

            _canvas!.DrawText(orderText, x, y, font, paint);
            return this;
        }

        /// <summary>
        /// The ratio of inches sets how much the long side grows: 10x8 in with 2 extra gives 1.2,
        /// so a 3000x2400 px landscape becomes 3600x2400 with a 600 px band on the right.
        /// </summary>
        public SkiaImageBuilder AddStrip(float originalWidthInches, float originalHeightInches, float extraLongSideInches)
        {
            EnsureReady();

            int oldW = _bmp!.Width;
            int oldH = _bmp.Height;

            _isLandscape = oldW >= oldH;

            int oldLongPx = _isLandscape ? oldW : oldH;

            float originalLong = Math.Max(originalWidthInches, originalHeightInches);
            // Only the larger inch value is used and only as a ratio; zero or negative would
            // divide by zero or flip the scale.
            if (originalLong <= 0)
                throw new ArgumentOutOfRangeException(nameof(originalWidthInches), "Original inches must be > 0.");

            // Preserve DPI: only long side scales
            float upscale = (originalLong + extraLongSideInches) / originalLong;
            int newLongPx = (int)Math.Round(oldLongPx * upscale);

            int newW = _isLandscape ? newLongPx : oldW;
            int newH = _isLandscape ? oldH : newLongPx;

            // The old pixels stay at the top-left on a white surface, so the new area on the right
            // or bottom is the band.
            ReplaceSurface(newW, newH, SKColors.White, drawOldAtOrigin: true);

            _stripRectDest = _isLandscape
                ? SKRect.Create(oldW, 0, newW - oldW, oldH)   // long strip on RIGHT
                : SKRect.Create(0, oldH, oldW, newH - oldH);  // long strip on BOTTOM

            _hasStrip = true;
            // A new band has no overlay, so text placement starts from the full band width.
            _stripOverlayMode = StripOverlayMode.None;
            _stripOverlayRectLogical = null;
            return this;
        }

        // STRIP GRAPHIC goes onto the strip region ONLY
        public SkiaImageBuilder AddGraphicToStrip(
            string graphicsPngFilePath,
            StripOverlayMode mode = StripOverlayMode.Cover,
            float paddingPct = 0.06f,
            float maxDockWidthPct = 0.45f)
        {
            // Cover fills the band; DockStart places the graphic at the start of the band, and any
            // other mode except None docks it at the end.
            EnsureReady();

            if (!_hasStrip)
                throw new InvalidOperationException("AddStrip must be called before AddGraphicToStrip.");

            if (string.IsNullOrWhiteSpace(graphicsPngFilePath) || !File.Exists(graphicsPngFilePath))
                return this;

            // None leaves the mode and any docked rectangle from an earlier call untouched.
            if (mode == StripOverlayMode.None)
                return this;

            _stripOverlayMode = mode;
            _stripOverlayRectLogical = null;

            RenderIntoStripLogical(_canvas!, _stripRectDest, _isLandscape, logical =>
            {
                // Forced to landscape because logical strip X runs along the band's length.
                using var graphic = LoadAndOrientToMatch(graphicsPngFilePath, targetIsLandscape: true);
                using var graphicImg = SKImage.FromBitmap(graphic);
                var sampling = new SKSamplingOptions(SKCubicResampler.Mitchell);

                if (mode == StripOverlayMode.Cover)
                {
                    // Cover can crop intentionally, so keep fill behavior here.
                    _canvas!.DrawImage(graphicImg, logical.Bounds, sampling);
                    return;
                }

                // Dock sizing: a 2400x600 band and 1000x500 graphic give targetH 540, targetW 540,
                // below the 45% cap of 1080, so no narrowing.
                float pad = logical.Bounds.Width * paddingPct;
                float targetH = logical.Bounds.Height * 0.9f;
                float scale = targetH / graphic.Height;
                float targetW = graphic.Width * scale;
                float maxW = logical.Bounds.Width * Math.Clamp(maxDockWidthPct, 0.05f, 0.95f);

                // Both sides shrink by the same factor, keeping the graphic's aspect ratio.
                if (targetW > maxW)
                {
                    float narrowScale = maxW / targetW;
                    targetW *= narrowScale;
                    targetH *= narrowScale;
                }

                float y = (logical.Bounds.Height - targetH) / 2f;
                SKRect dest = SKRect.Create(
                    mode == StripOverlayMode.DockStart
                        ? pad
                        : logical.Bounds.Width - pad - targetW,
                    y,
                    targetW,
                    targetH);

                _canvas!.DrawImage(graphicImg, dest, sampling);
                // Kept in logical coordinates so AddTextToStrip, which uses the same space, can
                // compare against it.
                _stripOverlayRectLogical = dest;
            });
            return this;
        }

        /// <summary>
        /// Draws one bold black line in the band, auto-sized unless disabled, in which case it is
        /// fixed at 32.
        /// </summary>
        public SkiaImageBuilder AddTextToStrip(
            string textToDraw,
            bool autoSizeFont = true,
            StripTextLocation location = StripTextLocation.End,
            float paddingPct = 0.06f,
            float gapPct = 0.03f,
            float minFontSize = 8f,
            float maxFontSize = 220f)
        {
            EnsureReady();

            if (!_hasStrip)
                throw new InvalidOperationException("AddStrip must be called before AddTextToStrip.");

            if (string.IsNullOrWhiteSpace(textToDraw))
                return this;

            RenderIntoStripLogical(_canvas!, _stripRectDest, _isLandscape, logical =>
            {
                float pad = logical.Bounds.Width * paddingPct;
                float gap = logical.Bounds.Width * gapPct;

                float leftSafe = pad;
                float rightSafe = logical.Bounds.Width - pad;

                // A docked graphic pushes the matching safe edge inward past the graphic plus a
                // gap; Cover is ignored because it spans the band.
                if (_stripOverlayRectLogical.HasValue &&
                    (_stripOverlayMode == StripOverlayMode.DockStart || _stripOverlayMode == StripOverlayMode.DockEnd))
                {
                    SKRect overlayRect = _stripOverlayRectLogical.Value;
                    if (_stripOverlayMode == StripOverlayMode.DockStart)
                        leftSafe = Math.Max(leftSafe, overlayRect.Right + gap);
                    else
                        rightSafe = Math.Min(rightSafe, overlayRect.Left - gap);
                }

                float availW = Math.Max(0, rightSafe - leftSafe);
                // Auto-sizing may use only 78% of the band's height.
                float availH = logical.Bounds.Height * 0.78f;
                if (availW < 2 || availH < 2) return;

                using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
                using var font = new SKFont { Embolden = true, Size = minFontSize };

                if (autoSizeFont)
                    font.Size = FindBestFontSize(textToDraw, paint, font, availW, availH, minFontSize, maxFontSize);
                else
                    font.Size = 32f;

                font.GetFontMetrics(out var metrics);
                // Ascent is negative, so this centers the ascent-descent box: ascent -40 and
                // descent 10 give +15, so a 600-high band puts the baseline at 315.
                float centerBaseline = -(metrics.Ascent + metrics.Descent) / 2f;
                float baseline = logical.Bounds.Height / 2f + centerBaseline;

                float x;
                SKTextAlign align;

                switch (location)
                {
                    case StripTextLocation.Center:
                        align = SKTextAlign.Center;
                        x = (leftSafe + rightSafe) / 2f;
                        break;
                    case StripTextLocation.Start:
                        align = SKTextAlign.Left;
                        x = leftSafe;
                        break;
                    // End still centers horizontally but moves the baseline down so the descent
                    // ends 12% of the band height above the band's outer edge.
                    default: // End
                        align = SKTextAlign.Center;
                        x = (leftSafe + rightSafe) / 2f;

                        // Lowered slightly from the middle, but kept clear of the canvas crop.
                        float bottomBaselineMargin = logical.Bounds.Height * 0.12f;
                        baseline = logical.Bounds.Height - bottomBaselineMargin - metrics.Descent;
                        break;
                }

                _canvas!.DrawText(textToDraw, x, baseline, align, font, paint);
            });

            return this;
        }

        /// <summary>
        /// Draws up to three centered text lines with an optional square QR at the band's end; a
        /// blank first line skips everything.
        /// </summary>
        public SkiaImageBuilder AddOrderSummaryToStrip(
            string line1, string line2, string line3,
            string qrText,
            float paddingPct = 0.01f,
            float qrSizePct = 0.75f,
            float lineGapPct = 0.02f)
        {
            EnsureReady();

            if (!_hasStrip)
                throw new InvalidOperationException("AddStrip must be called before AddOrderSummaryToStrip.");

            if (string.IsNullOrWhiteSpace(line1))
                return this;

            RenderIntoStripLogical(_canvas!, _stripRectDest, _isLandscape, logical =>
            {
                // paddingPct is clamped to 0.02..0.20, so the 0.01 default actually gives 2% of
                // the band width.
                float pad = logical.Bounds.Width * Math.Clamp(paddingPct, 0.02f, 0.20f);
                float gap = logical.Bounds.Width * 0.05f;
                float lineGap = logical.Bounds.Height * Math.Clamp(lineGapPct, 0.02f, 0.12f);

                float leftSafe = pad;
                float rightSafe = logical.Bounds.Width - pad;

                SKRect? qrRect = null;
                if (!string.IsNullOrWhiteSpace(qrText))
                {
                    // The QR side is the smaller of the clamped height fraction and 34% of the
                    // width, placed at the end and vertically centered; text stops 5% of the width
                    // before it.
                    float side = Math.Min(
                        logical.Bounds.Height * Math.Clamp(qrSizePct, 0.40f, 0.92f),
                        logical.Bounds.Width * 0.34f);
                    float x = logical.Bounds.Width - pad - side;
                    float y = (logical.Bounds.Height - side) / 2f;
                    qrRect = SKRect.Create(x, y, side, side);
                    rightSafe = Math.Min(rightSafe, x - gap);        // text never collides with QR
                }

                float availW = Math.Max(0, rightSafe - leftSafe);
                if (availW < 2) return;

                string[] lines = new[] { line1, line2, line3 }
                    .Where(text => !string.IsNullOrWhiteSpace(text))
                    .Cast<string>()
                    .ToArray();
                if (lines.Length == 0) return;

                var paints = new SKPaint[lines.Length];
                var fonts = new SKFont[lines.Length];
                var heights = new float[lines.Length];
                for (int i = 0; i < lines.Length; i++)
                {
                    // The first line is bold, at most 48 and at least 14, allowed 32% of the
                    // height; the others range 10..36 within 20% each.
                    bool primary = i == 0;
                    float bigSize = primary ? 48f : 36f;
                    paints[i] = new SKPaint { Color = SKColors.Black, IsAntialias = true };
                    fonts[i] = new SKFont { Embolden = primary, Size = bigSize };
                    float minSize = primary ? 14f : 10f;
                    float maxSize = bigSize;
                    float availH = logical.Bounds.Height * (primary ? 0.32f : 0.20f);
                    fonts[i].Size = FindBestFontSize(lines[i], paints[i], fonts[i], availW, availH, minSize, maxSize);
                    fonts[i].GetFontMetrics(out var fontMetrics);
                    // Descent minus ascent (ascent negative) is the full line height used for
                    // stacking.
                    heights[i] = fontMetrics.Descent - fontMetrics.Ascent;
                }

                float totalH = heights.Sum() + (lines.Length - 1) * lineGap;
                // Vertically centers the whole block including the gaps between lines.
                float topPad = (logical.Bounds.Height - totalH) / 2f;
                float centerX = leftSafe + availW / 2f;

                for (int i = 0; i < lines.Length; i++)
                {
                    fonts[i].GetFontMetrics(out var metrics);
                    // Subtracting the negative ascent puts each line's ascent top at topPad.
                    float baseline = topPad - metrics.Ascent;
                    _canvas!.DrawText(lines[i], centerX, baseline, SKTextAlign.Center, fonts[i], paints[i]);
                    topPad += heights[i] + lineGap;
                }

                if (!qrRect.HasValue || string.IsNullOrWhiteSpace(qrText)) return;

                // At least 64 px, then scaled into qrRect.
                int qrPixels = Math.Max(64, (int)Math.Ceiling(qrRect.Value.Width));
                using var qrBitmap = QrCodeService.GenerateQrSkBitmap(qrText, qrPixels, 1);
                using var qrImage = SKImage.FromBitmap(qrBitmap);
                var sampling = new SKSamplingOptions(SKCubicResampler.Mitchell);
                _canvas!.DrawImage(qrImage, qrRect.Value, sampling);
            });

            return this;
        }

        /// <summary>
        /// Lays out an order slip in the band: an optional black "also in order" bar along the
        /// bottom, a QR and SHIP column at the far end, a left hero column and a right column of
        /// order details.
        /// </summary>
        public SkiaImageBuilder AddOrderSlipToStrip(OrderStripContent content)
        {
            EnsureReady();
            ArgumentNullException.ThrowIfNull(content);

            if (!_hasStrip)
                throw new InvalidOperationException("AddStrip must be called before AddOrderSlipToStrip.");

            RenderIntoStripLogical(_canvas!, _stripRectDest, _isLandscape, logical =>
            {
                SKCanvas canvas = _canvas!;
                float W = logical.Bounds.Width;
                float H = logical.Bounds.Height;
                // Every size is a fraction of the band's logical height, so the slip scales with
                // the band.
                float margin = H * 0.08f;
                float rule = H * 0.05f;
                float sectionGap = H * 0.10f;
                float strokeW = Math.Max(2f, H * 0.012f);
                using SKTypeface sans = SKTypeface.FromFamilyName(null, SKFontStyle.Normal);
                using SKTypeface sansBold = SKTypeface.FromFamilyName(null, SKFontStyle.Bold);
                using SKTypeface monoRegular = ResolveMonoTypeface(SKFontStyle.Normal);
                using SKTypeface monoBold = ResolveMonoTypeface(SKFontStyle.Bold);
                using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
                // White paint for text drawn on the black bars.
                using var ink = new SKPaint { Color = SKColors.White, IsAntialias = true };
                float top = margin;
                float bot = H - margin;

                // COMPLEMENT - "also in order" explicit strip when companions exist
                if (!string.IsNullOrWhiteSpace(content.OtherPackages))
                {
                    // The bar takes 18% of the space between margins; bot then moves above it by
                    // one rule, so every later section uses a shorter band.
                    float stripH = (bot - top) * 0.18f;
                    SKRect s = SKRect.Create(margin, bot - stripH, W - margin * 2, stripH);
                    canvas.DrawRect(s, paint);
                    float innerPad = stripH * 0.25f;
                    float labW = DrawFitted(canvas, "ALSO IN ORDER", sansBold, ink,
                        s.Left + innerPad, s.Top + innerPad, s.Width / 3f, stripH - innerPad * 2, SKTextAlign.Left);
                    // The package text starts after the label's actual drawn width plus padding,
                    // using the rest of the bar.
                    DrawFitted(canvas, content.OtherPackages, sans, ink,
                        s.Left + innerPad * 3 + labW, s.Top + innerPad,
                        s.Right - innerPad - (s.Left + innerPad * 3 + labW), stripH - innerPad * 2, SKTextAlign.Left);
                    bot = s.Top - rule;
                }

                // SCAN - QR + SHIP block at right edge of content band
                float bandH = bot - top;
                float rightX = W - margin;
                bool hasQr = !string.IsNullOrWhiteSpace(content.QrText);
                if (hasQr || content.IsShip)
                {
                    // Worked case, band height 600, no bar: top 48, bandH 504, rule 30, shipH
                    // 131.04, qrSide 342.96, scanW max(342.96, 312.48) = 342.96.
                    float shipH = content.IsShip ? bandH * 0.26f : 0f;
                    float qrSide = hasQr ? (bandH - (content.IsShip ? shipH + rule : 0f)) : 0f;
                    float scanW = Math.Max(qrSide, content.IsShip ? bandH * 0.62f : 0f);
                    float scanX = rightX - scanW;
                    if (hasQr)
                    {
                        // Nearest-neighbour sampling keeps the QR modules sharp when the bitmap is
                        // scaled.
                        int qrPx = Math.Max(64, (int)Math.Ceiling(qrSide));
                        using var qrBmp = DalveTro.Services.QrCodeService.GenerateQrSkBitmap(content.QrText, qrPx, 4);
                        using var qrImg = SKImage.FromBitmap(qrBmp);
                        canvas.DrawImage(qrImg, SKRect.Create(scanX + (scanW - qrSide) / 2f, top, qrSide, qrSide),
                            new SKSamplingOptions(SKFilterMode.Nearest));
                    }
                    if (content.IsShip)
                    {
                        SKRect sh = SKRect.Create(scanX, bot - shipH, scanW, shipH);
                        canvas.DrawRect(sh, paint);
                        float shPad = shipH * 0.22f;
                        // Center alignment treats x as the text's middle, hence sh.MidX.
                        DrawFitted(canvas, "SHIP", sansBold, ink,
                            sh.MidX, sh.Top + shPad, sh.Width - shPad * 2, shipH - shPad * 2, SKTextAlign.Center);
                    }
                    // The text sections end one sectionGap before the scan column.
                    rightX = scanX - sectionGap;
                }

                float contentW = rightX - margin;
                // Sections already drawn above (bar, QR, SHIP) stay on the canvas when this
                // returns.
                if (contentW < 2f) return;

                // HERO - event name / customer name / phone
                float leftX = margin;
                // Heights 16%, 40% and 20% of the band; the leftover 24% becomes two equal gaps of
                // 12%.
                float colW = contentW * 0.47f;
                float cy = top;
                float eventH = bandH * 0.16f;
                float customerH = bandH * 0.40f;
                float phoneH = bandH * 0.20f;
                float heroGap = (bandH - eventH - customerH - phoneH) / 2f;
                DrawFitted(canvas, content.EventName, monoRegular, paint, leftX, cy, colW, eventH, SKTextAlign.Left);
                cy += eventH + heroGap;
                DrawFitted(canvas, content.CustomerName, sansBold, paint, leftX, cy, colW, customerH, SKTextAlign.Left);
                cy += customerH + heroGap;
                DrawFitted(canvas, content.Phone, monoRegular, paint, leftX, cy, colW, phoneH, SKTextAlign.Left);

                // Divider
                float dividerX = leftX + colW + sectionGap / 2f;
                canvas.DrawRect(SKRect.Create(dividerX - strokeW / 2f, top, strokeW, bandH), paint);

                // FINANCIAL + SECONDARY (right)
                float rightXStart = leftX + colW + sectionGap;
                float rightW = rightX - rightXStart;
                // Rows of 14%, 30% and two of 17% total 78%; the remaining 22% is split into three
                // gaps.
                float rightH = bandH * 0.14f;
                float dataH = bandH * 0.30f;
                float tinyH = bandH * 0.17f;
                float rowGap = (bandH - rightH - dataH - tinyH * 2f) / 3f;
                cy = top;

                // Each right-aligned value is drawn first at the column's right edge; its returned
                // width limits the label to its left, with one rule of spacing.
                float dateW = DrawFitted(canvas, content.OrderDate, monoRegular, paint, rightXStart + rightW, cy, rightW * 0.6f, rightH, SKTextAlign.Right);
                DrawFitted(canvas, "ORDER", sansBold, paint, rightXStart, cy, rightW - dateW - rule, rightH, SKTextAlign.Left);
                cy += rightH + rowGap;

                // The copy label starts 40% down the data row with 60% of its height, so it is
                // smaller and sits lower than the order number.
                float copyW = DrawFitted(canvas, content.CopyLabel, monoRegular, paint, rightXStart + rightW, cy + dataH * 0.4f, rightW * 0.3f, dataH * 0.6f, SKTextAlign.Right);
                DrawFitted(canvas, content.OrderNumber, monoBold, paint, rightXStart, cy, rightW - copyW - rule, dataH, SKTextAlign.Left);
                cy += dataH + rowGap / 2f;

                // A rule drawn halfway through the gap after the data row.
                canvas.DrawRect(SKRect.Create(rightXStart, cy - strokeW / 2f, rightW, strokeW), paint);
                cy += rowGap / 2f;

                float pkgQtyW = DrawFitted(canvas, content.PackageQuantity, monoBold, paint,
                    rightXStart + rightW, cy, rightW * 0.25f, tinyH, SKTextAlign.Right);
                DrawFitted(canvas, content.PackageName, sans, paint, rightXStart, cy, rightW - pkgQtyW - rule, tinyH, SKTextAlign.Left);
                cy += tinyH + rowGap;

                float imgIdW = DrawFitted(canvas, content.PhotoTag, sans, paint,
                    rightXStart + rightW, cy, rightW * 0.4f, tinyH, SKTextAlign.Right);
                DrawFitted(canvas, content.PhotoCode, monoBold, paint, rightXStart, cy, rightW - imgIdW - rule, tinyH, SKTextAlign.Left);
            });

            return this;
        }

        // Fits text into maxW x maxH, draws at (x, top) where top = visual top of caps. Returns drawn width.
        private static float DrawFitted(
            SKCanvas canvas, string text, SKTypeface typeface, SKPaint paint,
            float x, float top, float maxW, float maxH, SKTextAlign align)
        {
            if (string.IsNullOrWhiteSpace(text) || maxW < 2f || maxH < 2f) return 0f;
            // Measured at size 100 so metrics can be rescaled linearly to the target size.
            using var font = new SKFont(typeface, 100f, 1f, 0f) { Subpixel = true };
            font.GetFontMetrics(out var metrics);
            // Fonts that report no cap height fall back to 72% of the ascent.
            float capH = metrics.CapHeight > 0f ? metrics.CapHeight : -metrics.Ascent * 0.72f;
            // Sized so cap height plus half the descent fills maxH: cap 70 and descent 20 at size
            // 100 with maxH 80 give size 100.
            font.Size = 100f * maxH / (capH + metrics.Descent * 0.5f);
            float baseline = top + capH * font.Size / 100f;
            float w = font.MeasureText(text);
            // Too-wide text shrinks proportionally while the baseline stays put, so its cap top
            // drops below top.
            if (w > maxW) { font.Size *= maxW / w; w = maxW; }
            canvas.DrawText(text, x, baseline, align, font, paint);
            return w;
        }

        /// <summary>
        /// Tries the named monospace families in order and takes the first one the font manager
        /// matches; otherwise asks for the generic "monospace" family.
        /// </summary>
        private static SKTypeface ResolveMonoTypeface(SKFontStyle style)
        {
            foreach (string family in new[] { "SF Mono", "Menlo", "Consolas", "Courier New" })
            {
                SKTypeface? tf = SKFontManager.Default.MatchFamily(family, style);
                if (tf is not null) return tf;
            }
            return SKTypeface.FromFamilyName("monospace", style);
        }

        /// <summary>
        /// FileMode.Create overwrites an existing file, and FileShare.None blocks other access
        /// while writing.
        /// </summary>
        public void SaveAsJpeg(string outputPath, int quality = 100)
        {
            EnsureReady();

            using var img = SKImage.FromBitmap(_bmp!);
            using var data = img.Encode(SKEncodedImageFormat.Jpeg, quality);
            using var fs = File.Open(outputPath, FileMode.Create, FileAccess.Write, FileShare.None);
            data.SaveTo(fs);
        }

        public byte[] ToPngBytes(int quality = 100)
        {
            EnsureReady();

            using var img = SKImage.FromBitmap(_bmp!);
            using var data = img.Encode(SKEncodedImageFormat.Png, quality);
            return data.ToArray();
        }

        public void Dispose()
        {
            DisposeCurrent();
            // DisposeCurrent nulls both fields, so a second Dispose does nothing more.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Every public step calls this first, so any call after Dispose throws.
        /// </summary>
        private void EnsureReady()
        {
            if (_bmp is null || _canvas is null)
                throw new InvalidOperationException("Pipeline not initialized. Call ReadInputJpg first.");
        }

        private void DisposeCurrent()
        {
            // The canvas draws into the bitmap, so it is disposed first.
            _canvas?.Dispose();
            _bmp?.Dispose();
            _canvas = null;
            _bmp = null;
            _hasStrip = false;
            _stripOverlayMode = StripOverlayMode.None;
            _stripOverlayRectLogical = null;
        }

        /// <summary>
        /// Trims and adds a leading '#' if absent, so "FF0000" and "#FF0000" parse the same; blank
        /// input returns false.
        /// </summary>
        private static bool TryParseHexColor(string colorHex, out SKColor color)
        {
            color = default;
            if (string.IsNullOrWhiteSpace(colorHex))
                return false;

            string normalized = colorHex.Trim();
            if (!normalized.StartsWith('#'))
                normalized = "#" + normalized;

            return SKColor.TryParse(normalized, out color);
        }

        /// <summary>
        /// Builds the new surface completely before disposing the old canvas and bitmap, so the old
        /// pixels are still readable when copied.
        /// </summary>
        private void ReplaceSurface(int newW, int newH, SKColor background, bool drawOldAtOrigin)
        {
            if (_bmp is null) throw new InvalidOperationException("No current bitmap.");

            var info = new SKImageInfo(newW, newH, SKColorType.Rgba8888, SKAlphaType.Premul);
            var next = new SKBitmap(info);
            var nextCanvas = new SKCanvas(next);

            nextCanvas.Clear(background);

            if (drawOldAtOrigin)
                nextCanvas.DrawBitmap(_bmp, 0, 0);

            _canvas?.Dispose();
            _bmp.Dispose();

            _bmp = next;
            _canvas = nextCanvas;
        }

        /// <summary>
        /// Runs draw with the canvas moved and, for landscape, rotated so the band looks like a
        /// wide horizontal strip at origin (0,0); Save/Restore puts the canvas back to surface
        /// coordinates afterwards.
        /// </summary>
        private static void RenderIntoStripLogical(SKCanvas destCanvas, SKRect stripRectDest, bool isLandscape, Action<StripLogicalContext> draw)
        {
            destCanvas.Save();

            StripLogicalContext logical;
            if (isLandscape)
            {
                // After the -90° turn, logical (x, y) maps to (Left + y, Bottom - x): text reads
                // bottom to top and logical y grows toward the outer edge.
                destCanvas.Translate(stripRectDest.Left, stripRectDest.Bottom);
                destCanvas.RotateDegrees(-90f);
                logical = new StripLogicalContext
                {
                    Bounds = SKRect.Create(0, 0, stripRectDest.Height, stripRectDest.Width)
                };
            }
            else
            {
                destCanvas.Translate(stripRectDest.Left, stripRectDest.Top);
                logical = new StripLogicalContext
                {
                    Bounds = SKRect.Create(0, 0, stripRectDest.Width, stripRectDest.Height)
                };
            }

            draw(logical);
            destCanvas.Restore();
        }

        /// <summary>
        /// Returns a bitmap the caller must dispose; a square source counts as landscape.
        /// </summary>
        private static SKBitmap LoadAndOrientToMatch(string pngPath, bool targetIsLandscape)
        {
            var decoded = SKBitmap.Decode(pngPath)
                ?? throw new InvalidOperationException("Failed to decode PNG.");

            bool decodedIsLandscape = decoded.Width >= decoded.Height;
            if (decodedIsLandscape == targetIsLandscape)
                return decoded;

            // Rotate 90° to match the target orientation
            var rotated = new SKBitmap(decoded.Height, decoded.Width, decoded.ColorType, decoded.AlphaType, decoded.ColorSpace);
            using var c = new SKCanvas(rotated);
            // Translating by the new width then rotating 90° maps (x, y) to (W - y, x), a
            // clockwise quarter turn.
            c.Translate(rotated.Width, 0);
            c.RotateDegrees(90);
            c.DrawBitmap(decoded, 0, 0);
            c.Flush();
            decoded.Dispose();
            return rotated;
        }

        /// <summary>
        /// Binary-searches the largest size in [min, max] whose ink bounds fit both limits, leaving
        /// font.Size at the last tried value.
        /// </summary>
        private static float FindBestFontSize(
            string text, SKPaint paint, SKFont font,
            float availW, float availH, float min, float max)
        {
            var utf8 = System.Text.Encoding.UTF8.GetBytes(text);

            float lo = min, hi = max;
            float best = min;

            // At most 22 halvings, stopping early once the range is under 0.4; if no tried size
            // fits, min is returned without checking it.
            for (int i = 0; i < 22; i++)
            {
                float mid = (lo + hi) / 2f;
                font.Size = mid;

                font.MeasureText(utf8, SKTextEncoding.Utf8, out SKRect r, paint);

                if (r.Width <= availW && r.Height <= availH)
                {
                    best = mid;
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }

                if (hi - lo < 0.4f) break;
            }

            return best;
        }

        /// <summary>
        /// Bounds of the band in its logical space, always starting at (0,0).
        /// </summary>
        private class StripLogicalContext
        {
            public required SKRect Bounds { get; init; }
        }
    }
}
