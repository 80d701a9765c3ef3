/*
 * Shows a modal dialog with an image fitted into a fixed view, lets the user drag a rectangle over
 * it, and writes the chosen region to a new PNG beside the source file. The selection lives in
 * local variables that the pointer handlers, the Reset button and a polling timer all share. After
 * the dialog closes, the rectangle is mapped from view units back to source pixels and handed to
 * CropAsync, which decodes, crops and re-encodes the image. The result is null on cancel, when
 * there is no selection, or when cropping throws.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Threading.Tasks;
using BotPane.Services;

namespace BotPane
{
    public static class PhotoCropDialog
    {
        /// <summary>
        /// The image box and the overlay both use these sizes, so selection coordinates live in
        /// this space, and the pixel mapping after the dialog depends on the two matching.
        /// </summary>
        private const double ViewWidth = 640;
        private const double ViewHeight = 420;

        /// <summary>Run the crop dialog. Returns path of cropped PNG, or null if cancelled.</summary>
        public static async Task<string?> ShowAsync(XamlRoot root, string path, bool dark)
        {
            // Natural image size
            var bmp = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(path));
            // Uniform stretch keeps the aspect ratio, so the image is centred with empty bars on
            // two sides, which the crop mapping later subtracts.
            var image = new Image { Source = bmp, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, Width = ViewWidth, Height = ViewHeight };

            // The start corner is the press point and the end corner follows the pointer, so the
            // start may lie right of or below the end.
            double selStartX = 0, selStartY = 0, selEndX = 0, selEndY = 0;
            bool dragging = false, hasSelection = false;

            // The tinted background makes the whole canvas hit-testable, so presses register even
            // where nothing is drawn.
            var overlay = new Canvas { Width = ViewWidth, Height = ViewHeight, Background = new SolidColorBrush(Windows.UI.Color.FromArgb(24, 0, 0, 0)) };
            var selection = new Rectangle
            {
                Stroke = new SolidColorBrush(MacTheme.Bot),
                StrokeThickness = 2,
                Visibility = Visibility.Collapsed
            };
            overlay.Children.Add(selection);

            // Turns the two corners into a left/top position and an absolute size, so a drag in
            // any direction draws the same box: start (300,200) and end (100,50) give left 100,
            // top 50, size 200x150.
            void UpdateSelection()
            {
                double selLeft = Math.Min(selStartX, selEndX);
                double selTop = Math.Min(selStartY, selEndY);
                Canvas.SetLeft(selection, selLeft);
                Canvas.SetTop(selection, selTop);
                selection.Width = Math.Abs(selEndX - selStartX);
                selection.Height = Math.Abs(selEndY - selStartY);
                selection.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
            }

            overlay.PointerPressed += (s, args) =>
            {
                dragging = true;
                // A new press drops the old selection until the drag passes the size threshold
                // again.
                hasSelection = false;
                var p = args.GetCurrentPoint(overlay).Position;
                selStartX = selEndX = p.X;
                selStartY = selEndY = p.Y;
                // Capture keeps move and release events arriving after the pointer leaves the
                // overlay, so dragging cannot stay stuck on.
                overlay.CapturePointer(args.Pointer);
                UpdateSelection();
            };
            overlay.PointerMoved += (s, args) =>
            {
                if (!dragging) return;
                var p = args.GetCurrentPoint(overlay).Position;
                selEndX = p.X;
                selEndY = p.Y;
                // Each side must exceed 6 view units, so a click or a 10x4 drag leaves no
                // selection and Send stays disabled.
                hasSelection = Math.Abs(selEndX - selStartX) > 6 && Math.Abs(selEndY - selStartY) > 6;
                UpdateSelection();
            };
            overlay.PointerReleased += (s, args) =>
            {
                dragging = false;
                overlay.ReleasePointerCapture(args.Pointer);
            };

            var host = new Grid { Width = ViewWidth, Height = ViewHeight };
            host.Children.Add(image);
            host.Children.Add(overlay);

            var reset = new Button { Content = "Reset", HorizontalAlignment = HorizontalAlignment.Left, FontSize = 11 };
            reset.Click += (s, e) =>
            {
                hasSelection = false;
                selStartX = selStartY = selEndX = selEndY = 0;
                UpdateSelection();
            };

            var content = new StackPanel { Spacing = 8, Children = { host, reset } };

            var dialog = new ContentDialog
            {
                XamlRoot = root,
                RequestedTheme = dark ? ElementTheme.Dark : ElementTheme.Light,
                Title = "Photo",
                Content = content,
                PrimaryButtonText = "Send Photo",
                CloseButtonText = "Cancel",
                IsPrimaryButtonEnabled = false
            };

            // Enable Send when a selection exists
            var timer = new Microsoft.UI.Xaml.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            // Nothing binds the dialog to hasSelection, so this poll copies it into the primary
            // button's enabled state every 150 ms until the dialog closes.
            timer.Tick += (s, e) => dialog.IsPrimaryButtonEnabled = hasSelection;
            timer.Start();
            var result = await dialog.ShowAsync();
            timer.Stop();

            // The poll can lag behind Reset by up to one tick, so a Send pressed in that window is
            // still rejected here.
            if (result != ContentDialogResult.Primary || !hasSelection) return null;

            // Map selection (view coords) to image pixel coords.
            // The image fills the view with Uniform scale (fit), so compute offsets.
            int pw = bmp.PixelWidth, ph = bmp.PixelHeight;
            // Example: a 1280x720 image gives scale min(0.5, 0.583) = 0.5, drawn size 640x360,
            // offX 0 and offY 30. A drag from (100,50) to (300,250) then gives a crop of 100,20
            // with size 200x200 in view units, which becomes x 200, y 40, 400x400 in pixels.
            double scale = Math.Min(ViewWidth / pw, ViewHeight / ph);
            double drawnW = pw * scale, drawnH = ph * scale;
            double offX = (ViewWidth - drawnW) / 2, offY = (ViewHeight - drawnH) / 2;
            // Subtract the bar offset so coordinates are relative to the drawn image, and clamp so
            // a drag started in the bars snaps to the image edge, at least 1 view unit inside it.
            double cropX = Math.Clamp(Math.Min(selStartX, selEndX) - offX, 0, drawnW - 1);
            double cropY = Math.Clamp(Math.Min(selStartY, selEndY) - offY, 0, drawnH - 1);
            // Width and height run to the selection's far edge, are capped so the rectangle never
            // runs past the drawn image's right or bottom edge, and are at least 1 view unit.
            double cropW = Math.Clamp(Math.Max(selStartX, selEndX) - offX - cropX, 1, drawnW - cropX);
            double cropH = Math.Clamp(Math.Max(selStartY, selEndY) - offY - cropY, 1, drawnH - cropY);

            // Dividing by scale turns view units into source pixels, and the uint cast truncates
            // any fraction.
            return await CropAsync(path, (uint)(cropX / scale), (uint)(cropY / scale), (uint)(cropW / scale), (uint)(cropH / scale));
        }

        /// <summary>
        /// The crop happens in the decoder through the transform bounds. Pixels come out as
        /// premultiplied BGRA, with EXIF orientation and colour management left unapplied, then are
        /// written as PNG into the source file's folder.
        /// </summary>
        private static async Task<string?> CropAsync(string path, uint x, uint y, uint width, uint height)
        {
            try
            {
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
                using var stream = await file.OpenAsync(Windows.Storage.FileAccessMode.Read);
                var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
                var transform = new Windows.Graphics.Imaging.BitmapTransform
                {
                    Bounds = new Windows.Graphics.Imaging.BitmapBounds { X = x, Y = y, Width = width, Height = height }
                };
                var bitmap = await decoder.GetSoftwareBitmapAsync(
                    Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                    Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
                    transform, Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
                    Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);

                var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(System.IO.Path.GetDirectoryName(path)!);
                // The name is built from local time to the second, and GenerateUniqueName picks
                // another name if a file already has it, so two crops in the same second do not
                // overwrite each other.
                var outFile = await folder.CreateFileAsync($"crop-{DateTime.Now:yyyyMMdd-HHmmss}.png", Windows.Storage.CreationCollisionOption.GenerateUniqueName);
                using var outStream = await outFile.OpenAsync(Windows.Storage.FileAccessMode.ReadWrite);
                var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, outStream);
                encoder.SetSoftwareBitmap(bitmap);
                await encoder.FlushAsync();
                return outFile.Path;
            }
            catch { return null; }
        }
    }
}
