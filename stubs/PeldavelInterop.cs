// Stand-in for the maker's file-format library PeldavelInterop, which can't be had. Fills (.fill)
// and documents (.cdr) are zip archives; in this stand-in's own plain layout each holds one
// metadata entry of "name=value" lines: "fill.properties" in a fill, "document.properties" in a
// document (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace PeldavelInterop
{
    public enum ZipFileOpenMode { Read }

    public enum FillType { bitmapTile, vectorTile, fountain }

    public enum MetadataProperty { Title }

    public enum CdrMetadataProperty
    {
        CoreVersion, NumPages, PageDimensions, PageSizeName, PageOrientation, PageWidth, PageHeight,
        Template_Category, Template_Type, Template_Sided, Template_Folds
    }

    public class ZipContainer : IDisposable
    {
        private ZipArchive m_archive = null;
        protected Dictionary<string, string> m_properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Opens the archive read-only and reads the "name=value" lines of its metadata entry.
        /// </summary>
        protected ZipContainer(string path, string metadataEntry)
        {
            m_archive = ZipFile.OpenRead(path);
            using (StreamReader reader = new StreamReader(m_archive.GetEntry(metadataEntry).Open()))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int equals = line.IndexOf('=');
                    if (equals > 0)
                    {
                        m_properties[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                    }
                }
            }
        }

        public static bool IsZipContainer(string path)
        {
            return HoldsEntry(path, null);
        }

        /// <summary>
        /// True when the file is a zip archive and, if an entry is named, holds it.
        /// </summary>
        protected static bool HoldsEntry(string path, string entryName)
        {
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(path))
                {
                    return entryName == null || archive.GetEntry(entryName) != null;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Close()
        {
            m_archive.Dispose();
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class FillContainer : ZipContainer
    {
        private const string MetadataEntry = "fill.properties";

        public FillContainer(string path, ZipFileOpenMode mode)
            : base(path, MetadataEntry)
        {
        }

        public static bool IsFillContainer(string path)
        {
            return HoldsEntry(path, MetadataEntry);
        }

        public FillType Type
        {
            get { return (FillType)Enum.Parse(typeof(FillType), m_properties["type"], true); }
        }
    }

    public class CdrContainer : ZipContainer
    {
        private const string MetadataEntry = "document.properties";

        public CdrContainer(string path, ZipFileOpenMode mode)
            : base(path, MetadataEntry)
        {
        }

        public static bool IsCdrContainer(string path)
        {
            return HoldsEntry(path, MetadataEntry);
        }

        /// <summary>
        /// The property's text, or "" when the document doesn't set it.
        /// </summary>
        public string GetStringMetadata(CdrMetadataProperty property)
        {
            string value;
            return m_properties.TryGetValue(property.ToString(), out value) ? value : "";
        }

        /// <summary>
        /// The property read in the invariant culture, or the type's default when it isn't set.
        /// </summary>
        public T GetValueMetadata<T>(CdrMetadataProperty property)
        {
            string value;
            if (!m_properties.TryGetValue(property.ToString(), out value))
            {
                return default(T);
            }
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The texts of lines named property.LANG, such as "Title.EN"; null when there are none.
        /// </summary>
        public MultiLanguageString GetMultiLanguageStringMetadata(MetadataProperty property)
        {
            string prefix = property + ".";
            Dictionary<string, string> texts = m_properties
                .Where(entry => entry.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .ToDictionary(entry => entry.Key.Substring(prefix.Length), entry => entry.Value, StringComparer.OrdinalIgnoreCase);
            return (texts.Count == 0) ? null : new MultiLanguageString(texts);
        }
    }

    public class MultiLanguageString
    {
        private readonly Dictionary<string, string> m_texts;

        internal MultiLanguageString(Dictionary<string, string> texts)
        {
            m_texts = texts;
        }

        /// <summary>
        /// The text for the language, or null when there is none for it.
        /// </summary>
        public string GetLangString(string lang)
        {
            string text;
            return m_texts.TryGetValue(lang, out text) ? text : null;
        }
    }
}
