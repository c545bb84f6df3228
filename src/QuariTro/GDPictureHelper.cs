/*
 * Wraps GdPicture calls that turn PDF pages into PNG files, either by matching page text against
 * patterns or by explicit page numbers; it also makes padded thumbnails and finds a pattern's
 * page. Every public method first registers the GdPicture license once per process, reading the
 * key from an assembly metadata attribute. The PDF methods load the file themselves and signal a
 * load failure only by an empty or default result.
 */
using GdPicture14;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System;

namespace QuariTro
{
	internal static class GDPictureHelper
{
    /// <summary>
    /// Set only after RegisterKEY returns, so a failed registration is tried again on the next
    /// call.
    /// </summary>
    private static bool licenseRegistered = false;
    private static readonly object licenseLock = new object();

    private static void EnsureLicenseRegistered()
    {
        // Fast path without the lock; the second check inside the lock stops two threads that both
        // saw false from registering twice.
        if (licenseRegistered)
            return;

        lock (licenseLock)
        {
            if (!licenseRegistered)
            {
                // Takes the value of the first AssemblyMetadataAttribute whose key is
                // GDP_LICENSE_KEY, or null if there is none.
                var licenseKey = Assembly.GetExecutingAssembly()
                    .GetCustomAttributes<AssemblyMetadataAttribute>()
                    .FirstOrDefault(a => a.Key == "GDP_LICENSE_KEY")
                    ?.Value;

                // A missing or blank key makes every public method of this class throw
                // InvalidOperationException.
                if (string.IsNullOrWhiteSpace(licenseKey))
                    throw new InvalidOperationException("GDP_LICENSE_KEY missing.");

                var lm = new LicenseManager();
                lm.RegisterKEY(licenseKey);

                licenseRegistered = true;
            }
        }
    }
        /// <summary>
        /// Renders each page whose text matches a pattern in pages, testing patterns in list order.
        /// Returns one QuarevelImage per non-blank render. If the PDF fails to load, the list is empty.
        /// </summary>
        public static List<QuarevelImage> ExtractAllFiles(string input, List<QuarevelContent.QuarevelPage> pages, string path, int dpi, int crop)
        {
            #region License registration           
            EnsureLicenseRegistered();

            #endregion

            var retImages = new List<QuarevelImage>();

            // Zero means the defaults, 200 dpi and a top crop of 100, the same fixed values the
            // other methods use.
            if (dpi == 0) dpi = 200;
            if (crop == 0) crop = 100;

            using (GdPicturePDF pdf = new GdPicturePDF())
            {
                if (pdf.LoadFromFile(input, false) == GdPictureStatus.OK)
                {
                    using (var imaging = new GdPictureImaging())
                    {
                        // Pages are numbered from 1, so the loop runs to the page count inclusive.
                        for (int i = 1; i <= pdf.GetPageCount(); i++)
                        {
                            pdf.SelectPage(i);
                            var text = pdf.GetPageText();
                            foreach (var p in pages)
                            {
                                // The pattern must match the whole page text, with * and ? as
                                // wildcards and case ignored, so finding a word anywhere needs a
                                // pattern such as *Invoice*.
                                if (FileSystemName.MatchesSimpleExpression(p.Pattern, text))
                                {
                                    var imageId = pdf.RenderPageToGdPictureImage(dpi, true);
                                    imaging.CropTop(imageId, crop);
                                    imaging.CropWhiteBorders(imageId);
                                    if (!imaging.IsBlank(imageId))
                                    {
                                        // Each PNG gets a new GUID name without extension, so
                                        // matches from different pages do not overwrite each
                                        // other.
                                        Guid g = Guid.NewGuid();
                                        var filename = Path.Combine(path, g.ToString());
                                        imaging.SaveAsPNG(imageId, filename);
                                        retImages.Add(new QuarevelImage { PageText = text, Filename = filename, Name = p.Name, Identifier = p.Pattern});
                                    }
                                    // The image is released whether or not it was saved; the break
                                    // stops at the first matching pattern, so a page yields at
                                    // most one image.
                                    imaging.ReleaseGdPictureImage(imageId);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return retImages;
        }

        /// <summary>
        /// Each key is an output PNG path and its value the 1-based page to render at 200 dpi
        /// without cropping; pages that cannot be selected are skipped silently.
        /// </summary>
        public static void ExtractFilesFromIndex(string input, Dictionary<string, int> images)
        {
            #region License registration           
            EnsureLicenseRegistered();
            #endregion
            using (GdPicturePDF pdf = new GdPicturePDF())
            {
                if (pdf.LoadFromFile(input, false) == GdPictureStatus.OK)
                {
                    using (var imaging = new GdPictureImaging())
                    {
                        foreach (var image in images)
                        {
                            if (pdf.SelectPage(image.Value) == GdPictureStatus.OK)
                            {
                                var imageId = pdf.RenderPageToGdPictureImageEx(200, true, 0);
                                imaging.SaveAsPNG(imageId, image.Key);
                                imaging.ReleaseGdPictureImage(imageId);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Crops 100 from the top and the white borders, scales the longer side to 220, centres the
        /// shorter side with transparent padding, then adds 10 on every side. Example: 880 by 440
        /// scales to 220 by 110, gets 55 above and below, and ends at 240 by 240.
        /// </summary>
        public static void CreateThumbnail(string input, string output)
        {
            #region License registration           
            EnsureLicenseRegistered();
            #endregion
            using (GdPictureImaging imaging = new GdPictureImaging())
            {
                int obj = imaging.CreateGdPictureImageFromFile(input, true);
                imaging.CropTop(obj, 100);
                imaging.CropWhiteBorders(obj);
                int width = imaging.GetWidth(obj);
                int height = imaging.GetHeight(obj);
                if (width > height)
                {
                    imaging.ResizeWidthRatio(obj, 220, GdPicture14.Imaging.GdPictureInterpolationMode.Default);
                    // Integer division drops an odd remainder: a height of 111 gets 54 on each
                    // side and ends at 219 before the outer border.
                    int padding = (220 - imaging.GetHeight(obj)) / 2;
                    imaging.AddBorderTop(obj, padding, GdPicture14.Imaging.GdPictureColor.Transparent);
                    imaging.AddBorderBottom(obj, padding, GdPicture14.Imaging.GdPictureColor.Transparent);
                }
                else
                {
                    imaging.ResizeHeightRatio(obj, 220, GdPicture14.Imaging.GdPictureInterpolationMode.Default);
                    var padding = (220 - imaging.GetWidth(obj)) / 2;
                    imaging.AddBorderLeft(obj, padding, GdPicture14.Imaging.GdPictureColor.Transparent);
                    imaging.AddBorderRight(obj, padding, GdPicture14.Imaging.GdPictureColor.Transparent);
                }
                imaging.AddBorders(obj, 10, GdPicture14.Imaging.GdPictureColor.Transparent);

                imaging.SaveAsPNG(obj, output);
                imaging.ReleaseGdPictureImage(obj);
            }
        }

        /// <summary>
        /// Returns the 1-based number of the first page whose whole text matches the pattern, or 1
        /// when none matches or the PDF does not load.
        /// </summary>
        public static int GetThumbnailIndex(string input, QuarevelContent.QuarevelPage page)
        {
            #region License registration           
            EnsureLicenseRegistered();
            #endregion

            using (GdPicturePDF pdf = new GdPicturePDF())
            {
                if (pdf.LoadFromFile(input, false) == GdPictureStatus.OK)
                {
                    for (int i = 1; i <= pdf.GetPageCount(); i++)
                    {
                        pdf.SelectPage(i);
                        var text = pdf.GetPageText();
                        if (FileSystemName.MatchesSimpleExpression(page.Pattern, text))
                        {
                            return i;
                        }
                    }
                }
            }
            return 1;
        }
    }
}
