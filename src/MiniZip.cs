/*
 * Lists and extracts zip entries by reopening the archive from its path on every call, so callers
 * keep only entry names and never hold an open archive between calls.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace LorroVel
{
    // Элемент zip-архива.
    public class ZipEntry
    {
        public string Name;
    }

    // Чтение zip-архивов (APK, архив scrcpy) средствами System.IO.Compression.
    public static class MiniZip
    {
        /// <summary>
        /// Returns one ZipEntry per archive entry, directory entries included, in archive order,
        /// with Name set to the entry's full path inside the archive.
        /// </summary>
        public static List<ZipEntry> ReadEntries(string path)
        {
            List<ZipEntry> list = new List<ZipEntry>();
            using (ZipArchive zip = ZipFile.OpenRead(path))
            {
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    ZipEntry z = new ZipEntry();
                    z.Name = e.FullName;
                    list.Add(z);
                }
            }
            return list;
        }

        // Содержимое элемента; null, если такого элемента нет.
        public static byte[] ReadEntryData(string path, ZipEntry entry)
        {
            return ReadEntryData(path, entry.Name);
        }

        /// <summary>
        /// Looks the entry up by its exact full name and copies the whole entry into memory, so a
        /// large entry costs its full size in RAM.
        /// </summary>
        public static byte[] ReadEntryData(string path, string name)
        {
            using (ZipArchive zip = ZipFile.OpenRead(path))
            {
                ZipArchiveEntry e = zip.GetEntry(name);
                if (e == null) return null;
                using (Stream s = e.Open())
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }
    }
}
