using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PokerWaitList
{
    /// <summary>
    /// The venue logo as PNG bytes in VenueLogo.png in the data folder; null means the default
    /// spade.
    /// </summary>
    public static class VenueLogoStore
    {
        private static byte[] current;
        private static string loadedFrom;
        private static string FilePath { get { return Path.Combine(SessionData.DataDirectory, "VenueLogo.png"); } }

        public static byte[] Current
        {
            get
            {
                if (loadedFrom != FilePath)
                {
                    current = File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : null;
                    loadedFrom = FilePath;
                }
                return current;
            }
        }

        private static byte[] companionLogoOf;
        private static string companionLogo = "";

        /// <summary>
        /// The circular logo as base64 PNG for the companion service, "" without a logo. Each sync
        /// reads it, so it is made again only when the logo changes.
        /// </summary>
        public static string CompanionLogo
        {
            get
            {
                byte[] png = Current;
                if (!ReferenceEquals(png, companionLogoOf))
                {
                    var image = CircularImage(png, 256) as BitmapSource;
                    companionLogo = image == null ? "" : Convert.ToBase64String(Png(image));
                    companionLogoOf = png;
                }
                return companionLogo;
            }
        }

        public static void Save(byte[] png)
        {
            if (png == null)
            {
                if (File.Exists(FilePath)) File.Delete(FilePath);
            }
            else SessionData.ReplaceFile(FilePath, temp => File.WriteAllBytes(temp, png));
            current = png;
            loadedFrom = FilePath;
        }

        /// <summary>Reads any image WPF decodes, scaled to fit 256 px, as PNG; throws on a bad file.</summary>
        public static byte[] ReadImage(string path)
        {
            BitmapSource image;
            using (FileStream stream = File.OpenRead(path))
                image = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            double scale = Math.Min(1, 256.0 / Math.Max(image.PixelWidth, image.PixelHeight));
            if (scale < 1) image = new TransformedBitmap(image, new ScaleTransform(scale, scale));
            return Png(image);
        }

        /// <summary>A frozen size x size image of the logo in a circle with transparent corners.</summary>
        public static ImageSource CircularImage(byte[] png, int size)
        {
            if (png == null) return null;
            var logo = new BitmapImage();
            logo.BeginInit();
            logo.CacheOption = BitmapCacheOption.OnLoad;
            logo.StreamSource = new MemoryStream(png);
            logo.EndInit();
            var visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
                context.DrawEllipse(new ImageBrush(logo) { Stretch = Stretch.UniformToFill }, null,
                    new Point(size / 2.0, size / 2.0), size / 2.0, size / 2.0);
            var image = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            image.Render(visual);
            image.Freeze();
            return image;
        }

        private static byte[] Png(BitmapSource image)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }
    }
}
