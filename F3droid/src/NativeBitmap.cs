/*
 * Rewrites an image file in place so its longer side is at most 1200 pixels and its EXIF
 * orientation is applied to the pixels. Scaling and rotation are collected in one Matrix and
 * applied by a single CreateBitmap call; the result is encoded into memory and then written over
 * the original, so the file stays untouched when decoding fails or neither step changes anything.
 * Files with a .png extension are re-encoded as PNG at quality 100, all others as JPEG at quality
 * 92.
 */
using Android.Graphics;
using Android.Media;
using Mechanical.Core;
using System;
using System.Collections.Generic;
using System.IO;

namespace F3droid
{
    class NativeBitmap
    {
        private const int MaxWidthAndHeight = 1200;

        private const int JpegQuality = 92;

        /// <summary>
        /// Applies exif rotation and dimension limitation.
        /// </summary>
        internal static void FixImageOrientationAndSize(string filePath)
        {
            // The output format follows the file extension, compared case-insensitively, not the
            // decoded content.
            string extension = Path.GetExtension(filePath);
            bool isPngType = string.Equals(".png", extension, StringComparison.OrdinalIgnoreCase);

            // The encoded bytes wait here until both bitmaps are disposed, and only then is the
            // file overwritten.
            using var ms = new MemoryStream();          

            using (Bitmap bitmap = LoadImage(filePath))
            {
                // An image that cannot be decoded is left as it is.
                if (bitmap == null)
                {
                    return;
                }

                Matrix matrix = new Matrix();

                ApplyScaling(matrix, bitmap.Width, bitmap.Height, out bool changedByResizing);
                ApplyExifRotation(matrix, filePath, out bool changedByExif);

                // An image within the limit and with normal or undefined orientation is left as it
                // is, without a lossy JPEG pass.
                if (!changedByResizing && !changedByExif)
                {
                    return;
                }

                using Bitmap rotated = Bitmap.CreateBitmap(bitmap, 0, 0, bitmap.Width, bitmap.Height, matrix, filter: true);

                var format = isPngType ? Bitmap.CompressFormat.Png : Bitmap.CompressFormat.Jpeg;
                int quality = isPngType ? 100 : JpegQuality;

                rotated.Compress(format, quality, ms);
            }

            ms.Position = 0;

            using FileStream file = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
            ms.CopyTo(file);
        }

        private static Bitmap LoadImage(string filePath)
        {
            return BitmapFactory.DecodeFile(filePath);
        }

        /// <summary>
        /// Rotates the image according to Exif data.
        /// </summary>
        private static void ApplyExifRotation(Matrix matrix, string exifFilePath, out bool changed)
        {
            // Starts as changed, so an orientation outside the cases below, or a failure reading
            // the EXIF data, still leads to re-encoding.
            changed = true;

            try
            {
                ExifInterface exif = new ExifInterface(exifFilePath);
                var orientation = exif.GetAttributeInt(ExifInterface.TagOrientation, (int)Android.Media.Orientation.Normal);

                switch ((Android.Media.Orientation)orientation)
                {
                    case Android.Media.Orientation.Normal:
                    case Android.Media.Orientation.Undefined:
                        changed = false;
                        break;

                    case Android.Media.Orientation.Rotate270:
                        matrix.PostRotate(270f);
                        break;

                    case Android.Media.Orientation.Rotate180:
                        matrix.PostRotate(180f);
                        break;

                    case Android.Media.Orientation.Rotate90:
                        matrix.PostRotate(90f);
                        break;

                    case Android.Media.Orientation.FlipVertical:
                        matrix.PostRotate(180f);
                        matrix.PostScale(-1f, 1f);
                        break;

                    case Android.Media.Orientation.FlipHorizontal:
                        matrix.PostScale(-1f, 1f);
                        break;

                    case Android.Media.Orientation.Transpose:
                        matrix.PostRotate(90f);
                        matrix.PostScale(-1f, 1f);
                        break;

                    case Android.Media.Orientation.Transverse:
                        matrix.PostRotate(-90f);
                        matrix.PostScale(-1f, 1f);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Debug($"{nameof(ApplyExifRotation)} failed", ex);
            }
        }

        /// <summary>
        /// Scales the image if width or height exceeds the limit.
        /// </summary>
        private static void ApplyScaling(Matrix matrix, int sourceWidth, int sourceHeight, out bool changed)
        {
            changed = true;

            try
            {
                // At or below the limit on both sides nothing is scaled, so 1200×800 stays as it
                // is.
                if (sourceWidth <= MaxWidthAndHeight && sourceHeight <= MaxWidthAndHeight)
                {
                    changed = false;
                    return;
                }

                float scale;
                if (sourceWidth > sourceHeight)
                {
                    // Dividing by the longer side keeps the aspect ratio: 4000×3000 gives 0.3 and
                    // 1200×900, while 3000×4000 goes through the else branch to 900×1200.
                    scale = (float)MaxWidthAndHeight / sourceWidth;
                }
                else
                {
                    scale = (float)MaxWidthAndHeight / sourceHeight;
                }

                matrix.PostScale(scale, scale);
            }
            catch (Exception ex)
            {
                Log.Debug($"{nameof(ApplyScaling)} failed", ex);
            }
        }
    }
}
