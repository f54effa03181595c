/*
 * Builds the WPF pieces that every window shares: frozen colour brushes, text blocks, rounded
 * buttons and boxes, stroked vector icons from a fixed path table, images loaded from disk, a
 * borderless dark window frame and PNG snapshots of rendered elements. All members are static, and
 * the only stored state is the readonly brushes and the icon table, which are built once when the
 * class is first used. Buttons send their click through Run, so an exception thrown by the
 * caller's action reaches the onError callback as its message instead of leaving the event
 * handler. DarkChrome must be applied before the window's handle is created, because it waits for
 * SourceInitialized to request the dark frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;

namespace ObvoRia
{
    /// <summary>The shared look of every window: colours, text, buttons, boxes, icons, images, screenshots.</summary>
    public static class Ui
    {
        /// <summary>
        /// The palette brushes are built by B, so each one is frozen and can be shared by every
        /// window and read from any thread.
        /// </summary>
        public static readonly Brush Muted = B("#a8a29a");
        public static readonly Brush White = B("#f5f5f5");
        public static readonly Brush Orange = B("#ff8a00");
        public static readonly Brush Line = B("#3a3a3a");
        public static readonly Brush ErrorText = B("#ff6b5e");
        public static readonly Brush OkText = B("#6fd08c");
        public static readonly Brush OnlineDot = B("#35c46a");
        public static readonly Brush OfflineDot = B("#8a8a8a");

        /// <summary>The folder of the running exe.</summary>
        public static string BaseDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        /// <summary>
        /// ColorConverter parses strings such as "#ff8a00" and throws on a string it cannot parse.
        /// The brush is frozen so a shared instance cannot be changed later.
        /// </summary>
        public static Brush B(string hex)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// The angle is in degrees, as LinearGradientBrush takes it. Both colours are parsed the
        /// same way as in B, and the result is frozen.
        /// </summary>
        public static Brush Gradient(string from, string to, double angle)
        {
            var b = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(from), (Color)ColorConverter.ConvertFromString(to), angle);
            b.Freeze();
            return b;
        }

        /// <summary>A null brush keeps the inherited foreground.</summary>
        public static TextBlock T(string text, double size, Brush brush = null, bool bold = false)
        {
            // Null text becomes an empty string. Wrapping is always on, and the block is
            // vertically centred so it lines up with an icon in a horizontal Row.
            var t = new TextBlock { Text = text ?? "", FontSize = size, TextWrapping = TextWrapping.Wrap,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center };
            if (brush != null) t.Foreground = brush;
            return t;
        }

        public static StackPanel Row()
        {
            return new StackPanel { Orientation = Orientation.Horizontal };
        }

        public static Border Box(UIElement child, Brush background = null, double radius = 12)
        {
            // A call without a background builds a new frozen dark brush every time. The outline
            // always uses the shared Line brush at one pixel.
            return new Border { Child = child, Background = background ?? B("#1b1b1b"), BorderBrush = Line,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(radius) };
        }

        /// <summary>Content is a StackPanel: the glyph's Image first, then the TextBlock.</summary>
        public static Button Btn(string text, Action action, bool primary, string glyph, Action<string> onError)
        {
            // The icon colour matches the text colour chosen below: dark on the orange primary
            // button, White otherwise. The 10-pixel gap after the icon is added only when there is
            // text, so an icon-only button stays centred.
            var panel = Row();
            if (glyph != null)
            {
                var icon = Glyph(glyph, primary ? B("#141414") : White, 20);
                if (!string.IsNullOrEmpty(text)) icon.Margin = new Thickness(0, 0, 10, 0);
                panel.Children.Add(icon);
            }
            panel.Children.Add(T(text, 16, null, true));
            // Rounded(10) replaces the default template. The Background, BorderBrush,
            // BorderThickness and Padding set here reach the template's Border through template
            // bindings.
            var b = new Button { Content = panel, Template = Rounded(10), Cursor = Cursors.Hand,
                Padding = new Thickness(16, 10, 16, 10), HorizontalContentAlignment = HorizontalAlignment.Center,
                Background = primary ? Orange : B("#232323"), Foreground = primary ? B("#141414") : White,
                BorderBrush = primary ? Orange : Line, BorderThickness = new Thickness(1) };
            // The click goes through Run, so a failing action never propagates out of the Click
            // handler.
            b.Click += delegate { Run(action, onError); };
            return b;
        }

        /// <summary>A flat text button; its Content is the TextBlock.</summary>
        public static Button Link(string text, Action action, Action<string> onError)
        {
            // Zero radius, padding and border thickness leave only the orange text, so the link
            // can sit inline beside other text.
            var b = new Button { Content = T(text, 14, null, false), Template = Rounded(0), Cursor = Cursors.Hand,
                Background = Brushes.Transparent, Foreground = Orange, BorderThickness = new Thickness(0), Padding = new Thickness(0) };
            b.Click += delegate { Run(action, onError); };
            return b;
        }

        /// <summary>
        /// Only the exception's Message reaches onError. When onError is null the exception is
        /// swallowed and the click shows nothing.
        /// </summary>
        static void Run(Action action, Action<string> onError)
        {
            try { action(); }
            catch (Exception e) { if (onError != null) onError(e.Message); }
        }

        /// <summary>
        /// Builds the template in code: a Border with a fixed corner radius whose brushes,
        /// thickness and padding are bound to the button, holding a ContentPresenter that follows
        /// HorizontalContentAlignment and is always vertically centred. The template has no
        /// triggers, so hover and pressed states look the same as the idle state.
        /// </summary>
        static ControlTemplate Rounded(double radius)
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
            presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(presenter);
            return new ControlTemplate(typeof(Button)) { VisualTree = border };
        }

        // 24×24 outline icons; an unknown name gets the dot.
        static readonly Dictionary<string, string> Paths = new Dictionary<string, string>
        {
            { "home", "M3 11L12 3l9 8M5 9.5V21h5v-6h4v6h5V9.5" },
            { "star", "M12 3l2.8 5.8 6.2.9-4.5 4.4 1.1 6.2L12 17.4l-5.6 2.9 1.1-6.2L3 9.7l6.2-.9Z" },
            { "library", "M4 4h4v16H4ZM10 4h4v16h-4ZM16 5l3.5-1 2.5 15.5-3.5 1Z" },
            { "heart", "M12 20s-8-5-8-11a4.5 4.5 0 0 1 8-2.8A4.5 4.5 0 0 1 20 9c0 6-8 11-8 11Z" },
            { "download", "M12 3v12m-5-5l5 5 5-5M4 20h16" },
            { "upload", "M12 16V4M7 9l5-5 5 5M4 20h16" },
            { "settings", "M12 8.5a3.5 3.5 0 1 0 0 7 3.5 3.5 0 1 0 0-7ZM12 2v3m0 14v3M2 12h3m14 0h3M4.9 4.9l2.1 2.1m10 10 2.1 2.1M4.9 19.1 7 17m10-10 2.1-2.1" },
            { "shield", "M12 3l8 3v6c0 5-3.5 8-8 9-4.5-1-8-4-8-9V6ZM8.5 12l2.5 2.5 4.5-5" },
            { "user", "M12 4a4 4 0 1 0 0 8 4 4 0 1 0 0-8ZM4 21c0-4 3.6-7 8-7s8 3 8 7" },
            { "friends", "M9 5a3.5 3.5 0 1 0 0 7 3.5 3.5 0 1 0 0-7ZM2 20c0-3.5 3-6 7-6s7 2.5 7 6M16 5.5a3 3 0 0 1 0 6M18 14c2.5.5 4 2.8 4 6" },
            { "mail", "M3 5h18v14H3ZM3 6l9 7 9-7" },
            { "lock", "M5 11h14v10H5ZM8 11V7a4 4 0 0 1 8 0v4" },
            { "check", "M4 12.5l5 5L20 6" },
            { "game", "M6.5 7h11c2 0 3 1.5 3.5 3.5l1.5 6c.5 2.5-2 3.5-3.5 2L16 16H8l-3 2.5c-1.5 1.5-4 .5-3.5-2l1.5-6C3.5 8.5 4.5 7 6.5 7ZM7 10v4m-2-2h4M16 11h.01M18 13h.01" },
            { "info", "M12 3a9 9 0 1 0 0 18 9 9 0 1 0 0-18ZM12 11v6M12 7.5h.01" },
            { "search", "M10.5 4a6.5 6.5 0 1 0 0 13 6.5 6.5 0 1 0 0-13ZM15.5 15.5 21 21" },
            { "bell", "M6 17V11a6 6 0 0 1 12 0v6l2 2H4ZM10 21h4" },
            { "edit", "M4 20h4L19 9l-4-4L4 16ZM13 7l4 4" },
            { "left", "M15 5l-7 7 7 7" },
            { "right", "M9 5l7 7-7 7" },
            { "close", "M6 6l12 12M18 6 6 18" },
            { "×", "M6 6l12 12M18 6 6 18" },
            { "—", "M5 12h14" },
            { "□", "M5 5h14v14H5Z" },
            { "folder", "M3 6h6l2 2h10v11H3Z" },
            { "refresh", "M20 11a8 8 0 1 0-2.3 5.7M20 4v7h-7" },
            { "add", "M12 5v14M5 12h14" },
            { "play", "M7 4.5v15L19.5 12Z" },
            { "logout", "M14 4H5v16h9M10 12h11m-4-4 4 4-4 4" },
            { "image", "M3 5h18v14H3ZM3 16l5-5 4 4 3-3 6 6M15.5 8.5h.01" }
        };

        /// <summary>A small vector icon: an Image of a DrawingImage.</summary>
        public static FrameworkElement Glyph(string name, Brush brush = null, double size = 22)
        {
            string data;
            // Null is checked before the lookup because Dictionary.TryGetValue throws on a null
            // key.
            if (name == null || !Paths.TryGetValue(name, out data)) data = "M12 8a4 4 0 1 0 0 8 4 4 0 1 0 0-8Z";
            // Icons are only stroked, never filled. The pen is 1.8 units wide in the 24-unit path
            // space with round caps and joins, and the path drawing below gets no fill brush.
            var pen = new Pen(brush ?? White, 1.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            var g = new DrawingGroup();
            // The transparent 24×24 rectangle fixes the drawing's bounds to the whole box. Without
            // it, the DrawingImage would size to each path's own bounds, and icons of different
            // shapes would be scaled and shifted differently.
            g.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 24, 24))));
            g.Children.Add(new GeometryDrawing(null, pen, Geometry.Parse(data)));
            g.Freeze();
            // The Image scales the 24-unit drawing to size. For example, size 20 draws every path
            // at 20/24 of its units, with the 1.8 stroke scaled the same way.
            return new Image { Source = new DrawingImage(g), Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        }

        /// <summary>A relative path resolves against BaseDir; blank stays "".</summary>
        public static string FullFile(string path)
        {
            // Whitespace-only input counts as blank. A rooted path is returned unchanged, while
            // "img/a.png" becomes BaseDir combined with "img/a.png".
            if (string.IsNullOrWhiteSpace(path)) return "";
            return Path.IsPathRooted(path) ? path : Path.Combine(BaseDir, path);
        }

        /// <summary>The image, or null when the path is empty or the file is missing or unreadable.</summary>
        public static ImageSource LoadImage(string path)
        {
            string file = FullFile(path);
            // The existence check handles the common missing-file case without an exception. The
            // catch below covers files that exist but cannot be opened or decoded.
            if (file == "" || !File.Exists(file)) return null;
            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                // OnLoad reads the whole file during EndInit so the file is not held open
                // afterwards. Freeze then lets the bitmap be shared across threads.
                img.CacheOption = BitmapCacheOption.OnLoad;
                // Uri needs an absolute path, and GetFullPath also normalises segments such as
                // "..".
                img.UriSource = new Uri(Path.GetFullPath(file));
                img.EndInit();
                img.Freeze();
                return img;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Borderless dark window with its own caption buttons.</summary>
        public static void DarkChrome(Window w)
        {
            // With no system caption the window must draw its own caption buttons. The
            // WindowChrome keeps a 6-pixel resize edge but has a zero-height caption, so there is
            // no built-in drag area.
            w.WindowStyle = WindowStyle.None;
            w.Background = B("#141414");
            w.Foreground = White;
            w.FontFamily = new FontFamily("Leelawadee UI, Segoe UI");
            // Merging Theme gives tooltips and check boxes in this window light-on-dark defaults.
            // Each call builds a fresh dictionary.
            w.Resources.MergedDictionaries.Add(Theme());
            WindowChrome.SetWindowChrome(w, new WindowChrome { CaptionHeight = 0, ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(0), UseAeroCaptionButtons = false });
            // The window handle exists only from SourceInitialized on, so the dark-frame request
            // waits for that event.
            w.SourceInitialized += delegate { ApplyDarkFrame(w); };
        }

        /// <summary>
        /// The native call takes the value by reference together with its byte size, which is why
        /// ApplyDarkFrame passes a local int and sizeof(int).
        /// </summary>
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>Asks Windows for the dark frame; harmless where that call is not available.</summary>
        public static void ApplyDarkFrame(Window w)
        {
            // Only a missing DLL or a missing entry point is caught. The returned result is not
            // examined, so a refused request leaves the normal frame in place.
            try
            {
                int on = 1;
                DwmSetWindowAttribute(new WindowInteropHelper(w).Handle, 20, ref on, sizeof(int));
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        public static ResourceDictionary Theme()
        {
            // Styles keyed by their type act as implicit styles, applying to every ToolTip and
            // CheckBox under the dictionary's owner without being named.
            var r = new ResourceDictionary();
            var tip = new Style(typeof(ToolTip));
            tip.Setters.Add(new Setter(Control.BackgroundProperty, B("#202020")));
            tip.Setters.Add(new Setter(Control.ForegroundProperty, White));
            r.Add(typeof(ToolTip), tip);
            var check = new Style(typeof(CheckBox));
            check.Setters.Add(new Setter(Control.ForegroundProperty, White));
            r.Add(typeof(CheckBox), check);
            return r;
        }

        /// <summary>Renders a laid-out element to a PNG file.</summary>
        public static void SavePng(FrameworkElement element, string path)
        {
            // The element must already be laid out, because the size comes from ActualWidth and
            // ActualHeight. An element with zero size becomes a 1×1 image because of the Math.Max
            // clamp. Sizes round up, so a width of 120.4 gives 121 pixels at 96 DPI.
            var bmp = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(element.ActualWidth)),
                Math.Max(1, (int)Math.Ceiling(element.ActualHeight)), 96, 96, PixelFormats.Pbgra32);
            bmp.Render(element);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            // The target folder is created first so a path into a new folder works. File.Create
            // overwrites any existing file.
            Directory.CreateDirectory(dir);
            using (var f = File.Create(path)) png.Save(f);
        }
    }
}
