/*
 * Wraps a System.Drawing image loaded from a stream, lets callers resize it in place, and saves it
 * back to bytes or a stream. FromStream is the only way to build an instance, and it records the
 * source's raw format. Saving uses that format only when an installed encoder supports it, and
 * uses PNG otherwise. ResizeImage swaps in the new image and disposes the old one, so the instance
 * holds one image at a time, which Dispose releases.
 */
using System;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;

namespace Jaldevex.ImageUploadColumn {
  public class IUImage : IDisposable {
    private Image _image;
    private ImageFormat _imageFormat;

    private IUImage(Image img) {
      _image = img;
      InitImageFormat(img);
    }
    public void Dispose() {
      if (_image != null) {
        _image.Dispose();
      }
    }

    /// <summary>
    /// Scans the installed GDI+ encoders for one whose FormatID equals the format's Guid, and
    /// returns null when none matches, for example for a format that can only be decoded.
    /// </summary>
    internal ImageCodecInfo FindEncoder(ImageFormat format) {
      ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
      for (int i = 0; i < encoders.Length; i++) {
        ImageCodecInfo current = encoders[i];
        if (current.FormatID.Equals(format.Guid)) {
          return current;
        }
      }
      return null;
    }

    public static IUImage FromStream(Stream stream) {
      return new IUImage(Image.FromStream(stream));
    }

    /// <summary>
    /// Uses PNG when no raw format was captured or it has no encoder, so ToStream gets a format it
    /// can encode.
    /// </summary>
    private ImageFormat GetImageFormat() {
      return (_imageFormat == null || FindEncoder(_imageFormat) == null) ?
        ImageFormat.Png : _imageFormat;
    }

    private void InitImageFormat(Image img) {
      // Reading RawFormat can throw for some images; the error is swallowed and the format stays
      // null, which makes GetImageFormat pick PNG.
      try {
        _imageFormat = img.RawFormat;
      } catch {
      }
    }

    /// <summary>
    /// The thumbnail path uses GDI+ quick scaling, while the other path redraws onto a new bitmap
    /// with high-quality bicubic interpolation. In both cases the original is disposed only after
    /// its replacement is assigned.
    /// </summary>
    public void ResizeImage(Size size, bool thumbnailMethod) {
      Image originalImage = Image;
      if (thumbnailMethod) {
        _image = originalImage.GetThumbnailImage(size.Width, size.Height, new Image.GetThumbnailImageAbort(ThumbnailCallback), IntPtr.Zero);
      } else {
        Bitmap outputImage = new Bitmap(originalImage, size.Width, size.Height);
        using (Graphics graphics = Graphics.FromImage(outputImage)) {
          graphics.InterpolationMode =
                  System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
          graphics.DrawImage(originalImage, 0, 0, size.Width, size.Height);
        }
        _image = outputImage;
      }
      originalImage.Dispose();
    }

    /// <summary>
    /// GetThumbnailImage requires this callback; returning false means the thumbnail is never
    /// aborted.
    /// </summary>
    private static bool ThumbnailCallback() {
      return false;
    }

    public byte[] ToBytes() {
      using (MemoryStream stream = ToStream()) {
        return stream.ToArray();
      }
    }

    /// <summary>
    /// The caller owns and must dispose the returned stream; ToBytes copies it with ToArray, which
    /// reads the whole buffer whatever the position.
    /// </summary>
    public MemoryStream ToStream() {
      MemoryStream stream = new MemoryStream();
      _image.Save(stream, ImageFormat);
      return stream;
    }

    private Image Image {
      get {
        return _image;
      }
    }
    public ImageFormat ImageFormat {
      get {
        return GetImageFormat();
      }
    }
    public Size Size {
      get {
        return Image.Size;
      }
    }
  }
}
