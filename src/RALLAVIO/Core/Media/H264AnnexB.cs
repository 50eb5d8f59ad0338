/*
 * Converts H.264 data framed with 4-byte big-endian length prefixes into Annex B start-code
 * framing, and scans Annex B data for a NAL unit type.
 */
namespace RALLAVIO.Core.Media;

internal static class H264AnnexB
{
    public static byte[] Normalize(byte[] encoded)
    {
        // The length check also keeps StartsWithStartCode's read of index 3 in range.
        if (encoded.Length < 4 || StartsWithStartCode(encoded))
        {
            return encoded;
        }

        using MemoryStream stream = new MemoryStream(encoded.Length + 64);
        int position = 0;
        while (position + 4 <= encoded.Length)
        {
            int nalLength = (encoded[position] << 24) | (encoded[position + 1] << 16) | (encoded[position + 2] << 8) | encoded[position + 3];
            position += 4;
            // A zero, negative (high bit set) or overrunning length means the buffer is not
            // length-prefixed, so it is returned as is.
            if (nalLength <= 0 || position + nalLength > encoded.Length)
            {
                return encoded;
            }

            stream.Write([0, 0, 0, 1]);
            stream.Write(encoded, position, nalLength);
            position += nalLength;
        }

        // Leftover trailing bytes also reject the conversion. Example: 00 00 00 02 65 88 becomes
        // 00 00 00 01 65 88.
        return position == encoded.Length ? stream.ToArray() : encoded;
    }

    public static bool ContainsNalType(ReadOnlySpan<byte> data, byte nalType)
    {
        for (int i = 0; i + 4 < data.Length; i++)
        {
            if (data[i] != 0 || data[i + 1] != 0 || (data[i + 2] != 1 && (data[i + 2] != 0 || data[i + 3] != 1)))
            {
                continue;
            }

            // The header byte follows a 3- or 4-byte start code; its low five bits are the type,
            // so 0x65 gives 5.
            int header = data[i + (data[i + 2] == 1 ? 3 : 4)];
            if ((header & 0x1F) == nalType)
            {
                return true;
            }
        }

        return false;
    }

    private static bool StartsWithStartCode(ReadOnlySpan<byte> data) =>
        data[0] == 0 && data[1] == 0 && (data[2] == 1 || (data[2] == 0 && data[3] == 1));
}
