// Stand-in for the commercial GdPicture 14 imaging SDK (not served by NuGet): image work on integer
// ids that point into an in-process image store, handed on to SkiaSharp.
using System.Collections.Concurrent;
using GdPicture14.Imaging;
using SkiaSharp;

namespace GdPicture14
{
    internal static class ImageStore
    {
        private static readonly ConcurrentDictionary<int, SKBitmap> images = new();
        private static int lastId;

        public static int Add(SKBitmap image)
        {
            int id = Interlocked.Increment(ref lastId);
            images[id] = image;
            return id;
        }

        public static SKBitmap Get(int id)
        {
            return images[id];
        }

        public static void Replace(int id, SKBitmap image)
        {
            var old = images[id];
            images[id] = image;
            old.Dispose();
        }

        public static void Remove(int id)
        {
            if (images.TryRemove(id, out var image))
                image.Dispose();
        }
    }

    public class GdPictureImaging : IDisposable
    {
        /// <summary>
        /// A channel at or above this value counts as white.
        /// </summary>
        private const byte WhiteLevel = 250;

        public int CreateGdPictureImageFromFile(string path, bool direct)
        {
            var decoded = SKBitmap.Decode(path);
            if (decoded == null)
                return 0;
            // Kept in the store's own pixel format so that borders and resizing behave the same.
            var image = decoded.Copy(SKImageInfo.PlatformColorType);
            decoded.Dispose();
            return ImageStore.Add(image);
        }

        public int GetWidth(int id)
        {
            return ImageStore.Get(id).Width;
        }

        public int GetHeight(int id)
        {
            return ImageStore.Get(id).Height;
        }

        /// <summary>
        /// Cuts rows off the top; at least one row is kept.
        /// </summary>
        public GdPictureStatus CropTop(int id, int lines)
        {
            var image = ImageStore.Get(id);
            lines = Math.Min(Math.Max(lines, 0), image.Height - 1);
            return Crop(id, new SKRectI(0, lines, image.Width, image.Height));
        }

        /// <summary>
        /// Trims the white (or transparent) rows and columns round the content. An image with no
        /// content is left as it is.
        /// </summary>
        public GdPictureStatus CropWhiteBorders(int id)
        {
            var image = ImageStore.Get(id);
            int left = image.Width, top = image.Height, right = -1, bottom = -1;
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    if (!IsWhite(image.GetPixel(x, y)))
                    {
                        left = Math.Min(left, x);
                        right = Math.Max(right, x);
                        top = Math.Min(top, y);
                        bottom = Math.Max(bottom, y);
                    }
                }
            }
            if (right < 0)
                return GdPictureStatus.OK;
            return Crop(id, new SKRectI(left, top, right + 1, bottom + 1));
        }

        /// <summary>
        /// True when no pixel of the image differs from white.
        /// </summary>
        public bool IsBlank(int id)
        {
            var image = ImageStore.Get(id);
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    if (!IsWhite(image.GetPixel(x, y)))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// GdPicture resamples with the interpolation mode it is given, but this stub ignores the
        /// mode and always resizes with SkiaSharp's high filter quality, here and in
        /// ResizeHeightRatio.
        /// </summary>
        public GdPictureStatus ResizeWidthRatio(int id, int width, GdPictureInterpolationMode mode)
        {
            var image = ImageStore.Get(id);
            int height = Math.Max(1, (int)Math.Round((double)image.Height * width / image.Width));
            return Resize(id, width, height);
        }

        public GdPictureStatus ResizeHeightRatio(int id, int height, GdPictureInterpolationMode mode)
        {
            var image = ImageStore.Get(id);
            int width = Math.Max(1, (int)Math.Round((double)image.Width * height / image.Height));
            return Resize(id, width, height);
        }

        public GdPictureStatus AddBorderTop(int id, int size, GdPictureColor color)
        {
            return AddBorders(id, 0, size, 0, 0, color);
        }

        public GdPictureStatus AddBorderBottom(int id, int size, GdPictureColor color)
        {
            return AddBorders(id, 0, 0, 0, size, color);
        }

        public GdPictureStatus AddBorderLeft(int id, int size, GdPictureColor color)
        {
            return AddBorders(id, size, 0, 0, 0, color);
        }

        public GdPictureStatus AddBorderRight(int id, int size, GdPictureColor color)
        {
            return AddBorders(id, 0, 0, size, 0, color);
        }

        public GdPictureStatus AddBorders(int id, int size, GdPictureColor color)
        {
            return AddBorders(id, size, size, size, size, color);
        }

        /// <summary>
        /// Writes the image as PNG to the path as given, whatever its extension.
        /// </summary>
        public GdPictureStatus SaveAsPNG(int id, string path)
        {
            using var data = ImageStore.Get(id).Encode(SKEncodedImageFormat.Png, 100);
            using var stream = File.Create(path);
            data.SaveTo(stream);
            return GdPictureStatus.OK;
        }

        public GdPictureStatus ReleaseGdPictureImage(int id)
        {
            ImageStore.Remove(id);
            return GdPictureStatus.OK;
        }

        public void Dispose()
        {
        }

        private static bool IsWhite(SKColor pixel)
        {
            return pixel.Alpha == 0 || (pixel.Red >= WhiteLevel && pixel.Green >= WhiteLevel && pixel.Blue >= WhiteLevel);
        }

        private static GdPictureStatus Crop(int id, SKRectI area)
        {
            var cropped = new SKBitmap(area.Width, area.Height);
            if (!ImageStore.Get(id).ExtractSubset(cropped, area))
                return GdPictureStatus.GenericError;
            ImageStore.Replace(id, cropped.Copy());
            cropped.Dispose();
            return GdPictureStatus.OK;
        }

        private static GdPictureStatus Resize(int id, int width, int height)
        {
            var resized = ImageStore.Get(id).Resize(new SKImageInfo(width, height), SKFilterQuality.High);
            if (resized == null)
                return GdPictureStatus.GenericError;
            ImageStore.Replace(id, resized);
            return GdPictureStatus.OK;
        }

        private static GdPictureStatus AddBorders(int id, int left, int top, int right, int bottom, GdPictureColor color)
        {
            var image = ImageStore.Get(id);
            var bordered = new SKBitmap(image.Width + left + right, image.Height + top + bottom);
            using (var canvas = new SKCanvas(bordered))
            {
                canvas.Clear(color.Color);
                canvas.DrawBitmap(image, left, top);
            }
            ImageStore.Replace(id, bordered);
            return GdPictureStatus.OK;
        }
    }
}
