// Stand-in for the commercial GdPicture 14 imaging SDK (not served by NuGet): PDF loading, page text
// and page rendering, handed on to Docnet.Core (PDFium). Rendered pages go into the image store that
// GdPictureImaging works on.
using Docnet.Core;
using Docnet.Core.Models;
using SkiaSharp;

namespace GdPicture14
{
    public enum GdPictureStatus
    {
        OK,
        GenericError
    }

    public class GdPicturePDF : IDisposable
    {
        private byte[] document;
        private int pageCount;
        private int currentPage;

        public GdPictureStatus LoadFromFile(string path, bool loadInMemory)
        {
            try
            {
                document = File.ReadAllBytes(path);
                using var reader = DocLib.Instance.GetDocReader(document, new PageDimensions(1d));
                pageCount = reader.GetPageCount();
                currentPage = 1;
                return GdPictureStatus.OK;
            }
            catch (Exception)
            {
                document = null;
                pageCount = 0;
                return GdPictureStatus.GenericError;
            }
        }

        public int GetPageCount()
        {
            return pageCount;
        }

        /// <summary>
        /// Page numbers are 1-based.
        /// </summary>
        public GdPictureStatus SelectPage(int page)
        {
            if (page < 1 || page > pageCount)
                return GdPictureStatus.GenericError;
            currentPage = page;
            return GdPictureStatus.OK;
        }

        public string GetPageText()
        {
            using var reader = DocLib.Instance.GetDocReader(document, new PageDimensions(1d));
            using var page = reader.GetPageReader(currentPage - 1);
            return page.GetText();
        }

        /// <summary>
        /// Renders the selected page at the given resolution onto white and returns the image's id.
        /// </summary>
        public int RenderPageToGdPictureImage(int dpi, bool renderFormFields)
        {
            using var reader = DocLib.Instance.GetDocReader(document, new PageDimensions(dpi / 72d));
            using var page = reader.GetPageReader(currentPage - 1);
            int width = page.GetPageWidth();
            int height = page.GetPageHeight();
            byte[] pixels = page.GetImage(renderFormFields ? RenderFlags.RenderAnnotations : 0);

            using var rendered = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, rendered.GetPixels(), pixels.Length);

            var image = new SKBitmap(width, height);
            using (var canvas = new SKCanvas(image))
            {
                canvas.Clear(SKColors.White);
                canvas.DrawBitmap(rendered, 0, 0);
            }
            return ImageStore.Add(image);
        }

        /// <summary>
        /// The last argument is accepted for the callers' form and not used.
        /// </summary>
        public int RenderPageToGdPictureImageEx(int dpi, bool renderFormFields, int unused)
        {
            return RenderPageToGdPictureImage(dpi, renderFormFields);
        }

        public void Dispose()
        {
            document = null;
        }
    }
}
