// Stand-in for the modelling framework's zip helper (not available here): reading entries of a
// zip file or zip bytes, over System.IO.Compression.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Eco.Runtime.Zip
{
    /// <summary>
    /// ZipFile opens a read-only ZipArchive over a byte array, a file or a given stream, and
    /// disposes both that archive and the stream. Each ZipEntry wraps one archive entry. The
    /// indexer tries an exact name first and then a case-insensitive scan.
    /// </summary>
    public class ZipEntry
    {
        private readonly ZipArchiveEntry entry;

        internal ZipEntry(ZipArchiveEntry entry) { this.entry = entry; }

        public string FileName => entry.FullName;
        public bool IsDirectory => entry.FullName.EndsWith("/");
        public bool DoNotThrowOnCRCError { get; set; }

        public void Extract(Stream target)
        {
            using (var s = entry.Open()) s.CopyTo(target);
        }

        public byte[] ToArray()
        {
            using (var ms = new MemoryStream()) { Extract(ms); return ms.ToArray(); }
        }
    }

    public class ZipFile : IDisposable, IEnumerable<ZipEntry>
    {
        private readonly ZipArchive archive;
        private readonly Stream stream;

        private ZipFile(Stream stream)
        {
            this.stream = stream;
            archive = new ZipArchive(stream, ZipArchiveMode.Read);
        }

        public static ZipFile Read(byte[] data) { return new ZipFile(new MemoryStream(data ?? new byte[0])); }
        public static ZipFile Read(string fileName) { return new ZipFile(File.OpenRead(fileName)); }
        public static ZipFile Read(Stream stream) { return new ZipFile(stream); }

        public static bool IsZipFile(byte[] data)
        {
            return data != null && data.Length > 3 && data[0] == (byte)'P' && data[1] == (byte)'K';
        }

        public ICollection<string> EntryFileNames => archive.Entries.Select(e => e.FullName).ToList();
        public ICollection<ZipEntry> Entries => archive.Entries.Select(e => new ZipEntry(e)).ToList();

        public ZipEntry this[string fileName]
        {
            get
            {
                var e = archive.GetEntry(fileName)
                    ?? archive.Entries.FirstOrDefault(x => string.Equals(x.FullName, fileName, StringComparison.OrdinalIgnoreCase));
                return e == null ? null : new ZipEntry(e);
            }
        }

        public IEnumerator<ZipEntry> GetEnumerator() { return Entries.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public void Dispose()
        {
            archive.Dispose();
            stream.Dispose();
        }
    }
}
