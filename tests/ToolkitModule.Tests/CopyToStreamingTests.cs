/*
 * Checks the Stream copy extensions on in-memory streams: running totals reported to a callback,
 * stopping at a byte limit, the three flush modes, and gzip and deflate round trips, both sync and
 * async. The shared 10000-byte input split by a 4096-byte buffer gives three writes of 4096, 4096
 * and 1808 bytes, which the expected totals and flush counts follow from. FlushCountingStream
 * counts Flush calls so the flush modes can be told apart.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace ToolkitModule.Tests
{
    public class CopyToStreamingTests
    {
        /// <summary>
        /// Byte i is i % 251, so the bytes vary along the buffer and a dropped or repeated chunk
        /// makes the comparison fail.
        /// </summary>
        static readonly byte[] Data = Enumerable.Range (0, 10000).Select (i => (byte)(i % 251)).ToArray ();

        class FlushCountingStream : MemoryStream
        {
            public int Flushes;

            /// <summary>
            /// Only counts; nothing else happens on flush, which a MemoryStream does not need
            /// anyway.
            /// </summary>
            public override void Flush ()
            {
                Flushes++;
            }
        }

        [Fact]
        public void CopyToCopiesAllBytesAndReportsRunningTotal ()
        {
            var destination = new MemoryStream ();
            var totals = new List<long> ();

            // With -1 as the limit the whole source is copied; the callback sees the total after
            // each write, so the last entry is 8192 + 1808 = 10000.
            new MemoryStream (Data).CopyTo (destination, CopyToOptions.None, 4096, -1, e => totals.Add (e.TotalBytesWritten));

            Assert.Equal (Data, destination.ToArray ());
            Assert.Equal (new long[] { 4096, 8192, 10000 }, totals);
        }

        [Theory]
        [InlineData (5000)]
        [InlineData (100)]
        public void CopyToStopsAtMaxCount (long maxCount)
        {
            var destination = new MemoryStream ();

            // 5000 stops partway into the second 4096-byte read, and 100 stops inside the first.
            new MemoryStream (Data).CopyTo (destination, CopyToOptions.None, 4096, maxCount);

            Assert.Equal (Data.Take ((int)maxCount), destination.ToArray ());
        }

        [Fact]
        public void FlushAfterEveryWriteAndFlushFinalOnce ()
        {
            var everyWrite = new FlushCountingStream ();
            var atEnd = new FlushCountingStream ();
            var never = new FlushCountingStream ();

            new MemoryStream (Data).CopyTo (everyWrite, CopyToOptions.Flush, 4096);
            new MemoryStream (Data).CopyTo (atEnd, CopyToOptions.FlushFinal, 4096);
            new MemoryStream (Data).CopyTo (never, CopyToOptions.None, 4096);

            // Flush gives one flush per write, three here; FlushFinal gives a single one however
            // many writes there were.
            Assert.Equal (3, everyWrite.Flushes);
            Assert.Equal (1, atEnd.Flushes);
            Assert.Equal (0, never.Flushes);
        }

        [Theory]
        [InlineData (DecompressionMethods.GZip)]
        [InlineData (DecompressionMethods.Deflate)]
        public void CompressedCopyToRoundTrips (DecompressionMethods method)
        {
            var compressed = new MemoryStream ();
            new MemoryStream (Data).CopyTo (compressed, CopyToOptions.None, CompressionMode.Compress, method);
            // Only shows the output differs from the input, not that it is shorter.
            Assert.NotEqual (Data, compressed.ToArray ());

            var restored = new MemoryStream ();
            // Compressing leaves the position at the end, so it must be rewound or nothing would
            // be read back.
            compressed.Position = 0;
            compressed.CopyTo (restored, CopyToOptions.None, CompressionMode.Decompress, method);

            Assert.Equal (Data, restored.ToArray ());
        }

        [Theory]
        [InlineData (DecompressionMethods.GZip)]
        [InlineData (DecompressionMethods.Deflate)]
        [InlineData (DecompressionMethods.None)]
        public async Task CopyToAsyncRoundTripsAndReturnsBytesWritten (DecompressionMethods method)
        {
            var compressed = new MemoryStream ();
            // The count returned is of uncompressed bytes in both directions, 10000, not the size
            // of the compressed stream.
            var written = await new MemoryStream (Data).CopyToAsync (compressed, CopyToOptions.None, CompressionMode.Compress, method);
            Assert.Equal (Data.Length, written);

            var restored = new MemoryStream ();
            compressed.Position = 0;
            var read = await compressed.CopyToAsync (restored, CopyToOptions.None, CompressionMode.Decompress, method);
            Assert.Equal (Data.Length, read);
            Assert.Equal (Data, restored.ToArray ());
        }
    }
}
