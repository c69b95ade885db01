/*
 * Carves files out of a raw disk region by their contents alone. Scan reads the region in 8 MiB
 * blocks, tests the start of every 512-byte sector against a set of leading-byte signatures, and
 * for each hit calls Measure, which sends the position to a per-format parser that walks the
 * format's own structures to find where the file ends. All parsers read through one shared Window,
 * which Measure points at the hit and which turns a read past the disk's end into an exception;
 * Scan treats any exception as "not a file". Each accepted hit is reported as a FoundFile whose
 * Save delegate later copies the measured byte range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace StorageHealthMonitor
{
    /// <summary>
    /// Holds one reader and one Window, so a single instance measures one candidate at a time and
    /// Scan must not run twice at once on it.
    /// </summary>
    public class Carver
    {
        private readonly SectorReader disk;
        /// <summary>
        /// Shared by every parser; its Base and Limit are reset by Measure for each candidate, so
        /// parsers use offsets relative to the candidate's first byte.
        /// </summary>
        private readonly Window w;
        /// <summary>
        /// Bumped once per found file and once per Exif-derived name, which keeps two photos with
        /// the same timestamp from getting the same name.
        /// </summary>
        private int counter;
        
        /// <summary>
        /// Top-level box types that IsoMedia will step over; the first unknown type ends the walk
        /// and so marks the end of the file.
        /// </summary>
        static readonly HashSet<string> Boxes = new HashSet<string> { "ftyp", "moov", "mdat", "free", "skip", "wide", "uuid", "meta", "pnot", "PICT", "mfra", "moof", "sidx", "styp", "pdin", "prft", "emsg", "junk", "udta", "jumb", "ssix", "XMP_" };
        /// <summary>
        /// Kilobit rates for FrameLength, one row per column index it picks and one column per
        /// 4-bit rate index; the zeros in column 0 line up with the index FrameLength already
        /// rejects.
        /// </summary>
        static readonly int[,] Bitrates = {
            {0,32,64,96,128,160,192,224,256,288,320,352,384,416,448},
            {0,32,48,56,64,80,96,112,128,160,192,224,256,320,384},
            {0,32,40,48,56,64,80,96,112,128,160,192,224,256,320},
            {0,32,48,56,64,80,96,112,128,144,160,176,192,224,256},
            {0,8,16,24,32,40,48,56,64,80,96,112,128,144,160}
        };

        public Carver(SectorReader disk)
        {
            this.disk = disk;
            this.w = new Window(disk);
        }

        /// <summary>
        /// Offsets are absolute disk positions and length is the number of bytes to cover; progress
        /// gets bytes done so far, capped at length.
        /// </summary>
        public void Scan(long start, long length, Func<bool> cancelled, Action<long> progress, Action<FoundFile> found)
        {
            // Allocated once and reused; only its first n bytes are valid for each pass.
            byte[] block = new byte[8 * 1024 * 1024];
            w.Cancelled = cancelled;
            long end = start + length;
            long p = start;
            while (p < end && !cancelled())
            {
                // The last block may be short, so n is the bytes left before end, not the buffer
                // size.
                int n = (int)Math.Min(8 * 1024 * 1024, end - p);
                disk.Read(p, block, 0, n);
                long next = p + n;
                // Stops 16 bytes short of the block end because Candidate reads up to 8 bytes past
                // i; a signature in the last sector of a short block is therefore not tested.
                for (int i = 0; i + 16 <= n && !cancelled(); i += 512)
                {
                    if (!Candidate(block, i)) continue;
                    long at = p + i;
                    long size = 0;
                    string ext = "";
                    string name = "";
                    // A parser that runs past the disk end, a cancel raised inside Find, or any
                    // other failure just makes this sector a non-match.
                    try { size = Measure(at, out ext, out name); } catch (Exception) { size = 0; }
                    if (size <= 0) continue;
                    // Drops sizes that would run past the end of the disk.
                    if (size > disk.Length - at) continue;
                    counter++;
                    long offset = at;
                    // With no Exif name the file is named after its sector, for example a hit at
                    // byte 1048576 becomes "File 0000002048.jpg".
                    found(new FoundFile
                    {
                        Name = (name.Length > 0 ? name : "File " + (at / 512).ToString("D10", CultureInfo.InvariantCulture)) + "." + ext,
                        Folder = "Found by deep scan\\" + FoundFile.KindOf("x." + ext),
                        Kind = FoundFile.KindOf("x." + ext),
                        Size = size,
                        State = "Found by its contents",
                        Chance = 0,
                        Save = (stream, stop) => Copy(offset, size, stream, stop)
                    });
                    // Bitmaps are not skipped over, so the sectors inside a found bitmap are still
                    // tested for signatures.
                    if (ext != "bmp")
                    {
                        // Rounds the file's end up to the next sector boundary: a 3000-byte file
                        // at 1024 ends at 4024, so scanning resumes at 4096.
                        long skip = (at + size + 511) / 512 * 512;
                        // If the file runs past this block, the next outer pass starts at its end
                        // instead of re-reading the rest of this block.
                        if (skip >= next) { next = skip; break; }
                        // Sets i one sector short because the loop's i += 512 follows; in the
                        // example above p = 0 gives i = 3584, then 4096.
                        if (skip > at + 512) i = (int)(skip - p) - 512;
                    }
                }
                // next is either the block end or, after a skip, a later sector, so p can jump
                // past several blocks at once.
                p = next;
                // A skip can push p beyond the region's end, hence the cap.
                if (progress != null) progress(Math.Min(length, p - start));
            }
        }

        /// <summary>
        /// Streams the range in 1 MiB pieces and returns how many unreadable units the reader
        /// counted during the copy; a stop request leaves the target holding only the part written
        /// so far.
        /// </summary>
        private long Copy(long offset, long size, Stream target, Func<bool> stop)
        {
            long badBefore = disk.Unreadable;
            byte[] buffer = new byte[1024 * 1024];
            long done = 0;
            while (done < size && !stop())
            {
                int n = (int)Math.Min(buffer.Length, size - done);
                disk.Read(offset + done, buffer, 0, n);
                target.Write(buffer, 0, n);
                done += n;
            }
            return disk.Unreadable - badBefore;
        }

        /// <summary>
        /// Cheap first-bytes test on sector-aligned data; it only routes a sector to Measure, which
        /// repeats a stricter check for each format.
        /// </summary>
        static bool Candidate(byte[] b, int i)
        {
            switch (b[i])
            {
                case 0xFF: return b[i + 1] == 0xD8 && b[i + 2] == 0xFF;
                case 0x89: return b[i + 1] == 0x50 && b[i + 2] == 0x4E && b[i + 3] == 0x47;
                case 0x47: return b[i + 1] == 0x49 && b[i + 2] == 0x46 && b[i + 3] == 0x38;
                case 0x42: return b[i + 1] == 0x4D;
                case 0x49: return b[i + 1] == 0x49 && (b[i + 2] == 0x2A || b[i + 2] == 0x52 || b[i + 2] == 0x55) || b[i + 1] == 0x44 && b[i + 2] == 0x33;
                case 0x4D: return b[i + 1] == 0x4D && b[i + 2] == 0x00 && b[i + 3] == 0x2A;
                case 0x25: return b[i + 1] == 0x50 && b[i + 2] == 0x44 && b[i + 3] == 0x46;
                case 0x50: return b[i + 1] == 0x4B && b[i + 2] == 0x03 && b[i + 3] == 0x04;
                case 0xD0: return b[i + 1] == 0xCF && b[i + 2] == 0x11 && b[i + 3] == 0xE0;
                case 0x52: return b[i + 1] == 0x49 && b[i + 2] == 0x46 && b[i + 3] == 0x46;
                case 0x1A: return b[i + 1] == 0x45 && b[i + 2] == 0xDF && b[i + 3] == 0xA3;
                case 0x37: return b[i + 1] == 0x7A && b[i + 2] == 0xBC && b[i + 3] == 0xAF;
                case 0x53: return b[i + 1] == 0x51 && b[i + 2] == 0x4C && b[i + 3] == 0x69;
                case 0x21: return b[i + 1] == 0x42 && b[i + 2] == 0x44 && b[i + 3] == 0x4E;
                case 0x00: return b[i + 4] == 0x66 && b[i + 5] == 0x74 && b[i + 6] == 0x79 && b[i + 7] == 0x70;
            }
            return false;
        }

        // ---------------------------------------------------------- measuring

        long Measure(long at, out string ext, out string name)
        {
            // Outputs start empty so a failed or unknown format leaves a blank extension and name.
            ext = "";
            name = "";
            // Points the shared window at the candidate and limits it to the bytes left on the
            // disk, so every parser read past the disk end throws.
            w.Base = at;
            w.Limit = disk.Length - at;
            byte a = w.B(0);
            byte b = w.B(1);
            if (a == 0xFF) { ext = "jpg"; return Jpeg(out name); }
            if (a == 0x89) { ext = "png"; return Png(); }
            if (a == 0x47) { ext = "gif"; return Gif(); }
            if (a == 0x42) { ext = "bmp"; return Bmp(); }
            // Must come before the Tiff test, because both share the same first byte and only the
            // second byte separates them.
            if (a == 0x49 && b == 0x44) { ext = "mp3"; return Mp3(); }
            if (a == 0x49 || a == 0x4D) return Tiff(out ext, out name);
            if (a == 0x25) { ext = "pdf"; return Pdf(); }
            if (a == 0x50) return Zip(out ext);
            if (a == 0xD0) return Ole(out ext);
            if (a == 0x52) return Riff(out ext);
            if (a == 0x1A) return Ebml(out ext);
            if (a == 0x37) { ext = "7z"; return SevenZip(); }
            if (a == 0x53) { ext = "sqlite"; return Sqlite(); }
            if (a == 0x21) return Pst(out ext);
            if (a == 0x00) return IsoMedia(out ext);
            return 0;
        }

        /// <summary>
        /// Walks segments from byte 2 up to the end marker, following each segment's length and
        /// stepping byte by byte through entropy-coded data; the end counts only if a scan segment
        /// was seen and the file exceeds 1024 bytes.
        /// </summary>
        long Jpeg(out string name)
        {
            name = "";
            int second = w.B(3);
            // Rejects candidates whose first marker is not one of the listed kinds before any
            // walking starts.
            if ((second < 0xE0 || second > 0xEF) && second != 0xDB && second != 0xC4 && second != 0xC0 && second != 0xFE && second != 0xDD)
                return 0;
            long p = 2;
            bool image = false;
            while (p < 100L * 1024 * 1024)
            {
                // Every segment must begin at a 0xFF byte; anything else means the walk lost its
                // place.
                if (w.B(p) != 0xFF) return 0;
                while (w.B(p) == 0xFF) p++;
                int m = w.B(p++);
                // p is already past the end marker here, so it is the file length.
                if (m == 0xD9) return image && p > 1024 ? p : 0;
                // These markers carry no length field and are just stepped over.
                if (m == 0xD8 || m == 0x01) continue;
                if (m >= 0xD0 && m <= 0xD7) continue;
                // The length counts its own two bytes, which is why p += len lands on the next
                // marker.
                int len = w.U16BE(p);
                if (len < 2) return 0;
                // The TIFF header sits eight bytes past the length field: two for the length and
                // six for the "Exif" tag and its two following bytes.
                if (m == 0xE1 && name.Length == 0 && w.Ascii(p + 2, 4) == "Exif") name = ExifName(p + 8);
                if (m == 0xDA)
                {
                    image = true;
                    p += len;
                    // Inside scan data a 0xFF followed by 0x00 or by 0xD0 to 0xD7 is part of the
                    // stream, and repeated 0xFF bytes are fill; any other pair is a real marker.
                    while (p < 100L * 1024 * 1024)
                    {
                        if (w.B(p) == 0xFF)
                        {
                            int n = w.B(p + 1);
                            if (n == 0 || (n >= 0xD0 && n <= 0xD7)) { p += 2; continue; }
                            if (n == 0xFF) { p++; continue; }
                            break; // a marker; let the outer loop judge it
                        }
                        p++;
                    }
                    continue;
                }
                p += len;
            }
            return 0;
        }

        /// <summary>
        /// Reads the TIFF block inside the Exif segment, finds the sub-directory that tag 0x8769
        /// points to, and turns the 19-character text of tag 0x9003 into a name such as "yyyy-MM-dd
        /// HH.mm.ss (7)"; any failure gives an empty name.
        /// </summary>
        string ExifName(long tiff)
        {
            // the shot's own time gives a name that sorts like a photo album
            try
            {
                // The first byte sets the byte order for every later field; offsets inside the
                // block are relative to tiff.
                bool le = w.B(tiff) == 0x49;
                long first = tiff + w.U32(tiff + 4, le);
                long sub = 0;
                int n = w.U16(first, le);
                // Entries are 12 bytes after a 2-byte count, with the value or offset 8 bytes in;
                // 512 caps a corrupt count.
                for (int i = 0; i < n && i < 512; i++)
                {
                    if (w.U16(first + 2 + 12 * i, le) == 0x8769) sub = tiff + w.U32(first + 2 + 12 * i + 8, le);
                }
                if (sub == 0) return "";
                n = w.U16(sub, le);
                for (int i = 0; i < n && i < 512; i++)
                {
                    long e = sub + 2 + 12 * i;
                    if (w.U16(e, le) == 0x9003)
                    {
                        string t = w.Ascii(tiff + w.U32(e + 8, le), 19);
                        DateTime when;
                        // The counter suffix keeps names unique even when several shots share a
                        // second.
                        if (DateTime.TryParseExact(t, "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out when))
                            return when.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture) + " (" + (++counter).ToString(CultureInfo.InvariantCulture) + ")";
                    }
                }
            }
            catch (Exception) { return ""; }
            return "";
        }

        /// <summary>
        /// Checks the 8-byte signature, then hops chunk by chunk until IEND; each chunk costs 12
        /// bytes of length, type and checksum plus its data, so an empty IEND at p gives p + 12.
        /// </summary>
        long Png()
        {
            if (w.Ascii(1, 3) != "PNG" || w.B(4) != 13 || w.B(5) != 10 || w.B(6) != 26 || w.B(7) != 10) return 0;
            long p = 8;
            while (p < 500L * 1024 * 1024)
            {
                long len = w.U32BE(p);
                string t = w.Ascii(p + 4, 4);
                if (len > 100L * 1024 * 1024 || !t.All(char.IsLetter)) return 0;
                // The length is checked before p moves, so one huge length cannot jump the walk
                // far past the data.
                p += 12 + len;
                if (t == "IEND") return p;
            }
            return 0;
        }

        /// <summary>
        /// Follows the block list after the header and any global colour table until the trailer
        /// byte, and returns the byte after it.
        /// </summary>
        long Gif()
        {
            string m = w.Ascii(0, 6);
            if (m != "GIF87a" && m != "GIF89a") return 0;
            int packed = w.B(10);
            // A colour table of 3 × 2^(k+1) bytes follows when the top flag bit is set; with k = 7
            // that is 768 bytes, so blocks start at 781.
            long p = 13 + ((packed & 0x80) != 0 ? 3 * (2 << (packed & 7)) : 0);
            while (p < 100L * 1024 * 1024)
            {
                int intro = w.B(p);
                if (intro == 0x3B) return p + 1;
                // An extension has an introducer and a label byte before its sub-blocks.
                if (intro == 0x21) { p += 2; p = SubBlocks(p); }
                else if (intro == 0x2C)
                {
                    int pk = w.B(p + 9);
                    // Skips the 10-byte image descriptor, any local colour table and the one
                    // code-size byte before the image sub-blocks.
                    p += 10 + ((pk & 0x80) != 0 ? 3 * (2 << (pk & 7)) : 0) + 1;
                    p = SubBlocks(p);
                }
                else return 0;
                if (p < 0) return 0;
            }
            return 0;
        }

        /// <summary>
        /// Each sub-block is a length byte plus that many bytes; a zero length ends the chain, and
        /// -1 reports a chain longer than the guard allows.
        /// </summary>
        long SubBlocks(long p)
        {
            for (int guard = 0; guard < 10000000; guard++)
            {
                int n = w.B(p);
                if (n == 0) return p + 1;
                p += n + 1;
            }
            return -1;
        }

        /// <summary>
        /// Trusts the size stored in the header once the reserved word, the pixel offset and the
        /// header-size field look sane.
        /// </summary>
        long Bmp()
        {
            long bytes = w.U32(2, true);
            long offset = w.U32(10, true);
            long header = w.U32(14, true);
            if (w.U32(6, true) != 0 || bytes < 100 || bytes > 500L * 1024 * 1024 || offset >= bytes || offset < 26) return 0;
            if (header != 12 && header != 40 && header != 52 && header != 56 && header != 108 && header != 124) return 0;
            return bytes;
        }

        /// <summary>
        /// Walks every image directory reachable from the header, including sub-IFD and Exif/GPS
        /// pointers, and keeps the furthest byte any directory, out-of-line value or strip/tile
        /// touches; that maximum is the file size.
        /// </summary>
        long Tiff(out string ext, out string name)
        {
            ext = "tif";
            name = "";
            bool le = w.B(0) == 0x49;
            int version = w.U16(2, le);
            // Besides the standard version number, three little-endian variants are accepted and
            // also decide the extension.
            if (version != 42 && !(le && (version == 20306 || version == 21330 || version == 85))) return 0;
            if (version == 20306 || version == 21330) ext = "orf";
            else if (version == 85) ext = "rw2";
            if (w.Ascii(8, 2) == "CR") ext = "cr2";

            // end starts past the 8-byte header; offsets over 1 GiB are ignored as implausible.
            long end = 8;
            long limit = 1L << 30;
            var queue = new Queue<long>();
            var seen = new HashSet<long>();
            queue.Enqueue(w.U32(4, le));
            bool hasImage = false;
            string make = "";
            // seen both breaks offset loops and caps the walk at 64 directories.
            while (queue.Count > 0 && seen.Count < 64)
            {
                long ifd = queue.Dequeue();
                if (ifd < 8 || ifd > limit || !seen.Add(ifd)) continue;
                int n = w.U16(ifd, le);
                if (n == 0 || n > 1000) continue;
                // Covers the entry table plus the 4-byte next-directory pointer.
                end = Math.Max(end, ifd + 2 + 12L * n + 4);
                long[] stripOffsets = null;
                long[] stripCounts = null;
                for (int i = 0; i < n; i++)
                {
                    long e = ifd + 2 + 12L * i;
                    int entryTag = w.U16(e, le);
                    int type = w.U16(e + 2, le);
                    long count = w.U32(e + 4, le);
                    long value = w.U32(e + 8, le);
                    // Bytes per element by TIFF field type; unknown types count as 1.
                    int size = type == 1 || type == 6 || type == 7 ? 1 : type == 3 || type == 8 ? 2 : type == 4 || type == 9 || type == 11 || type == 13 ? 4 : type == 5 || type == 10 || type == 12 || type == 16 ? 8 : 1;
                    long bytes = count * size;
                    // Values over 4 bytes live elsewhere in the file and push the end out; smaller
                    // ones sit inside the entry.
                    if (bytes > 4 && value + bytes < limit) end = Math.Max(end, value + bytes);

                    if (entryTag == 0x010F && type == 2) make = (bytes > 4 ? w.Ascii(value, (int)Math.Min(count, 32)) : "").ToUpperInvariant();
                    if (entryTag == 0xC612) ext = "dng";
                    // Offset tags come before their count tags in ascending tag order, which the
                    // pairing below relies on.
                    if (entryTag == 0x111 || entryTag == 0x144 || entryTag == 0x201) { stripOffsets = Values(e, type, count, value, le); hasImage = true; }
                    if (entryTag == 0x117 || entryTag == 0x145 || entryTag == 0x202) stripCounts = Values(e, type, count, value, le);
                    if (entryTag == 0x14A || entryTag == 0x8769 || entryTag == 0x8825) foreach (long more in Values(e, type, count, value, le)) queue.Enqueue(more);
                    if (entryTag == 0x201 || entryTag == 0x111 || entryTag == 0x144) hasImage = true;
                    // Once both arrays exist, each offset plus its count extends the end; clearing
                    // them lets a later strip/tile pair in the same directory start fresh.
                    if ((entryTag == 0x202 || entryTag == 0x117 || entryTag == 0x145) && stripOffsets != null && stripCounts != null)
                    {
                        for (int k = 0; k < Math.Min(stripOffsets.Length, stripCounts.Length); k++)
                            if (stripOffsets[k] + stripCounts[k] < limit) end = Math.Max(end, stripOffsets[k] + stripCounts[k]);
                        stripCounts = null;
                        stripOffsets = null;
                    }
                }
                long next = w.U32(ifd + 2 + 12L * n, le);
                if (next != 0) queue.Enqueue(next);
            }
            // A file with no image data or shorter than 1024 bytes is rejected.
            if (!hasImage || end < 1024) return 0;
            if (ext == "tif")
            {
                if (make.StartsWith("NIKON")) ext = "nef"; else if (make.StartsWith("SONY")) ext = "arw";
                else if (make.StartsWith("PENTAX") || make.StartsWith("RICOH")) ext = "pef"; else if (make.StartsWith("OLYMPUS")) ext = "orf"; else if (make.StartsWith("CANON")) ext = "cr2";
            }
            return end;
        }

        /// <summary>
        /// Reads an entry's array of 2-byte (type 3) or 4-byte values, capped at 65536 elements;
        /// values that fit in 4 bytes are read from the entry itself, e.g. two 2-byte values at
        /// entry+8 and entry+10.
        /// </summary>
        long[] Values(long entry, int type, long n, long value, bool le)
        {
            n = Math.Min(n, 65536);
            int size = type == 3 ? 2 : 4;
            var values = new long[n];
            if (n * size <= 4)
                for (int i = 0; i < n; i++) values[i] = size == 2 ? w.U16(entry + 8 + 2 * i, le) : w.U32(entry + 8, le);
            else
                for (int i = 0; i < n; i++) values[i] = size == 2 ? w.U16(value + 2 * i, le) : w.U32(value + 4 * i, le);
            return values;
        }

        /// <summary>
        /// A file may hold several end markers after incremental updates, so it keeps searching and
        /// returns the last marker it accepts.
        /// </summary>
        long Pdf()
        {
            if (w.Ascii(0, 5) != "%PDF-") return 0;
            long best = 0;
            long p = 5;
            long cap = 512L * 1024 * 1024;
            long quick = 0;
            while (p < cap)
            {
                // The first search may cover up to 512 MiB; after a hit, later searches look only
                // 16 MiB past it.
                long at = w.Find("%%EOF", p, Math.Min(cap, best > 0 ? quick : cap));
                if (at < 0) return best;
                long end = at + 5;
                // An optional CR and LF after the marker are counted as part of the file.
                if (w.B(end) == 13) end++;
                if (w.B(end) == 10) end++;
                best = end;
                long next = (end + 511) / 512 * 512;
                // If the sector after the marker is blank or starts a recognised file, the
                // document surely ended here.
                if (w.Zeros(next, 512) || Candidate(w.Bytes(next, 16), 0)) return best;
                quick = end + 16L * 1024 * 1024;
                p = end;
            }
            return best;
        }

        /// <summary>
        /// Searches for the end-of-central-directory record and returns the byte after it and its
        /// comment; the archive's listed names then decide the extension.
        /// </summary>
        long Zip(out string ext)
        {
            ext = "zip";
            long limit = 1L << 30;
            long p = 4;
            while (p < limit)
            {
                long at = w.Find("PK\x05\x06", p, limit);
                if (at < 0) return 0;
                long centralSize = w.U32(at + 12, true);
                long centralAt = w.U32(at + 16, true);
                int commentLength = w.U16(at + 20, true);
                bool zip64End = centralAt == 0xFFFFFFFF;
                // The directory's stated offset plus size must land on this record, which holds
                // only when offsets count from the carve start; otherwise search on.
                if (!zip64End && centralAt + centralSize != at) { p = at + 4; continue; }
                // Takes up to 1 MiB of the central directory as text, or for the 0xFFFFFFFF offset
                // case the last MiB before the record.
                string names = w.Latin(zip64End ? Math.Max(0, at - 1024 * 1024) : centralAt, (int)Math.Min(1024 * 1024, at - (zip64End ? Math.Max(0, at - 1024 * 1024) : centralAt)));
                if (names.Contains("[Content_Types].xml"))
                    ext = names.Contains("word/") ? "docx" : names.Contains("xl/") ? "xlsx" : names.Contains("ppt/") ? "pptx" : names.Contains("visio/") ? "vsdx" : "zip";
                else
                {
                    // The first local header's name and stored data start at byte 30, so a leading
                    // "mimetype" entry reads as one string here.
                    string head = w.Latin(30, 80);
                    if (head.StartsWith("mimetypeapplication/vnd.oasis.opendocument.text")) ext = "odt";
                    else if (head.StartsWith("mimetypeapplication/vnd.oasis.opendocument.spreadsheet")) ext = "ods";
                    else if (head.StartsWith("mimetypeapplication/vnd.oasis.opendocument.presentation")) ext = "odp";
                    else if (head.StartsWith("mimetypeapplication/epub+zip")) ext = "epub";
                    else if (names.Contains("AndroidManifest.xml")) ext = "apk";
                    else if (names.Contains("META-INF/MANIFEST.MF")) ext = "jar";
                }
                // The fixed record is 22 bytes, then the comment.
                return at + 22 + commentLength;
            }
            return 0;
        }

        /// <summary>
        /// Computes a compound file's size from its highest sector in use, then names the kind from
        /// the root directory's entry names; unknown kinds are rejected.
        /// </summary>
        long Ole(out string ext)
        {
            ext = "";
            if (w.U32(4, true) != 0xE11AB1A1 || w.U16(28, true) != 0xFFFE) return 0;
            int sectorShift = w.U16(30, true);
            if (sectorShift != 9 && sectorShift != 12) return 0;
            // Shift 9 gives 512-byte sectors and 12 gives 4096.
            long sector = 1L << sectorShift;
            long bat = w.U32(44, true);
            if (bat == 0 || bat > 100000) return 0;
            var batList = new List<long>();
            // The header lists at most 109 table sectors; the rest come from the chain that
            // follows.
            for (int i = 0; i < Math.Min(109, bat); i++) batList.Add(w.U32(76 + 4 * i, true));
            long high = 0;
            long next = w.U32(68, true);
            long more = w.U32(72, true);
            // Each chain sector holds sector/4 - 1 table locations plus the next chain link in its
            // last 4 bytes.
            for (long m = 0; m < more && m < 10000 && next < 0xFFFFFFFA && batList.Count < bat; m++)
            {
                high = Math.Max(high, next);
                // Sector n sits at (n + 1) × sector because the header fills the first slot.
                long xat = (next + 1) * sector;
                for (long i = 0; i < sector / 4 - 1 && batList.Count < bat; i++) batList.Add(w.U32(xat + 4 * i, true));
                next = w.U32(xat + sector - 4, true);
            }
            for (int i = 0; i < batList.Count; i++)
            {
                long s = batList[i];
                if (s >= 0xFFFFFFFA) continue;
                long at = (s + 1) * sector;
                high = Math.Max(high, s);
                // Any entry not marked free means that sector index, counted across all table
                // sectors, is in use.
                for (long n = 0; n < sector / 4; n++) if (w.U32(at + 4 * n, true) != 0xFFFFFFFF) high = Math.Max(high, (long)i * (sector / 4) + n);
            }
            // +1 for the header slot and +1 to turn an index into a count: 512-byte sectors with
            // high = 10 give 6144 bytes.
            long fileEnd = (high + 2) * sector;
            if (fileEnd > (1L << 31)) return 0;
            // Only the first directory sector is read, 128 bytes per entry.
            long dir = (w.U32(48, true) + 1) * sector;
            string names = "";
            for (int i = 0; i < sector / 128; i++)
            {
                int len = w.U16(dir + 128 * i + 64, true);
                // The stored name length includes a 2-byte terminator, which is dropped.
                if (len >= 2 && len <= 64) names += Encoding.Unicode.GetString(w.Bytes(dir + 128 * i, len - 2)) + "|";
            }
            ext = names.Contains("WordDocument") ? "doc" :
                  names.Contains("Workbook") || names.Contains("Book|") ? "xls" :
                  names.Contains("PowerPoint Document") ? "ppt" :
                  names.Contains("__substg1.0_") || names.Contains("__properties_version1.0") ? "msg" :
                  names.Contains("VisioDocument") ? "vsd" : "";
            return ext.Length > 0 ? fileEnd : 0;
        }

        /// <summary>
        /// Size is the 32-byte start header plus the next-header offset and size stored in it.
        /// </summary>
        long SevenZip()
        {
            if (w.B(4) != 0x27 || w.B(5) != 0x1C) return 0;
            long next = (long)w.U64(12);
            long nextSize = (long)w.U64(20);
            // A huge 64-bit value turns negative when cast, which next < 0 catches.
            if (next < 0 || nextSize <= 0 || nextSize > (1L << 30) || next > (1L << 36)) return 0;
            return 32 + next + nextSize;
        }

        /// <summary>
        /// Size is page size times page count, e.g. 4096 × 250 = 1,024,000 bytes.
        /// </summary>
        long Sqlite()
        {
            if (w.Ascii(0, 16) != "SQLite format 3\0") return 0;
            long size = w.U16BE(16);
            // A stored value of 1 stands for 65536, which does not fit in 16 bits.
            if (size == 1) size = 65536;
            if (size < 512 || (size & size - 1) != 0) return 0;
            long pages = w.U32BE(28);
            // The page count is used only when the words at 24 and 92 agree.
            if (pages == 0 || w.U32BE(92) != w.U32BE(24)) return 0;
            return size * pages;
        }

        /// <summary>
        /// Reads the stored file size, whose position depends on the version word, and accepts it
        /// between 17408 bytes and 100 GiB.
        /// </summary>
        long Pst(out string ext)
        {
            ext = w.Ascii(8, 2) == "SO" ? "ost" : "pst";
            int version = w.U16(10, true);
            long size = version >= 23 ? (long)w.U64(184) : version == 14 || version == 15 ? w.U32(168, true) : 0;
            return size >= 17408 && size <= 100L * 1024 * 1024 * 1024 ? size : 0;
        }

        /// <summary>
        /// The RIFF size excludes the 8-byte chunk header; odd sizes are padded to even, so 1001
        /// becomes 1010 in all.
        /// </summary>
        long Riff(out string ext)
        {
            string kind = w.Ascii(8, 4);
            ext = kind == "WAVE" ? "wav" : kind == "AVI " ? "avi" : kind == "WEBP" ? "webp" : "";
            if (ext.Length == 0) return 0;
            long size = w.U32(4, true) + 8;
            if (size < 64) return 0;
            size += size & 1;
            // Extended AVI files continue in back-to-back RIFF chunks of kind AVIX, which are
            // added to the size.
            while (ext == "avi" && w.Ascii(size, 4) == "RIFF" && w.Ascii(size + 8, 4) == "AVIX")
            {
                long s = w.U32(size + 4, true) + 8;
                size += s + (s & 1);
            }
            return size;
        }

        /// <summary>
        /// Reads the header element's size, takes the document type from it, then requires the
        /// segment ID and adds the segment's size to get the end.
        /// </summary>
        long Ebml(out string ext)
        {
            ext = "mkv";
            int headerLenLen;
            // The header's ID fills bytes 0 to 3, so its size field starts at 4.
            long headerSize = w.VInt(4, out headerLenLen);
            if (headerLenLen == 0 || headerSize > 4096) return 0;
            long bodyStart = 4 + headerLenLen;
            string doc = w.Latin(bodyStart, (int)headerSize);
            if (doc.Contains("webm")) ext = "webm";
            if (w.U32BE(bodyStart + headerSize) != 0x18538067) return 0;
            int lenLen;
            long size = w.VInt(bodyStart + headerSize + 4, out lenLen);
            // A size with all data bits set means "unknown", e.g. 2^56 - 1 for an 8-byte field,
            // which cannot give an end.
            if (lenLen == 0 || size == (1L << 7 * lenLen) - 1) return 0;
            return bodyStart + headerSize + 4 + lenLen + size;
        }

        /// <summary>
        /// Picks the extension from the brand at byte 8, then walks top-level boxes while their
        /// types are known; a file needs media data plus a metadata box.
        /// </summary>
        long IsoMedia(out string ext)
        {
            ext = "mp4";
            long first = w.U32BE(0);
            // The first box must be small, ruling out stray zero-led sectors.
            if (first < 8 || first > 512) return 0;
            string brand = w.Ascii(8, 4);
            if (brand == "qt  ") ext = "mov";
            else if (brand == "M4A " || brand == "M4B ") ext = "m4a";
            else if (brand == "M4V ") ext = "m4v";
            else if (brand == "heic" || brand == "heix" || brand == "hevc" || brand == "mif1" || brand == "msf1") ext = "heic";
            else if (brand == "avif") ext = "avif";
            else if (brand == "crx ") ext = "cr3";
            else if (brand.StartsWith("3g")) ext = "3gp";

            long p = 0;
            bool mdat = false;
            bool info = false;
            while (p < (1L << 36))
            {
                long size = w.U32BE(p);
                string type = w.Ascii(p + 4, 4);
                if (!Boxes.Contains(type)) break;
                // Size 1 means a 64-bit size follows the type.
                if (size == 1) size = (long)w.U64BE(p + 8);
                // Size 0 (to end of file) and broken sizes stop the walk at the current box.
                if (size < 8) break;
                if (type == "mdat") mdat = true;
                if (type == "moov" || type == "meta" || type == "moof") info = true;
                p += size;
            }
            // p is where the walk stopped, i.e. just past the last known box.
            return mdat && info ? p : 0;
        }

        /// <summary>
        /// Skips the tag and zero padding, counts frames while headers decode, and wants at least
        /// 10 before trusting the result.
        /// </summary>
        long Mp3()
        {
            if (w.Ascii(0, 3) != "ID3" || w.B(3) > 4) return 0;
            long size = 0;
            // The tag size is four 7-bit groups; bytes 00 00 02 01 give 2 × 128 + 1 = 257, so
            // audio starts at 267.
            for (int i = 6; i < 10; i++) { int b = w.B(i); if (b >= 0x80) return 0; size = size << 7 | (uint)b; }
            // A set flag bit 0x10 adds a 10-byte footer.
            long p = 10 + size + ((w.B(5) & 0x10) != 0 ? 10 : 0);
            for (int z = 0; z < 65536 && w.B(p) == 0; p++, z++) { }
            int frames = 0;
            while (p < 512L * 1024 * 1024)
            {
                int len = FrameLength(w.B(p), w.B(p + 1), w.B(p + 2));
                if (len <= 0) break;
                p += len;
                frames++;
            }
            if (frames < 10) return 0;
            // A trailing 128-byte block starting "TAG" is included.
            if (w.Ascii(p, 3) == "TAG") p += 128;
            return p;
        }

        /// <summary>
        /// Decodes a frame header into its byte length, or 0 when the sync bits or any field is
        /// invalid.
        /// </summary>
        static int FrameLength(int b0, int b1, int b2)
        {
            if (b0 != 0xFF || (b1 & 0xE0) != 0xE0) return 0;
            int version = (b1 >> 3) & 3;
            int layer = (b1 >> 1) & 3;
            int bitrate = b2 >> 4;
            int rate = (b2 >> 2) & 3;
            int pad = (b2 >> 1) & 1;
            if (version == 1 || layer == 0 || bitrate == 0 || bitrate == 15 || rate == 3) return 0;
            // The version field picks the sample-rate row and the rate field picks within it.
            int[] rates = version == 3 ? new[] { 44100, 48000, 32000 } : version == 2 ? new[] { 22050, 24000, 16000 } : new[] { 11025, 12000, 8000 };
            int sr = rates[rate];
            // Version 3 has a Bitrates row per layer; other versions share one row for layer 3 and
            // one for the rest.
            int colIndex = version == 3 ? (layer == 3 ? 0 : layer == 2 ? 1 : 2) : (layer == 3 ? 3 : 4);
            int kbps = Bitrates[colIndex, bitrate];
            // For version 3, layer 1, rate index 9 and 44100 Hz: 144 × 128000 / 44100 = 417 by
            // integer division, plus the pad bit.
            return layer == 3 ? ((12 * kbps * 1000 / sr) + pad) * 4 : (layer == 1 && version != 3 ? 72 : 144) * kbps * 1000 / sr + pad;
        }

        // ---------------------------------------------------------- reading

        private class Window
        {
            private readonly SectorReader disk;
            /// <summary>
            /// Disk position of relative offset 0.
            /// </summary>
            public long Base;
            /// <summary>
            /// Relative offsets at or past this throw, so parsers never read beyond the disk.
            /// </summary>
            public long Limit;
            /// <summary>
            /// Checked only by Find, whose long searches would otherwise ignore a cancel.
            /// </summary>
            public Func<bool> Cancelled;
            private readonly byte[] block = new byte[64 * 1024];
            /// <summary>
            /// -1 means nothing cached yet.
            /// </summary>
            private long blockStart = -1;

            public Window(SectorReader disk) { this.disk = disk; }

            /// <summary>
            /// Serves single bytes from a 64 KiB cache; a miss reloads starting at the 4096-aligned
            /// position at or below the byte, e.g. 10000 loads from 8192.
            /// </summary>
            public byte B(long p)
            {
                if (p < 0 || p >= Limit) throw new EndOfStreamException();
                long at = Base + p;
                if (blockStart < 0 || at < blockStart || at >= blockStart + block.Length)
                {
                    blockStart = at / 4096 * 4096;
                    disk.Read(blockStart, block, 0, block.Length);
                }
                return block[at - blockStart];
            }

            public byte[] Bytes(long p, int n)
            {
                var b = new byte[n];
                for (int i = 0; i < n; i++) b[i] = B(p + i);
                return b;
            }

            public string Ascii(long p, int n)
            {
                var s = new StringBuilder(n);
                for (int i = 0; i < n; i++) s.Append((char)B(p + i));
                return s.ToString();
            }

            /// <summary>
            /// Clamps n to the bytes left before Limit, so a short string comes back instead of an
            /// exception.
            /// </summary>
            public string Latin(long p, int n) { return Ascii(p, Math.Max(0, Math.Min(n, (int)Math.Min(int.MaxValue, Limit - p)))); }

            /// <summary>
            /// Reaching the limit counts as blank, so a file that ends at the disk end still passes
            /// Pdf's check.
            /// </summary>
            public bool Zeros(long p, int n)
            {
                try { for (int i = 0; i < n; i++) if (B(p + i) != 0) return false; return true; }
                catch (EndOfStreamException) { return true; }
            }

            public int U16(long p, bool le) { return le ? B(p) | B(p + 1) << 8 : B(p) << 8 | B(p + 1); }
            public int U16BE(long p) { return U16(p, false); }
            public long U32(long p, bool le) { return le ? B(p) | (long)B(p + 1) << 8 | (long)B(p + 2) << 16 | (long)B(p + 3) << 24 : U32BE(p); }
            public long U32BE(long p) { return (long)B(p) << 24 | (long)B(p + 1) << 16 | (long)B(p + 2) << 8 | B(p + 3); }
            /// <summary>
            /// Little-endian 64-bit value built from two 32-bit halves, low half first.
            /// </summary>
            public ulong U64(long p) { return (ulong)(U32(p, true) | U32(p + 4, true) << 32); }
            public ulong U64BE(long p) { return (ulong)(U32BE(p) << 32 | U32BE(p + 4)); }

            /// <summary>
            /// EBML variable integer: the position of the first set bit in byte p gives the length,
            /// and that bit is masked off; 0x81 gives length 1 and value 1, while a zero byte gives
            /// length 0.
            /// </summary>
            public long VInt(long p, out int length)
            {
                int b = B(p);
                length = 0;
                for (int mask = 0x80, bits = 0; bits < 8; mask >>= 1, bits++) if ((b & mask) != 0) { length = bits + 1; break; }
                if (length == 0) return 0;
                long value = b & (0xFF >> length);
                for (int i = 1; i < length; i++) value = value << 8 | B(p + i);
                return value;
            }

            /// <summary>
            /// Byte-by-byte search of relative offsets for text, whose characters are taken as
            /// single bytes; returns the match start or -1.
            /// </summary>
            public long Find(string text, long p, long end)
            {
                end = Math.Min(end, Limit);
                byte first = (byte)text[0];
                long checks = 0;
                while (p + text.Length <= end)
                {
                    // Polls cancel every 2^20 positions; the exception is caught in Scan like any
                    // other failure.
                    if ((checks++ & 0xFFFFF) == 0 && Cancelled != null && Cancelled()) throw new OperationCanceledException();
                    if (B(p) == first)
                    {
                        bool hit = true;
                        for (int i = 1; i < text.Length && hit; i++)
                            if (B(p + i) != (byte)text[i]) hit = false;
                        if (hit) return p;
                    }
                    p++;
                }
                return -1;
            }
        }
    }
}
