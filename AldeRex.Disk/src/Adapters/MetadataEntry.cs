/*
 * Splits a byte buffer into consecutive length-prefixed records, each an 8-byte header of four
 * little-endian 16-bit fields followed by a payload.
 */
using System.Buffers.Binary;
using System.Collections.Generic;

namespace Adapters
{
    internal sealed class MetadataEntry
    {
        public ushort TotalLength;
        public ushort Kind;
        public ushort Version;
        public ushort Extra;

        public static List<MetadataEntry> ParseEntries(ReadOnlySpan<byte> data)
        {
            var entries = new List<MetadataEntry>();
            var offset = 0;
            while (offset + 8 <= data.Length)
            {
                var length = BinaryPrimitives.ReadUInt16LittleEndian(data[offset..]);
                // A length below 8 cannot cover the header, and 0 would never advance the offset;
                // the first bad or overrunning record ends parsing, keeping the entries read so
                // far.
                if (length < 8 || offset + length > data.Length)
                {
                    break;
                }

                entries.Add(new MetadataEntry
                {
                    TotalLength = length,
                    Kind = BinaryPrimitives.ReadUInt16LittleEndian(data[(offset + 2)..]),
                    Version = BinaryPrimitives.ReadUInt16LittleEndian(data[(offset + 4)..]),
                    Extra = BinaryPrimitives.ReadUInt16LittleEndian(data[(offset + 6)..]),
                    Payload = data.Slice(offset + 8, length - 8).ToArray()
                });
                // For example, a record of length 12 at offset 0 has payload bytes 8 to 11, and
                // the next record starts at 12.
                offset += length;
            }
            return entries;
        }

        /// <summary>
        /// Filled with a copy of the input slice, so entries outlive the parsed buffer.
        /// </summary>
        public byte[] Payload = Array.Empty<byte>();
    }
}
