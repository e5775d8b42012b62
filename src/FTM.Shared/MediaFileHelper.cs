using System;
using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace FTM.Shared
{
    public static class MediaFileHelper
    {
        private const int OrientationTagId = 0x0112;
        private const int ThumbnailSize = 160;

        // The turn that shows the image upright, by EXIF orientation 1..8.
        private static readonly RotateFlipType[] Orientations =
        {
            RotateFlipType.RotateNoneFlipNone,
            RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipX,
            RotateFlipType.Rotate180FlipNone, RotateFlipType.Rotate180FlipX,
            RotateFlipType.Rotate90FlipX, RotateFlipType.Rotate90FlipNone,
            RotateFlipType.Rotate270FlipX, RotateFlipType.Rotate270FlipNone,
        };

        /// <summary>
        /// A "~\relative" media name lies under the tree's media folder; any other name is a full path.
        /// </summary>
        public static string GetPathOfMedia(string fileName, string mediaDirectory)
        {
            if (fileName != null && fileName.StartsWith(@"~\"))
            {
                return Path.Combine(mediaDirectory, FileUtils.GetValidatedFilePath(fileName.Substring(2)));
            }

            return fileName;
        }

        /// <summary>
        /// Reads the EXIF orientation tag as the turn that shows the image upright.
        /// </summary>
        public static bool TryGetOrientationTag(Image image, out RotateFlipType rotateFlipType)
        {
            rotateFlipType = RotateFlipType.RotateNoneFlipNone;
            if (!image.PropertyIdList.Contains(OrientationTagId))
            {
                return false;
            }

            var value = image.GetPropertyItem(OrientationTagId).Value;
            var orientation = value == null || value.Length < 2 ? 0 : BitConverter.ToUInt16(value, 0);
            if (orientation >= Orientations.Length)
            {
                // libgdiplus gives the value's bytes in the file's own byte order: this one was written big-endian ("MM").
                orientation = BinaryPrimitives.ReverseEndianness((ushort)orientation);
            }

            if (orientation < 1 || orientation >= Orientations.Length)
            {
                return false;
            }

            rotateFlipType = Orientations[orientation];
            return true;
        }

        /// <summary>
        /// A copy of the image scaled to fit a small square, keeping its proportions.
        /// </summary>
        public static Image CreateThumbnail(Image image)
        {
            var scale = Math.Min(1.0, (double)ThumbnailSize / Math.Max(image.Width, image.Height));
            var width = Math.Max(1, (int)Math.Round(image.Width * scale));
            var height = Math.Max(1, (int)Math.Round(image.Height * scale));
            // libgdiplus's RotateFlip does not flip (a flip without a turn) the bitmap that the scaling drew, but it flips a copy.
            using (var scaled = new Bitmap(image, width, height))
            {
                return (Bitmap)scaled.Clone();
            }
        }

        public static byte[] SaveThumbnail(Bitmap thumbnail)
        {
            using (var stream = new MemoryStream())
            {
                thumbnail.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }
    }
}
