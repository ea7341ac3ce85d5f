/*
 * A stand-in for the Unity engine's image decoder (assembly UnityEngine.ImageConversionModule):
 * it reads a PNG's size from its header into the texture; pixels are not decoded, as nothing is
 * drawn.
 */
using System.Linq;

namespace UnityEngine
{
    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>
        /// Returns false for bytes that are not a PNG, whose first chunk is its IHDR header.
        /// </summary>
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(Signature)
                || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            return texture.Reinitialize(BigEndian(data, 16), BigEndian(data, 20));
        }

        private static int BigEndian(byte[] data, int offset)
        {
            return data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];
        }
    }
}
