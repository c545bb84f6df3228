// Stand-in for the commercial GdPicture 14 imaging SDK (not served by NuGet): the imaging enums and colour.
using SkiaSharp;

namespace GdPicture14.Imaging
{
    public enum GdPictureInterpolationMode
    {
        Default
    }

    public readonly struct GdPictureColor
    {
        internal SKColor Color { get; }

        private GdPictureColor(SKColor color)
        {
            Color = color;
        }

        public static GdPictureColor Transparent => new GdPictureColor(SKColors.Transparent);
    }
}
