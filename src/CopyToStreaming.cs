/*
 * Copies one stream into another in fixed-size chunks, optionally compressing or decompressing
 * with GZip or Deflate along the way. The overloads that take a mode and method only choose which
 * side to wrap: compression wraps the destination, decompression wraps the source, and each
 * wrapper leaves the underlying stream open. They then hand off to the plain chunk loop. That loop
 * reads up to bufferSize bytes, writes them, optionally flushes, and reports the running total
 * through onProgress until the source ends or maxCount bytes have been copied; the async pair
 * differs in awaiting each write and returning the total.
 */
using System.Threading.Tasks;
using System.IO;
using System.IO.Compression;
using System.Net;
using System;

namespace ToolkitModule
{
    /// <summary>
    /// Carries the running total passed to the onProgress callback after each chunk; it counts
    /// bytes on the uncompressed side of any compression wrapper.
    /// </summary>
    public class CopyToEventArgs
    {
        public long TotalBytesWritten
        {
            get;
            private set;
        }

        public CopyToEventArgs(long totalBytesWritten)
        {
            TotalBytesWritten = totalBytesWritten;
        }
    }

    public static class CopyToStreaming
    {
        public static void CopyTo     (this Stream source, Stream destination, 
                                       CopyToOptions options, 
                                       CompressionMode mode, 
                                       DecompressionMethods method = DecompressionMethods.Deflate, 
                                       int bufferSize = 4096, long maxCount = -1, 
                                       Action<CopyToEventArgs> onProgress = null)
        {
            // maxCount and the progress totals apply to uncompressed data: bytes read from source
            // when compressing, bytes produced by the decompressor when decompressing.
            if (mode == CompressionMode.Compress)
            {
                // DecompressionMethods is a flags enum, so None or a combination such as GZip |
                // Deflate matches neither case and falls through to a plain copy.
                switch (method)
                {
                    case DecompressionMethods.GZip:
                        // leaveOpen is true, so closing the compressor does not close destination;
                        // the caller keeps ownership of both streams.
                        using (var gzipStream = new GZipStream (destination, CompressionMode.Compress, true))
                        {
                            CopyTo (source, gzipStream, options, bufferSize, maxCount, onProgress);
                            // Closing here writes the trailing compressed data into destination
                            // before the method returns.
                            gzipStream.Close ();
                        }
                        break;
                    case DecompressionMethods.Deflate:
                        using (var deflateStream = new DeflateStream (destination, CompressionMode.Compress, true))
                        {
                            CopyTo (source, deflateStream, options, bufferSize, maxCount, onProgress);
                            deflateStream.Close ();
                        }
                        break;
                    default:
                        CopyTo (source, destination, options, bufferSize, maxCount, onProgress);
                        break;
                }
            }
            else
            {
                switch (method)
                {
                    case DecompressionMethods.GZip:
                        // Decompression wraps the source instead, and leaveOpen keeps source open
                        // for the caller after the wrapper is closed.
                        using (var gzipStream = new GZipStream (source, CompressionMode.Decompress, true))
                        {
                            CopyTo (gzipStream, destination, options, bufferSize, maxCount, onProgress);
                            gzipStream.Close ();
                        }
                        break;
                    case DecompressionMethods.Deflate:
                        using (var deflateStream = new DeflateStream (source, CompressionMode.Decompress, true))
                        {
                            CopyTo (deflateStream, destination, options, bufferSize, maxCount, onProgress);
                            deflateStream.Close ();
                        }
                        break;
                    default:
                        CopyTo (source, destination, options, bufferSize, maxCount, onProgress);
                        break;
                }
            }
        }
        
        public static void CopyTo     (this Stream source, Stream destination, 
                                       CopyToOptions options, 
                                       int bufferSize = 4096, long maxCount = -1,
                                       Action<CopyToEventArgs> onProgress = null)
        {
            // bufferSize is the largest chunk read per pass and sets how often progress is
            // reported and per-chunk flushes happen.
            byte[] buffer = new byte[bufferSize];
            long totalBytesWritten = 0;

            while (true)
            {
                var bytesToRead = buffer.Length;
                
                // A maxCount of zero or less means no limit. With bufferSize 4096 and maxCount
                // 10000, full reads ask for 4096, 4096 and then 10000 - 8192 = 1808 bytes, after
                // which 10000 - 10000 = 0 ends the loop; a short read just leaves more to ask for
                // next pass.
                if (maxCount > 0 && totalBytesWritten > (maxCount - bytesToRead))
                {
                    bytesToRead = (int)(maxCount - totalBytesWritten);
                    if (bytesToRead <= 0)
                        break;
                }
                
                // Read may return fewer bytes than asked; only a return of zero, the end of the
                // stream, stops the loop.
                var read = source.Read (buffer, 0, bytesToRead);

                if (read <= 0)
                    break;

                destination.Write (buffer, 0, read);

                // With Flush, every chunk is flushed right after it is written; any exception from
                // Flush is ignored, so a destination that cannot flush is still copied to.
                if (options == CopyToOptions.Flush)
                { 
                    try
                    {
                        destination.Flush ();
                    }
                    catch {}
                }

                // The total advances only after the write returns, so progress never counts bytes
                // whose write threw.
                totalBytesWritten += read;

                if (onProgress != null)
                    onProgress (new CopyToEventArgs (totalBytesWritten));
            }

            // FlushFinal flushes once after the loop instead; any other CopyToOptions value never
            // flushes here.
            if (options == CopyToOptions.FlushFinal)
            {
                try
                {
                    destination.Flush ();
                }
                catch {}
            }
        }

        /// <summary>
        /// Async counterpart of the dispatching CopyTo; the inner copy is awaited inside the using
        /// block, so the wrapper is closed only after all data has been written, and the
        /// uncompressed byte count is returned.
        /// </summary>
        public static async Task<long> CopyToAsync
                                      (this Stream source, Stream destination, 
                                       CopyToOptions options, 
                                       CompressionMode mode, 
                                       DecompressionMethods method = DecompressionMethods.Deflate, 
                                       int bufferSize = 4096, long maxCount = -1,
                                       Action<CopyToEventArgs> onProgress = null)
        {
            long totalBytesWritten = 0;

            if (mode == CompressionMode.Compress)
            {
                switch (method)
                {
                    case DecompressionMethods.GZip:
                        using (var gzipStream = new GZipStream (destination, CompressionMode.Compress, true))
                        {
                            totalBytesWritten = await CopyToAsync 
                                (source, gzipStream, options, bufferSize, maxCount, onProgress);
                            gzipStream.Close ();
                        }
                        break;
                    case DecompressionMethods.Deflate:
                        using (var deflateStream = new DeflateStream (destination, CompressionMode.Compress, true))
                        {
                            totalBytesWritten = await CopyToAsync 
                                (source, deflateStream, options, bufferSize, maxCount, onProgress);
                            deflateStream.Close ();
                        }
                        break;
                    default:
                        totalBytesWritten = await CopyToAsync 
                            (source, destination, options, bufferSize, maxCount, onProgress);
                        break;
                }
            }
            else
            {
                switch (method)
                {
                    case DecompressionMethods.GZip:
                        using (var gzipStream = new GZipStream (source, CompressionMode.Decompress, true))
                        {
                            totalBytesWritten = await CopyToAsync 
                                (gzipStream, destination, options, bufferSize, maxCount, onProgress);
                            gzipStream.Close ();
                        }
                        break;
                    case DecompressionMethods.Deflate:
                        using (var deflateStream = new DeflateStream (source, CompressionMode.Decompress, true))
                        {
                            totalBytesWritten = await CopyToAsync 
                                (deflateStream, destination, options, bufferSize, maxCount, onProgress);
                            deflateStream.Close ();
                        }
                        break;
                    default:
                        totalBytesWritten = await CopyToAsync 
                            (source, destination, options, bufferSize, maxCount, onProgress);
                        break;
                }
            }

            return totalBytesWritten;
        }

        /// <summary>
        /// Same loop as the synchronous version, except that writes are awaited and the total is
        /// returned; reads and flushes are still synchronous calls.
        /// </summary>
        public static async Task<long> CopyToAsync
                                      (this Stream source, Stream destination, 
                                       CopyToOptions options, 
                                       int bufferSize = 4096, long maxCount = -1,
                                       Action<CopyToEventArgs> onProgress = null)
        {
            long totalBytesWritten = 0;
            byte[] buffer = new byte[bufferSize];

            while (true)
            {
                var bytesToRead = buffer.Length;
                
                if (maxCount > 0 && totalBytesWritten > (maxCount - bytesToRead))
                {
                    bytesToRead = (int)(maxCount - totalBytesWritten);
                    if (bytesToRead <= 0)
                        break;
                }

                // Read is synchronous, so a slow source holds the current thread between the
                // awaited writes.
                var read = source.Read (buffer, 0, bytesToRead);

                if (read <= 0)
                    break;

                await destination.WriteAsync (buffer, 0, read);
                
                if (options == CopyToOptions.Flush)
                { 
                    try
                    {
                        destination.Flush ();
                    }
                    catch {}
                }

                totalBytesWritten += read;

                if (onProgress != null)
                    onProgress (new CopyToEventArgs (totalBytesWritten));
            }

            if (options == CopyToOptions.FlushFinal)
            {
                try
                {
                    destination.Flush ();
                }
                catch {}
            }

            // For example, with maxCount 10000 and an uncompressed source longer than that, this
            // returns 10000; with a shorter source it returns the source's full length.
            return totalBytesWritten;
        }
    }
}
