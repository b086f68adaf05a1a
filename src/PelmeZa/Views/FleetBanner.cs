/*
 * Draws a side-on row of trucks as a WPF Canvas, one truck image per vehicle, with a logo or short
 * company name on the cab and the plate below it. Build sorts the trucks and keeps at most max of
 * them. It lays each truck out 300 units apart and puts a "+X" count in front for those left out.
 * DrawTruck assembles each truck from a cached body image (Body), a cab label and a plate.
 * ShortName and LoadLogo turn the raw company name and logo bytes into the inputs Build expects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using PelmeZa.Core;

namespace PelmeZa.Views;

/// <summary>
/// Eine Reihe LKW von der Seite, je Fahrzeug ein Bild mit Logo oder
/// Fuhrparkname auf der Kabine und dem Nummernschild. Fahrzeuge über dem
/// Höchstwert erscheinen vorne als +X.
/// </summary>
public static class FleetBanner
{
    /// <summary>
    /// Each call parses a hex string such as "#18202A" into a new Brush.
    /// </summary>
    private static Brush B(string hex) =>
        (Brush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>Firmenname ohne Rechtsform, in Großbuchstaben; es werden ganze
    /// Wörter übernommen, solange 16 Zeichen nicht überschritten werden.</summary>
    public static string ShortName(string company)
    {
        // Strips only one legal-form suffix, and only when it ends the name, ignoring case. The
        // combined "GmbH & Co. KG" alternative comes first, because otherwise only the trailing
        // "KG" would match and "GmbH & Co." would remain. A null company is treated as an empty
        // string.
        string n = System.Text.RegularExpressions.Regex.Replace(company ?? "",
            @"\b(GmbH\s*&\s*Co\.?\s*KG|GmbH|mbH|UG(\s*\(haftungsbeschränkt\))?|AG|KG|OHG|e\.\s*K\.)\s*$", "",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
        // If nothing is left after stripping, for example when the company is just "GmbH", the
        // fallback word "Spedition" is used.
        string[] words = (n == "" ? "Spedition" : n).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var s = "";
        foreach (var w in words)
        {
            // The first word is always kept, even when it is longer than 16 characters. Example:
            // "Müller Transporte GmbH" becomes "Müller Transporte", and adding "Transporte" would
            // make 17 characters, so the loop stops and the result is "MÜLLER".
            if (s != "" && (s + " " + w).Length > 16) break;
            s = s == "" ? w : s + " " + w;
        }
        return s.ToUpperInvariant();
    }

    public static System.Windows.Media.ImageSource? LoadLogo(byte[]? data)
    {
        // Null or empty bytes mean there is no logo, and the cab then shows the fleet name
        // instead.
        if (data is null || data.Length == 0) return null;
        // Any decoding failure inside the try also returns null, so a broken logo falls back to
        // the fleet name, just like a missing one.
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad makes EndInit read the whole stream at once. Freeze then makes the image
            // immutable, so it can be reused across every truck and thread.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = new MemoryStream(data);
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch { return null; }
    }

    private static readonly string[][] Colors =
    {
        new[] { "#E9EDF2", "#FF8A1F", "#1F5AA6" },
        new[] { "#FF8A1F", "#1F5AA6", "#FFFFFF" },
        new[] { "#1F5AA6", "#E9EDF2", "#FFFFFF" },
        new[] { "#C9D2DC", "#2E9E4F", "#18202A" },
    };

    /// <summary>Zwischengespeicherte LKW-Bilder, eines je Farbschema.</summary>
    private static readonly System.Windows.Media.ImageSource?[] Bodies =
        new System.Windows.Media.ImageSource?[4];

    public static Canvas Build(IEnumerable<Truck> trucks, string company, ImageSource? logo,
                               int max)
    {
        // Sorting on a bool puts trucks whose State is "live" first, then orders by plate. When
        // trucks are cut off, the ones dropped are the last in this order.
        List<Truck> live = trucks.OrderByDescending(t => t.State == "live")
            .ThenBy(t => t.Plate).ToList();
        // A negative max counts as zero, so no trucks are drawn and all of them go into the "+X"
        // count. Example: 7 trucks with max 5 draw 5 trucks and leave over = 2.
        var spots = live.Take(Math.Max(0, max)).ToList();
        int over = live.Count - spots.Count;
        // Je Fahrzeug 300 breit; bei +X bleibt vorne ein Streifen für die Zahl frei.
        const double TruckWidth = 300;
        // The 90-unit lead only exists when trucks are hidden, and it holds the 80-wide count
        // label.
        double lead = over > 0 ? 90 : 0;
        var fleetName = ShortName(company);

        // The width covers every drawn truck, the lead and a 20-unit margin. Example: 5 trucks
        // with over > 0 give 5·300 + 90 + 20 = 1610.
        var canvas = new Canvas
        {
            Width = Math.Max(1, spots.Count * TruckWidth + lead + 20),
            Height = 170,
        };

        if (over > 0)
        {
            var tag = new TextBlock
            {
                Text = "+" + over, FontSize = 30, FontWeight = FontWeights.ExtraBold,
                Foreground = B("#FF8A1F"), Width = 80, TextAlignment = TextAlignment.Center,
            };
            Canvas.SetLeft(tag, 0);
            Canvas.SetTop(tag, 86);
            canvas.Children.Add(tag);
        }
        // The position index i, not the truck, picks the color scheme, so a truck's colors change
        // if the sort order shifts.
        for (int i = 0; i < spots.Count; i++)
            canvas.Children.Add(DrawTruck(lead + i * TruckWidth, spots[i], i, fleetName, logo));
        return canvas;
    }

    /// <summary>LKW-Bild von der Seite zum Farbschema v (0–3), einmal geladen
    /// und danach zwischengespeichert.</summary>
    private static ImageSource? Body(int v)
    {
        // A body is loaded only once per scheme. A failed load is not stored, so the next call
        // tries again and returns null meanwhile.
        if (Bodies[v] is not null) return Bodies[v];
        try
        {
            var b = new BitmapImage(new Uri($"pack://application:,,,/Assets/lkw-{v}.png"));
            b.Freeze();
            Bodies[v] = b;
        }
        catch { return null; }
        return Bodies[v];
    }

    /// <summary>Ein Fahrzeug von der Seite: LKW-Bild, auf der Kabine Logo oder
    /// Fuhrparkname, darunter das Nummernschild; live-Fahrzeuge zusätzlich mit
    /// einem hellen Verlauf vorne.</summary>
    private static UIElement DrawTruck(double x, Truck t, int i, string name,
                                       ImageSource? logo)
    {
        // Only four body images exist, so the scheme cycles 0–3 and Bodies is never indexed out of
        // range.
        int c = i % 4;
        bool live = t.State == "live";
        // The translate moves the origin to the truck's bottom-left at y = 160. Every part below
        // is therefore placed at a negative top. Non-live trucks are drawn slightly faded.
        var g = new Canvas
        {
            RenderTransform = new TranslateTransform(x, 160),
            Opacity = live ? 1 : 0.85,
        };

        void Place(UIElement e, double l, double top)
        {
            Canvas.SetLeft(e, l);
            Canvas.SetTop(e, top);
            g.Children.Add(e);
        }

        // The 360-wide body starting at −6 reaches past the 300-unit slot. Each truck overlaps the
        // next by 60 units, and later trucks are drawn on top.
        Place(new Image { Source = Body(c), Width = 360,
            Height = 106, Stretch = Stretch.Fill }, -6, -100);
        // Kabine: Logo auf weißer Fläche (160 × 30), sonst der Fuhrparkname.
        if (logo is not null)
        {
            const double W = 160, H = 30;
            var panel = new System.Windows.Shapes.Rectangle
            {
                Width = W, Height = H, RadiusX = 3, RadiusY = 3, Fill = Brushes.White,
            };
            Canvas.SetLeft(panel, 9);
            Canvas.SetTop(panel, -88);
            g.Children.Add(panel);
            var img = new Image
            {
                Source = logo, Width = W - 4, Height = H - 2, Stretch = Stretch.Uniform,
            };
            // Centers the 156×28 logo inside the 160×30 white panel, which places it at left 11
            // and top −87. Stretch.Uniform keeps the logo's aspect ratio within that box.
            Canvas.SetLeft(img, 9 + (W - img.Width) / 2);
            Canvas.SetTop(img, -88 + (H - img.Height) / 2);
            g.Children.Add(img);
        }
        else
        {
            var fleet = new TextBlock
            {
                Text = name, FontSize = 18, FontWeight = FontWeights.ExtraBold,
                Foreground = B(c == 0 || c == 3 ? "#1F5AA6" : "#FFFFFF"),
                TextAlignment = TextAlignment.Center,
            };
            // DownOnly shrinks a long fleet name to fit 164×26 but never enlarges a short one.
            var fv = new Viewbox { Width = 164, Height = 26, Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly, Child = fleet };
            Place(fv, 7, -86);
        }

        // Nummernschild mit blauem Streifen links.
        {
            Place(new Border { Width = 96, Height = 24, CornerRadius = new CornerRadius(3),
                Background = Brushes.White, BorderBrush = B("#18202A"),
                BorderThickness = new Thickness(1.5) }, 41, -55);
            // The strip is added after the border and at the same spot, so it covers the border's
            // left edge.
            Place(new Rectangle { Width = 11, Height = 24, RadiusX = 2, RadiusY = 2,
                 Fill = B("#1F5AA6") }, 41, -55);
            var plate = new TextBlock
            {
                Text = t.Plate, FontFamily = new FontFamily("Consolas"),
                FontWeight = FontWeights.Bold, FontSize = 15, Foreground = B("#18202A"),
            };
            var pbox = new Viewbox { Width = 80, Height = 18, Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly, Child = plate };
            // The text starts at 54, which is the plate's 41 plus the 11-wide strip plus 2.
            // DownOnly shrinks long plates to 80×18.
            Place(pbox, 54, -52);
        }

        // Nur live: heller Verlauf vorne am Fahrzeug.
        if (live)
        {
            // Alpha runs from 180 on the left to 0 on the right across the triangle's bounds, so
            // the glow fades out toward the front of the truck.
            var fade = new LinearGradientBrush { StartPoint = new Point(0, .5), EndPoint = new Point(1, .5) };
            fade.GradientStops.Add(new GradientStop(Color.FromArgb(180, 0xFF, 0xF3, 0xC4), 0));
            fade.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0xFF, 0xF3, 0xC4), 1));
            g.Children.Add(new System.Windows.Shapes.Path { Fill = fade, Data = Geometry.Parse("M249,-31 L345,-48 L345,-12 Z") });
        }
        return g;
    }
}
