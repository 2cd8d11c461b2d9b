/*
 * Defines a fixed set of image type descriptors and looks one up by name or by ID. Each descriptor
 * has a name, an ID, a size and padding settings. The ID lookups accept bytes, chars or a string,
 * and bytes are decoded as ASCII first. Every lookup returns the first exact match and throws
 * ManifestGeneratorException when none matches.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SecureBootManifestTool.Commands
{
    public class ImageType
    {
        public string Name;
        public string ID;
        public int ImageSize;
        public bool Padded;
        public int KeyManifestPad;

        public static ImageType IBB = new ImageType
        {
            Name = "IBB",
            ID = "$VBM",
            ImageSize = 0x1FC00,
            Padded = true,
            KeyManifestPad = 0xC00
        };
        public static ImageType ISH = new ImageType
        {
            Name = "ISH",
            ID = "$SHM",
            ImageSize = 0x500000,
            Padded = false,
            KeyManifestPad = 0
        };

        /// <summary>
        /// Declared after IBB and ISH because static initializers run in textual order. Placed
        /// earlier, the list would capture two nulls.
        /// </summary>
        public static List<ImageType> Types = new List<ImageType> { IBB, ISH };
        
        /// <summary>
        /// The comparison is ordinal and case-sensitive, so "ibb" does not match and throws.
        /// </summary>
        public static ImageType GetImageTypeByName(string imageTypeName)
        {
            ImageType imageType = null;
            foreach (var type in Types)
            {
                if (type.Name == imageTypeName)
                {
                    imageType = type;
                    break;
                }
            }
            if (imageType == null)
            {
                // ReSharper disable UseStringInterpolation
                throw new ManifestGeneratorException("Unknown image type name" + imageTypeName);
            }
            return imageType;
        }
        /// <summary>
        /// Decodes the bytes as ASCII, so the array must hold exactly the ID characters. Extra
        /// bytes, such as trailing padding, make the string differ and the lookup throw.
        /// </summary>
        public static ImageType GetImageTypeByID(byte[] imageTypeID)
        {
            var s = Encoding.ASCII.GetString(imageTypeID);
            return GetImageTypeByID(s);
        }
        public static ImageType GetImageTypeByID(char[] imageTypeID)
        {
            string s = new string(imageTypeID);
            return GetImageTypeByID(s);
        }
        public static ImageType GetImageTypeByID(string imageTypeID)
        {
            ImageType imageType = null;
            foreach (var type in Types)
            {
                if (type.ID.Equals(imageTypeID))
                {
                    imageType = type;
                    break;
                }
            }
            if (imageType == null)
            {
                throw new ManifestGeneratorException("Unknown image type name" + imageTypeID);
            }
            return imageType;
        }
    }
}
