using System;

namespace StorageHealthMonitor
{
    /// <summary>
    /// Reads a range of a source, such as one partition of a disk, as if it started at 0. What
    /// can't be read comes back as zeros and is counted in <see cref="Unreadable"/>, so a scan
    /// goes on over damaged sectors.
    /// </summary>
    public class SectorReader : IDisposable
    {
        private readonly IBlockSource source;
        private readonly long offset;
        /// <summary>Whether disposing the reader closes the source too.</summary>
        private readonly bool owns;
        private readonly byte[] chunk = new byte[1 << 20];

        public long Length { get; private set; }
        /// <summary>Bytes that failed to read, counted at every read that failed.</summary>
        public long Unreadable { get; private set; }
        /// <summary>Asked between the sectors of a damaged area; true ends the read.</summary>
        public Func<bool> Cancelled;

        public SectorReader(IBlockSource source, long offset, long length, bool owns)
        {
            this.source = source;
            this.offset = offset;
            this.owns = owns;
            Length = length;
        }

        /// <summary>A part of this range, read through the same source, which stays open for it.</summary>
        public SectorReader Slice(long start, long length)
        {
            return new SectorReader(source, offset + start, Math.Max(0, Math.Min(length, Length - start)), false) { Cancelled = Cancelled };
        }

        /// <summary>Fills buffer from index with count bytes at position; past the end they are zeros.</summary>
        public void Read(long position, byte[] buffer, int index, int count)
        {
            for (int done = 0; done < count; )
            {
                int want = Math.Min(chunk.Length, count - done);
                long at = position + done;
                int got = at >= Length ? 0 : Fill(offset + at, (int)Math.Min(want, Length - at));
                Buffer.BlockCopy(chunk, 0, buffer, index + done, got);
                Array.Clear(buffer, index + done + got, want - got);
                done += want;
            }
        }

        // Reads count bytes of the source into chunk and returns how many there were.
        private int Fill(long at, int count)
        {
            try { return source.Read(at, chunk, count); }
            catch (RescueReadException ex) { if (!ex.IsDamage) throw; }
            // The request is read again a sector at a time, so only the sectors that fail are lost.
            int size = source.SectorSize;
            byte[] sector = new byte[size];
            for (int done = 0; done < count; )
            {
                if (Cancelled != null && Cancelled()) throw new OperationCanceledException();
                // Up to the next sector boundary of the source.
                int n = (int)Math.Min(count - done, size - (at + done) % size);
                int got;
                try { got = source.Read(at + done, sector, n); }
                catch (RescueReadException ex)
                {
                    if (!ex.IsDamage) throw;
                    Unreadable += n;
                    got = 0;
                }
                Buffer.BlockCopy(sector, 0, chunk, done, got);
                Array.Clear(chunk, done + got, n - got);
                done += n;
            }
            return count;
        }

        public void Dispose()
        {
            if (owns) source.Dispose();
        }
    }
}
