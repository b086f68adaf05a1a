/*
 * Lets the user choose a crop rectangle over a scaled, fixed image in a modal dialog, then cuts,
 * resizes and encodes that part. Run loads the bytes through Load and builds the window. The
 * window keeps the selection r in image pixels. Down, Move and Wheel change r and then call Draw,
 * which turns r into canvas positions through scale for the shade strips, the frame and the
 * handles. Apply copies r into result and sets ok, and Run reads both after ShowDialog. Run then
 * computes the output size, crops with CroppedBitmap and encodes through EncodeCropped, retrying
 * as JPEG when a PNG is larger than maxBytes.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace PelmeZa;

// Zuschneiden-Fenster für Bilder. Das Bild liegt fest, der Rahmen kann verschoben werden, und an den
// Ecken kann er größer oder kleiner gezogen werden – per Maus oder am Mausrad. Nur was im Rahmen
// liegt, wird weiterverwendet: bei Fotos das gesetzte Seitenverhältnis, beim Logo ein freies Rechteck.
public sealed class CropWindow : Window
{
    /// <summary>
    /// Frozen brushes are read-only, so these static instances can be shared by every window.
    /// </summary>
    private static readonly Brush Orange = Frozen(new SolidColorBrush(Color.FromRgb(255, 138, 31)));
    private static readonly Brush ShadeBrush = Frozen(new SolidColorBrush(Color.FromArgb(140, 0, 0, 0)));

    private readonly BitmapSource src;
    /// <summary>
    /// A positive value fixes the ratio width/height, so 1.5 means the width is always 1.5 times
    /// the height.
    /// </summary>
    private readonly double aspect;          // 0 = freies Rechteck
    private readonly Canvas canvas;
    private readonly Rectangle shT, shB, shL, shR, frame;
    private readonly Rectangle[] handles = new Rectangle[4];
    private readonly double scale;           // Leinwand-Pixel je Bild-Pixel
    /// <summary>
    /// Stored in image pixels, not canvas pixels, so Draw multiplies it by scale and the mouse
    /// handlers divide pointer positions by scale.
    /// </summary>
    private Rect r;                          // aktuell gewählter Ausschnitt im Bild
    private int drag = -1;                   // -1 keine, 0..3 Ecke (TL,TR,BL,BR), 4 verschieben
    /// <summary>
    /// Offset from the frame's top-left corner to the pointer at the moment of the press, so a move
    /// keeps the frame from jumping to the pointer.
    /// </summary>
    private Vector moveOff;
    /// <summary>
    /// The corner diagonally opposite the one being dragged, which stays fixed while resizing.
    /// </summary>
    private Point anchor;
    /// <summary>
    /// Only the Apply button sets result and ok, and Run checks ok as well as the dialog result.
    /// </summary>
    private Rect result;
    private bool ok;

    private double IW => src.PixelWidth;
    private double IH => src.PixelHeight;

    private CropWindow(BitmapSource src, string title, double aspect)
    {
        this.src = src; this.aspect = aspect;
        Title = title; SizeToContent = SizeToContent.WidthAndHeight; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; FontFamily = new FontFamily("Segoe UI");
        FontSize = 14; Background = (Brush)Application.Current.Resources["Bg"];

        // The canvas fits in 900×560 and enlarges at most fourfold. For example, 1800×1200 gives
        // min(0.5, 0.467) = 0.467, so the canvas is 840×560, while 100×50 is capped at 4, giving
        // 400×200.
        scale = Math.Min(Math.Min(900.0 / IW, 560.0 / IH), 4.0);
        double cw = Math.Round(IW * scale), ch = Math.Round(IH * scale);
        // The clip keeps handles at the image edge, which stick out by half their size, from
        // drawing outside the canvas.
        canvas = new Canvas { Width = cw, Height = ch, ClipToBounds = true,
                              Background = aspect > 0 ? new SolidColorBrush(Color.FromRgb(11, 23, 38)) : Brushes.White,
                              Cursor = Cursors.Arrow };
        var img = new System.Windows.Controls.Image { Source = src, Width = cw, Height = ch, Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        canvas.Children.Add(img);
        // Children draw in the order they are added, so the shades lie over the image and the
        // frame and handles lie over the shades.
        shT = Shade(); shB = Shade(); shL = Shade(); shR = Shade();
        foreach (var sr in new[] { shT, shB, shL, shR }) canvas.Children.Add(sr);
        frame = new Rectangle { Stroke = Orange, StrokeThickness = 2, IsHitTestVisible = false };
        canvas.Children.Add(frame);
        for (int i = 0; i < 4; i++)
        {
            handles[i] = new Rectangle { Width = 12, Height = 12, Fill = Brushes.White, Stroke = Orange, StrokeThickness = 2, IsHitTestVisible = false };
            canvas.Children.Add(handles[i]);
        }
        canvas.MouseLeftButtonDown += Down;
        canvas.MouseMove += Move;
        // Ends any drag and releases the capture taken in Down.
        canvas.MouseLeftButtonUp += (s, e) => { drag = -1; canvas.ReleaseMouseCapture(); };
        canvas.MouseWheel += Wheel;

        var p = new StackPanel { Margin = new Thickness(20) };
        p.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        p.Children.Add(new TextBlock
        {
            Style = Ui.St("DimText"), TextWrapping = TextWrapping.Wrap,
            MaxWidth = Math.Max(cw, 520), Margin = new Thickness(0, 0, 0, 10),
            Text = "Rahmen mit der Maus verschieben, an den Ecken größer oder kleiner ziehen (oder mit dem Mausrad). " +
                   "Nur was im Rahmen ist, wird übernommen" + (aspect > 0 ? " – und dann über die ganze Breite angezeigt." : ".")
        });
        p.Children.Add(new Border { Child = canvas, HorizontalAlignment = HorizontalAlignment.Center,
                                    BorderBrush = (Brush)Application.Current.Resources["Line"], BorderThickness = new Thickness(1) });
        var apply = new Button { Content = "Übernehmen", IsDefault = true };
        apply.Click += (s, e) => { result = r; ok = true; DialogResult = true; };
        var full = new Button { Content = aspect > 0 ? "Größter Ausschnitt" : "Ganzes Bild", Style = Ui.St("Sec") };
        full.Click += (s, e) => { r = Full(); Draw(); };
        var cancel = new Button { Content = "Abbrechen", Style = Ui.St("Sec"), IsCancel = true };
        p.Children.Add(Ui.Row(new Thickness(0, 14, 0, 0), apply, full, cancel));
        Content = p;

        // The dialog opens with the largest allowed selection already drawn.
        r = Full(); Draw();
    }

    // Abdunklung um den Rahmen (vier Streifen), damit man sieht, was übrig bleibt.
    private static Rectangle Shade() => new Rectangle { Fill = ShadeBrush, IsHitTestVisible = false };

    private static Brush Frozen(Brush b)
    {
        b.Freeze();
        return b;
    }

    /// <summary>
    /// When a is greater than b, the lower bound a wins.
    /// </summary>
    private static double Clamp(double v, double a, double b) => Math.Max(a, Math.Min(b, v));

    // ----- Geometrie ---------------------------------------------------------
    // Größter Rahmen im Bild mit dem geforderten Seitenverhältnis, zentriert.
    private Rect Full()
    {
        // For example, 1600×900 with aspect 1 has w/h = 1.78, which is above 1, so w becomes 900
        // and the rectangle is (350, 0, 900, 900).
        double w = IW, h = IH;
        if (aspect > 0) { if (w / h > aspect) w = h * aspect; else h = w / aspect; }
        return new Rect((IW - w) / 2, (IH - h) / 2, w, h);
    }

    /// <summary>
    /// The order TL, TR, BL, BR makes index 3 − i the diagonal opposite of i, pairing 0 with 3 and
    /// 1 with 2.
    /// </summary>
    private Point[] Corners() => new[] { r.TopLeft, r.TopRight, r.BottomLeft, r.BottomRight };

    private void Place(FrameworkElement el, double x, double y, double w, double h)
    {
        Canvas.SetLeft(el, x); Canvas.SetTop(el, y);
        // A strip with no room left gets size zero instead of a negative size.
        el.Width = Math.Max(0, w); el.Height = Math.Max(0, h);
    }

    // Rahmen + Abdunklung + Griffe wieder an die Auswahl anpassen.
    private void Draw()
    {
        double x = r.X * scale, y = r.Y * scale, w = r.Width * scale, h = r.Height * scale;
        double cw = canvas.Width, ch = canvas.Height;
        // The top and bottom strips span the full width, while the left and right strips only
        // cover the frame's height, so no area is darkened twice.
        Place(shT, 0, 0, cw, y);
        Place(shB, 0, y + h, cw, ch - y - h);
        Place(shL, 0, y, x, h);
        Place(shR, x + w, y, cw - x - w, h);
        Place(frame, x, y, w, h);
        var c = Corners();
        for (int i = 0; i < 4; i++)
        {
            // The handles are 12 pixels wide, so subtracting 6 centres them on the corner.
            Canvas.SetLeft(handles[i], c[i].X * scale - 6);
            Canvas.SetTop(handles[i], c[i].Y * scale - 6);
        }
    }

    private Point ImgPt(MouseEventArgs e) { var p = e.GetPosition(canvas); return new Point(p.X / scale, p.Y / scale); }

    // Welche Ecke (oder innen) unter dem Zeiger liegt (Reihenfolge des Corners-Arrays).
    private int Hit(Point p)
    {
        // The tolerance is 14 canvas pixels expressed in image units, so at scale 0.5 it is 28
        // image pixels. Corners are tested first and win over the inside, and they also catch
        // points just outside the rectangle.
        double m = 14.0 / scale;
        var c = Corners();
        for (int i = 0; i < 4; i++)
            if (Math.Abs(p.X - c[i].X) < m && Math.Abs(p.Y - c[i].Y) < m) return i;
        return r.Contains(p) ? 4 : -1;
    }

    private void Down(object sender, MouseButtonEventArgs e)
    {
        var p = ImgPt(e);
        drag = Hit(p);
        if (drag < 0) return;
        // The corner is found before the capture, and the capture delivers Move and the button
        // release even when the pointer leaves the canvas.
        if (drag == 4) moveOff = p - r.TopLeft; else anchor = Corners()[3 - drag]; // gegenüberliegende Ecke bleibt fest
        canvas.CaptureMouse();
        e.Handled = true;
    }

    private void Move(object sender, MouseEventArgs e)
    {
        var p = ImgPt(e);
        if (drag < 0)
        {
            int h = Hit(p);
            // Corners 0 and 3 lie on the top-left to bottom-right diagonal, hence the NWSE cursor.
            canvas.Cursor = h < 0 ? Cursors.Arrow : (h == 4 ? Cursors.SizeAll : (h == 0 || h == 3 ? Cursors.SizeNWSE : Cursors.SizeNESW));
            return;
        }
        if (drag == 4)
        {   // Verschieben, im Bild halten
            // The frame is kept fully inside the image, so its size never changes while moving.
            r.X = Clamp(p.X - moveOff.X, 0, IW - r.Width);
            r.Y = Clamp(p.Y - moveOff.Y, 0, IH - r.Height);
        }
        else
        {
            // Größer/kleiner: die gegenüberliegende Ecke bleibt, der Zeiger zieht diese Ecke.
            double x = Clamp(p.X, 0, IW), y = Clamp(p.Y, 0, IH);
            // The pointer may cross the anchor, which flips the dragged corner to the other side.
            int sx = x < anchor.X ? -1 : 1, sy = y < anchor.Y ? -1 : 1;  // Richtung der gezogenen Ecke
            // The room from the anchor to the image edge in the direction of the drag.
            double maxW = sx < 0 ? anchor.X : (IW - anchor.X), maxH = sy < 0 ? anchor.Y : (IH - anchor.Y);
            // Neither side may shrink below 24 canvas pixels.
            double w = Math.Max(Math.Abs(x - anchor.X), 24 / scale), h = Math.Max(Math.Abs(y - anchor.Y), 24 / scale);
            if (aspect > 0)
            {
                // The larger of the two dragged extents drives the size. For example, with aspect
                // 1.5, anchor (0,0), pointer (300,100) and an image of 1000×400, w stays 300, the
                // cap is min(1000, 600), and h becomes 200.
                w = Math.Max(w, h * aspect);
                w = Math.Min(w, Math.Min(maxW, maxH * aspect));
                h = w / aspect;
            }
            else { w = Math.Min(w, maxW); h = Math.Min(h, maxH); }
            // The rectangle extends from the anchor toward the pointer's side.
            r = new Rect(sx < 0 ? anchor.X - w : anchor.X, sy < 0 ? anchor.Y - h : anchor.Y, w, h);
        }
        Draw();
    }

    // Mausrad: Rahmengröße merklich runter/rauf, die Mitte bleibt.
    private void Wheel(object sender, MouseWheelEventArgs e)
    {
        // Turning the wheel toward the user (negative Delta) grows the frame by 8%, so a width of
        // 500 becomes 540, and turning it the other way shrinks it.
        double f = e.Delta < 0 ? 1.08 : 1.0 / 1.08;
        double mw = 24 / scale;
        var ctr = new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
        double w, h;
        if (aspect > 0)
        {
            // The upper bound is the widest frame whose height at this ratio still fits the image.
            w = Clamp(r.Width * f, mw, Math.Min(IW, IH * aspect));
            h = w / aspect;
        }
        else
        {
            w = Clamp(r.Width * f, mw, IW);
            h = Clamp(r.Height * f, mw, IH);
        }
        // The frame is resized around the old centre, then pushed back inside the image where it
        // would overflow.
        r = new Rect(Clamp(ctr.X - w / 2, 0, IW - w), Clamp(ctr.Y - h / 2, 0, IH - h), w, h);
        Draw();
        e.Handled = true;
    }

    // ----- Zuschneiden -------------------------------------------------------
    // Liest ein Bild aus den Bytes (null bei leerer Eingabe oder Fehler).
    public static BitmapSource? Load(byte[]? bytes)
    {
        if (bytes == null || bytes.Length == 0) return null;
        try
        {
            var bi = new BitmapImage();
            // OnLoad decodes all pixels during EndInit, and Freeze makes the bitmap read-only.
            bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bi.StreamSource = new MemoryStream(bytes); bi.EndInit(); bi.Freeze();
            return bi;
        }
        catch { return null; }
    }

    // Öffnet das Fenster und liefert die Bytes des zurechtgeschnittenen Bildes (null bei Abbruch/Fehler).
    // Fotos (aspect > 0): nach dem Schnitt auf outW Breite (Seitenverhältnis bleibt). Logo (aspect == 0):
    // freies Rechteck, nur verkleinert, solange es breiter als maxW oder höher als maxH ist.
    public static byte[]? Run(Window owner, byte[] bytes, string title, double aspect, int outW, int maxW, int maxH, bool jpeg, int maxBytes = 0)
    {
        var src = Load(bytes);
        if (src == null) { Ui.Error("Das Bild konnte nicht gelesen werden. Bitte ein JPG-, PNG- oder WebP-Bild nehmen."); return null; }
        var w = new CropWindow(src, title, aspect) { Owner = owner };
        // A null result covers both closing the window and cancelling.
        if (w.ShowDialog() != true || !w.ok) return null;
        var c = w.result;
        int ow, oh;
        // For example, outW 1200 with aspect 1.5 gives 1200×800.
        if (aspect > 0) { ow = outW; oh = (int)Math.Round(outW / aspect); }
        else
        {
            // f is never above 1, so the logo only shrinks. For example, 800×300 with limits
            // 400×400 gives f = 0.5 and an output of 400×150, and each side is at least 16 pixels.
            double f = Math.Min(1, Math.Min(maxW / c.Width, maxH / c.Height));
            ow = Math.Max(16, (int)Math.Round(c.Width * f)); oh = Math.Max(16, (int)Math.Round(c.Height * f));
        }
        // The selection is rounded to whole pixels and clamped so the crop rectangle stays inside
        // the bitmap and is at least 1×1.
        var crop = new CroppedBitmap(src, new Int32Rect((int)Clamp(Math.Round(c.X), 0, src.PixelWidth - 1),
            (int)Clamp(Math.Round(c.Y), 0, src.PixelHeight - 1),
            (int)Clamp(Math.Round(c.Width), 1, src.PixelWidth), (int)Clamp(Math.Round(c.Height), 1, src.PixelHeight)));
        byte[] bytesOut = EncodeCropped(jpeg, ow, oh, crop);
        // PNG zu groß? Dann als JPEG nachversuchen.
        if (!jpeg && maxBytes > 0 && bytesOut.Length > maxBytes) bytesOut = EncodeCropped(true, ow, oh, crop);
        return bytesOut;
    }

    private static byte[] EncodeCropped(bool asJpeg, int ow, int oh, BitmapSource crop)
    {
        // The crop is drawn stretched to ow×oh and rasterized at 96 DPI, so the bitmap's pixel
        // size equals ow×oh.
        var dv = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(dv, BitmapScalingMode.HighQuality);
        using (var dc = dv.RenderOpen())
        {
            if (asJpeg) dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, ow, oh)); // JPEG kennt kein Transparent
            dc.DrawImage(crop, new Rect(0, 0, ow, oh));
        }
        var rtb = new RenderTargetBitmap(ow, oh, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        // PNG is used by default, and JPEG output uses quality level 88.
        BitmapEncoder enc; if (!asJpeg) enc = new PngBitmapEncoder(); else { var j = new JpegBitmapEncoder(); j.QualityLevel = 88; enc = j; }
        enc.Frames.Add(BitmapFrame.Create(rtb));
        using var outs = new MemoryStream(); enc.Save(outs); return outs.ToArray();
    }
}
