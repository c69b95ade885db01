using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace StorageHealthMonitor
{
    /// <summary>
    /// Copies a source patiently: everything that reads at once first, leaving the damaged
    /// blocks as zeros, then those blocks again sector by sector as the effort allows. What still
    /// can't be read stays zeros in the copy and is listed in <see cref="Bad"/>.
    /// </summary>
    public class RescueReader
    {
        private const int BlockSize = 1 << 20;

        public RescueEffort Effort = RescueEffort.Normal;
        /// <summary>Set from another thread to end the copy after the read in progress.</summary>
        public volatile bool Stop;
        /// <summary>Told how far the first pass has come, in bytes.</summary>
        public Action<long> Advanced;
        /// <summary>Told the bytes of damaged areas retried so far, and of all there are to retry.</summary>
        public Action<long, long> Retrying;
        /// <summary>Where the first pass goes on; set from a saved map to carry on a copy.</summary>
        public long Position;
        /// <summary>Damaged areas still to be retried.</summary>
        public readonly List<ByteRange> Pending = new List<ByteRange>();
        /// <summary>Areas that could not be read after retrying: zeros in the copy.</summary>
        public readonly List<ByteRange> Bad = new List<ByteRange>();

        /// <summary>UTC ticks when the drive last answered during a copy; 0 outside one.</summary>
        private long answered;

        /// <summary>Bytes not read (yet): the bad areas and those still waiting for a retry.</summary>
        public long Unreadable { get { return Bad.Sum(b => b.Length) + Pending.Sum(b => b.Length); } }

        /// <summary>How long the drive has gone without answering, over the reads since it last did.</summary>
        public TimeSpan Waiting
        {
            get
            {
                long since = Interlocked.Read(ref answered);
                return since == 0 ? TimeSpan.Zero : TimeSpan.FromTicks(DateTime.UtcNow.Ticks - since);
            }
        }

        /// <summary>
        /// Copies the source to the same offsets of target. False when stopped; a read that fails
        /// for another reason than damage (access, a drive gone, a cancelled read) is thrown.
        /// </summary>
        public bool Copy(IBlockSource source, Stream target)
        {
            byte[] block = new byte[BlockSize];
            Interlocked.Exchange(ref answered, DateTime.UtcNow.Ticks);
            try
            {
                while (Position < source.Length)
                {
                    if (Stop) return false;
                    int want = (int)Math.Min(BlockSize, source.Length - Position);
                    int got = Read(source, Position, block, want);
                    if (got == 0) break;   // the source ended sooner than it said
                    if (got < 0)
                    {
                        // Left for the retries, so one bad sector doesn't hold up the rest.
                        Array.Clear(block, 0, want);
                        ByteRange.Append(Pending, Position, want);
                        got = want;
                    }
                    target.Position = Position;
                    target.Write(block, 0, got);
                    Position += got;
                    if (Advanced != null) Advanced(Position);
                }

                // Quick leaves the damaged areas as they are; Normal reads each sector once more,
                // Thorough up to three times.
                int tries = Effort == RescueEffort.Thorough ? 3 : Effort == RescueEffort.Normal ? 1 : 0;
                byte[] sector = new byte[source.SectorSize];
                long total = Pending.Sum(b => b.Length), done = 0;
                while (Pending.Count > 0)
                {
                    if (Stop) return false;
                    ByteRange area = Pending[0];
                    long n = tries == 0 ? area.Length : Math.Min(sector.Length, area.Length);
                    int got = -1;
                    for (int i = 0; i < tries && got < 0; i++) got = Read(source, area.Offset, sector, (int)n);
                    if (got > 0)
                    {
                        target.Position = area.Offset;
                        target.Write(sector, 0, got);
                    }
                    if (got < 0) ByteRange.Append(Bad, area.Offset, n);
                    if (n == area.Length) Pending.RemoveAt(0);
                    else Pending[0] = new ByteRange(area.Offset + n, area.Length - n);
                    done += n;
                    if (Retrying != null) Retrying(done, total);
                }
                return true;
            }
            finally
            {
                Interlocked.Exchange(ref answered, 0);
            }
        }

        // The bytes read, or -1 when the drive reports damage there.
        private int Read(IBlockSource source, long offset, byte[] buffer, int count)
        {
            try
            {
                int got = source.Read(offset, buffer, count);
                Interlocked.Exchange(ref answered, DateTime.UtcNow.Ticks);
                return got;
            }
            catch (RescueReadException ex)
            {
                if (!ex.IsDamage) throw;
                return -1;
            }
        }
    }
}
