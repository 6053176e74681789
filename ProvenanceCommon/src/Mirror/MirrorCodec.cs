using System;
using System.Buffers;
using System.IO;
using System.IO.Compression;

namespace Provenance.Common.Mirror
{
    /// <summary>
    /// Brotli for the mirror's published files.
    ///
    /// Streaming, because the files compressed can be large: the input is read from a stream and the
    /// output is written out as it is drained, so neither has to be held in memory whole.
    /// </summary>
    public static class MirrorCodec
    {
        /// <summary>
        /// Quality runs 0 to 11. The window is log2 of its size, so 22 means a 4 MB window. The
        /// chunk is 81920 bytes, or 80 KB.
        /// </summary>
        private const int Quality = 6, Window = 22, Chunk = 81920;

        /// <summary>Brotli from one stream to another, the whole source through in 80 KB at a time.</summary>
        public static void Compress(Stream source, Stream destination)
        {
            using var encoder = new BrotliEncoder(Quality, Window);
            // Rent may hand back a longer array. Only the first Chunk bytes are ever used.
            var input = ArrayPool<byte>.Shared.Rent(Chunk);
            var output = ArrayPool<byte>.Shared.Rent(Chunk);
            try
            {
                int read;
                while ((read = source.Read(input, 0, Chunk)) > 0)
                {
                    // One Compress call can take just part of the input when the output buffer
                    // fills, so this loop repeats until the whole read has been consumed.
                    for (var offset = 0; offset < read;)
                    {
                        // Only InvalidData is fatal here. DestinationTooSmall just means output
                        // was written and more input is left to feed.
                        if (encoder.Compress(input.AsSpan(offset, read - offset), output, out var consumed, out var written, false) == OperationStatus.InvalidData)
                            throw new InvalidDataException("brotli encode failed");
                        if (written > 0) destination.Write(output, 0, written);
                        offset += consumed;
                    }
                }
                // Drained, not asked once: the output buffer is only 80 KB, so the final block can
                // leave some output behind a single call, and the loop goes on until none is left.
                OperationStatus status;
                do
                {
                    if ((status = encoder.Compress(default, output, out _, out var written, true)) == OperationStatus.InvalidData)
                        throw new InvalidDataException("brotli encode failed");
                    if (written > 0) destination.Write(output, 0, written);
                }
                while (status == OperationStatus.DestinationTooSmall);
            }
            finally
            {
                // Both buffers go back to the pool even when encoding or writing throws.
                ArrayPool<byte>.Shared.Return(input);
                ArrayPool<byte>.Shared.Return(output);
            }
        }
    }
}
