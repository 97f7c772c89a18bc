using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace L_Welvolin.WpfP0.Services
{
    /// <summary>
    /// Runtime shape icons for keys that have no Segoe glyph (fan boost, WinKey, touchpad and
    /// Copilot). Shapes need no font and no codepoint, so the icon cannot go missing.
    /// </summary>
    internal static class QuickIconFactory
    {
        /// <summary>Fixed host width of the strip/grid icon, dp.</summary>
        internal const double HostWidth = 20d;

        /// <summary>Wider host for the text-labelled special keys, dp.</summary>
        internal const double HostWidthForText = 22d;

        /// <summary>Fixed host height of the strip/grid icon, dp.</summary>
        internal const double HostHeight = 18d;

        /// <summary>
        /// Build the icon with its host Grid. The host is what gives the icon its FIXED
        /// box and centred position, so the artwork can never shift or change size.
        /// </summary>
        internal static FrameworkElement Create(string key, string glyph)
        {
            FrameworkElement inner = CreateInner(key, glyph);
            // The Transparent background makes the whole fixed box hit-testable, not just the
            // drawn pixels.
            Grid host = new Grid
            {
                Width = QuickGlyphs.IsText(glyph) ? HostWidthForText : HostWidth,
                Height = HostHeight,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent,
            };
            // These override the inner element's own alignment, so it stays centred in the host.
            inner.HorizontalAlignment = HorizontalAlignment.Center;
            inner.VerticalAlignment = VerticalAlignment.Center;
            host.Children.Add(inner);
            return host;
        }

        /// <summary>
        /// Copilot icon, rendered from the "copilot-line" image via an alpha mask: the shape
        /// is always this art, the colour tracks the fill brush.
        /// </summary>
        internal static FrameworkElement CreateCopilotShape(Brush fill = null)
        {
            ImageBrush copilot = new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/L-Welvolin;component/Assets/Icons/copilot-line.png", UriKind.Absolute)))
            {
                Stretch = Stretch.Uniform,
            };
            // The PNG's alpha decides which pixels show and the Fill supplies their colour. A
            // transparent image area therefore stays transparent in any colour.
            Rectangle r = new Rectangle
            {
                Width = 15d,
                Height = 14d,
                OpacityMask = copilot,
            };
            // SetResourceReference keeps the fill following "TextBrush" when the theme resource
            // changes. An explicit brush replaces it.
            if (fill != null) { r.Fill = fill; } else { r.SetResourceReference(Shape.FillProperty, "TextBrush"); }
            return r;
        }

        /// <summary>
        /// Fan-boost icon: four curved blades around a centre hub on a 16x16 canvas,
        /// coloured by the fill brush.
        /// </summary>
        internal static FrameworkElement CreateFanShape(Brush fill = null)
        {
            // Path coordinates lie in 0..16 to match the WrapInCanvas box. The final two arcs of
            // radius 1 around (8,8) form the hub.
            Path p = new Path
            {
                Data = Geometry.Parse("M8,8 C6,5 6,2 8,1 C10,2 10,5 8,8 Z M8,8 C11,6 14,7 15,9 C13,11 10,10 8,8 Z M8,8 C10,11 10,14 8,15 C6,14 6,11 8,8 Z M8,8 C5,10 2,9 1,7 C3,5 6,6 8,8 Z M8,7 A1,1 0 1 1 8,9 A1,1 0 1 1 8,7 Z"),
                StrokeThickness = 0d,
            };
            if (fill != null) { p.Fill = fill; } else { p.SetResourceReference(Shape.FillProperty, "TextBrush"); }
            return WrapInCanvas(p);
        }

        /// <summary>
        /// Native Windows logo: four rounded squares with a small gap, sized explicitly.
        /// Without a fill it uses the theme text brush; pass a fill to recolour it.
        /// </summary>
        internal static FrameworkElement CreateWindowsLogo(double size, Brush fill = null)
        {
            // Gap and square size keep the four squares filling the box exactly. At size 16: gap =
            // 1.44, each square = (16 - 1.44) / 2 = 7.28, radius = 1.28. The radius never drops
            // below 1, so at size 10 it is 1 rather than 0.8.
            double gap = size * 0.09d;
            double s = (size - gap) / 2d;
            double radius = Math.Max(1d, size * 0.08d);
            Grid g = new Grid { Width = size, Height = size, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            for (int i = 0; i < 4; i++)
            {
                // Index bits pick the corner: 0 is top-left, 1 top-right, 2 bottom-left and 3
                // bottom-right. The gap appears because each square is smaller than half the grid.
                Rectangle r = new Rectangle
                {
                    Width = s,
                    Height = s,
                    RadiusX = radius,
                    RadiusY = radius,
                    HorizontalAlignment = i % 2 == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                    VerticalAlignment = i < 2 ? VerticalAlignment.Top : VerticalAlignment.Bottom,
                };
                if (fill != null) { r.Fill = fill; } else { r.SetResourceReference(Shape.FillProperty, "TextBrush"); }
                g.Children.Add(r);
            }
            return g;
        }

        /// <summary>
        /// OSD icon in WHITE for the markers "fanboost", "winlogo" and "copilot", scaled into
        /// a square of <paramref name="size"/>. Returns null for any other marker.
        /// </summary>
        internal static FrameworkElement CreateForOsd(string marker, double size)
        {
            FrameworkElement el;
            // A null marker is treated as empty and falls through to the default case, so it
            // returns null.
            switch (marker ?? string.Empty)
            {
                case "fanboost": el = CreateFanShape(Brushes.White); break;
                // The logo is built at 16 to match the 16x16 shapes, and the Viewbox below
                // rescales it to the requested size.
                case "winlogo": el = CreateWindowsLogo(16d, Brushes.White); break;
                case "copilot": el = CreateCopilotShape(Brushes.White); break;
                default: el = null; break;
            }
            if (el == null) { return null; }
            el.HorizontalAlignment = HorizontalAlignment.Center;
            el.VerticalAlignment = VerticalAlignment.Center;
            Viewbox vb = new Viewbox
            {
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.Both,
            };
            vb.Child = el;
            return vb;
        }

        /// <summary>
        /// Order matters here. The key checks run before the IsText test, so these keys always get
        /// a shape, whatever glyph they carry. A "winlogo" glyph also triggers the logo, even under
        /// another key.
        /// </summary>
        private static FrameworkElement CreateInner(string key, string glyph)
        {
            // Fan boost is always drawn as a shape.
            if (string.Equals(key, "fanboost", StringComparison.OrdinalIgnoreCase))
            {
                return CreateFanShape();
            }

            // Native Windows logo, not the shell font's glyph.
            if (string.Equals(key, "winkey", StringComparison.OrdinalIgnoreCase)
                || string.Equals(glyph, "winlogo", StringComparison.OrdinalIgnoreCase))
            {
                return CreateWindowsLogo(16d);
            }

            // Touchpad toggle: a drawn touchpad outline with a short bar below.
            if (string.Equals(key, "touchpad", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "touchpadtoggle", StringComparison.OrdinalIgnoreCase))
            {
                Path outline = new Path
                {
                    Data = Geometry.Parse("M3,3.5 L13,3.5 L13,12.5 L3,12.5 Z"),
                    StrokeThickness = 1.3d,
                    Fill = Brushes.Transparent,
                };
                Path pad = new Path
                {
                    Data = Geometry.Parse("M6,10 L10,10"),
                    StrokeThickness = 1.3d,
                };
                outline.SetResourceReference(Shape.StrokeProperty, "TextBrush");
                pad.SetResourceReference(Shape.StrokeProperty, "TextBrush");
                return WrapInCanvas(outline, pad);
            }

            if (string.Equals(key, "copilot", StringComparison.OrdinalIgnoreCase))
            {
                return CreateCopilotShape();
            }

            // Text-labelled keys are TextBlocks in their catalogue font.
            if (QuickGlyphs.IsText(glyph))
            {
                TextBlock textBlock = new TextBlock
                {
                    Text = glyph,
                    FontFamily = QuickGlyphs.Font(glyph),
                    FontSize = QuickGlyphs.Size(glyph),
                    FontWeight = QuickGlyphs.Weight(glyph),
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                textBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                // Shrink the text into the host box with a Viewbox.
                Viewbox tv = new Viewbox
                {
                    Stretch = Stretch.Uniform,
                    StretchDirection = StretchDirection.DownOnly,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                tv.Child = textBlock;
                return tv;
            }

            // This is the fallback for font glyphs. A null glyph shows as empty text.
            TextBlock fallback = new TextBlock
            {
                Text = glyph ?? string.Empty,
                FontFamily = QuickGlyphs.Font(glyph),
                FontSize = QuickGlyphs.Size(glyph),
                FontWeight = QuickGlyphs.Weight(glyph),
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            fallback.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            return fallback;
        }

        private static FrameworkElement WrapInCanvas(params UIElement[] children)
        {
            // A Canvas does not size itself to its children. The explicit 16x16 box gives the
            // Viewbox a fixed extent that matches the 0..16 path coordinates, so the drawing
            // scales as one unit.
            Canvas c = new Canvas { Width = 16d, Height = 16d };
            foreach (UIElement child in children)
            {
                c.Children.Add(child);
            }
            Viewbox vb = new Viewbox
            {
                Width = 16d,
                Height = 16d,
            };
            vb.Child = c;
            vb.HorizontalAlignment = HorizontalAlignment.Center;
            vb.VerticalAlignment = VerticalAlignment.Center;
            return vb;
        }
    }
}
