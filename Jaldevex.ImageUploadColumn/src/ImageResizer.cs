/*
 * Makes and stores resized copies of images uploaded through an image upload field in SharePoint.
 * The string overload finds the list and field for an image URL. When the field's size type is not
 * Default, it opens the uploaded file, loads it as an IUImage and passes it to the object
 * overload. That overload sizes the thumbnail from the field's restriction with
 * GetThumbnailDimensions and picks a sibling folder named after that size with GetThumbnailFolder.
 * It reuses a thumbnail already stored there under the original file name, or writes a new one.
 */
namespace Jaldevex.ImageUploadColumn
{
    using Jaldevex.ImageUploadColumnCommon;
    using Microsoft.SharePoint;
    using System.Drawing;
    using System.IO;

    internal class ImageResizer
    {
        public static SPFile EnsureThumbnail(string urlOrig, SPWeb web, string fieldName)
        {
            SPFile fileOrig = null;
            SPList list = web.GetList(urlOrig);
            ImageUploadField imageUpload = Utility.GetFieldByInternalName(list.Fields, fieldName) as ImageUploadField;
            // If the field is missing, is not an ImageUploadField, or uses the Default size type,
            // the method returns null because fileOrig is never assigned.
            if ((imageUpload != null) && (imageUpload.ImageSizeType != ImageSizeType.Default))
            {
                fileOrig = ImageUploadEnabler.GetUploadedFile(list, urlOrig);
                TryCatch.RunWithoutException(
                    delegate()
                    {
                        using (Stream stream = fileOrig.OpenBinaryStream())
                        {
                            using (IUImage image = IUImage.FromStream(stream))
                            {
                                // The delegate captures fileOrig, so this assignment changes the
                                // returned value; it stays the uploaded file when no thumbnail
                                // file comes back.
                                SPFile fileNew = EnsureThumbnail(image, fileOrig, imageUpload, web);
                                if (fileNew != null)
                                    fileOrig = fileNew;
                            }
                        }
                    });
            }

            return fileOrig;
        }

        /// <summary>
        /// Gets the URL file.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="url">The URL file.</param>
        /// <returns></returns>
        public static System.IO.Stream OpenFile(SPList list, string url)
        {
            System.IO.Stream streamRetVal = null;

            // Returns null when no uploaded file is found for the URL; otherwise the caller owns
            // the opened stream and must dispose it.
            SPFile fileOrig = ImageUploadEnabler.GetUploadedFile(list, url);
            if (fileOrig != null)
            {
                streamRetVal = fileOrig.OpenBinaryStream();
            }

            return streamRetVal;
        }

        /// <summary>
        /// Gets the thumbnail dimensions.
        /// </summary>
        /// <param name="imageSize">The image size.</param>
        /// <param name="maxSize">The max size.</param>
        /// <returns></returns>
        public static Size GetThumbnailDimensions(Size imageSize, Size maxSize)
        {
            // A non-positive bound leaves that axis unlimited, and an image within both bounds
            // keeps its size. Width is capped first and height scaled to match; if the height
            // still exceeds its bound, both are recomputed from the original size. Example:
            // 800x600 with bounds 400x100 gives 400x300, then 133x100, since 800*100/600 is
            // integer division.
            float w = imageSize.Width, h = imageSize.Height;

            if ((0 < maxSize.Width) && (maxSize.Width < w))
            {
                w = maxSize.Width;
                h = (imageSize.Height * maxSize.Width) / imageSize.Width;
            }

            if ((0 < maxSize.Height) && (maxSize.Height < h))
            {
                w = (imageSize.Width * maxSize.Height) / imageSize.Height;
                h = maxSize.Height;
            }

            return Size.Ceiling(new System.Drawing.SizeF(w, h));
        }

        /// <summary>
        /// Gets the thumbnail folder.
        /// </summary>
        /// <param name="folderPar">The folder par.</param>
        /// <param name="size">The size.</param>
        /// <param name="ensureToCreate">if set to <c>true</c> [ensure to create].</param>
        /// <returns></returns>
        public static SPFolder GetThumbnailFolder(SPFolder folderPar, Size size, bool ensureToCreate)
        {
            // Example: a 200x150 thumbnail goes to subfolder "t_200_150", and a non-positive
            // dimension is written as 0, so each distinct size gets its own folder.
            string thumbnailFolderName = string.Format("t_{0}_{1}", (0 < size.Width) ? size.Width : 0, (0 < size.Height) ? size.Height : 0);
            return ImageUploadEnabler.GetSubFolder(folderPar, thumbnailFolderName, ensureToCreate);
        }

        /// <summary>
        /// Ensures the thumbnail.
        /// </summary>
        /// <param name="imageOrig">The image orig.</param>
        /// <param name="fileOrig">The file orig.</param>
        /// <param name="imageUpload">The image upload.</param>
        /// <returns></returns>
        public static SPFile EnsureThumbnail(IUImage imageOrig, SPFile fileOrig, ImageUploadField imageUpload, SPWeb web)
        {
            SPFile fileOut = null;
            Size maxDimensions = imageUpload.GetThumbnailRestriction();
            Size thumbDimensions = GetThumbnailDimensions(imageOrig.Size, maxDimensions);
            // The caller keeps the original file only when both computed dimensions are
            // non-positive.
            if ((0 >= thumbDimensions.Width) && (0 >= thumbDimensions.Height))
                return fileOut;

            SPFolder folderList = fileOrig.ParentFolder;
            folderList.ParentWeb.AllowUnsafeUpdates = true; // required to correctly create field folders

            SPFolder folderThumbnail = GetThumbnailFolder(folderList, thumbDimensions, true);
            // The thumbnail keeps the original file name, so one image at one size maps to a
            // single URL and is generated once.
            string fileUrlThumbnail = Utility.Url.EnsureEndsWithPathSeparator(folderThumbnail.ServerRelativeUrl) + fileOrig.Name;

            SPFile fileThumbnail = null;
            try
            {
                // Any failure of this lookup is swallowed and treated as no existing thumbnail,
                // which leads to creating one.
                fileThumbnail = web.GetFileOrFolderObject(fileUrlThumbnail) as SPFile;
            }
            catch { }

            if (fileThumbnail == null)
            {
                // The image is resized in place, so imageOrig no longer holds the original pixels
                // after this call.
                imageOrig.ResizeImage(thumbDimensions, true);

                using (Stream stream = imageOrig.ToStream())
                {
                    stream.Position = 0; // ToStream leaves it at the end, which stored an empty thumbnail
                    // The true argument overwrites any file of that name already in the thumbnail
                    // folder.
                    fileThumbnail = folderThumbnail.Files.Add(fileOrig.Name, stream, true);
                }
            }

            return fileThumbnail;
        }
    }
}
