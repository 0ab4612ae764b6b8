/*
 * Encodes packed RGBA pixels as a PNG and decodes 8-bit RGB or RGBA PNGs back to packed RGBA.
 * EncodeRgba writes the signature, an IHDR chunk and one IDAT chunk, then an empty IEND. The IDAT
 * holds every row behind a zero filter byte, in a hand-built zlib wrapper around DeflateStream.
 * Decode walks the chunks, gathers all IDAT data and checks the header fields. It then inflates
 * exactly the expected byte count and reverses the per-row filters. WriteChunk, the checksums and
 * the big-endian helpers are shared by both directions.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace OriginsDeckTracker.Core.Output;

/// <summary>
/// An in-memory PNG encoder and decoder for 8-bit RGB and RGBA images.
/// </summary>
public static class PngImage
{
    /// <summary>
    /// The fixed eight-byte PNG signature: EncodeRgba writes it first, and Decode compares the
    /// start of its input against it.
    /// </summary>
    private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    private const byte ColourTypeRgba = 6;
    private const byte ColourTypeRgb = 2;
    private const byte BitDepth = 8;
    /// <summary>
    /// The pixel layout both directions use; decoding widens three-channel rows to this.
    /// </summary>
    private const int BytesPerPixel = 4;

    /// <summary><paramref name="rgba"/> is row-major, tightly packed RGBA with <c>width * 4</c> bytes per row.</summary>
    public static byte[] EncodeRgba(int width, int height, byte[] rgba)
    {
        if (width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), width, "Width must be positive.");
        }

        if (height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(height), height, "Height must be positive.");
        }

        // Example: width 3 gives a 12-byte stride, so height 2 needs 24 bytes. A longer array is
        // accepted and its extra bytes are ignored.
        var stride = width * BytesPerPixel;
        if (rgba is null || rgba.Length < stride * height)
        {
            throw new ArgumentException($"Expected at least {stride * height} bytes of RGBA data.", nameof(rgba));
        }

        using var stream = new MemoryStream(64 * 1024);
        stream.Write(Signature, 0, Signature.Length);

        // IHDR data is always 13 bytes: width and height as big-endian 32-bit values, then five
        // single-byte fields.
        var header = new byte[13];
        WriteBigEndian(header, 0, (uint)width);
        WriteBigEndian(header, 4, (uint)height);
        header[8] = BitDepth;
        header[9] = ColourTypeRgba;
        header[10] = 0; // compression: deflate
        header[11] = 0; // filter: adaptive
        header[12] = 0; // interlace: none
        WriteChunk(stream, "IHDR", header);

        // All pixel data goes into a single IDAT chunk, and the zero-length IEND chunk closes the
        // file.
        WriteChunk(stream, "IDAT", CompressScanlines(rgba, stride, height));
        WriteChunk(stream, "IEND", Array.Empty<byte>());
        return stream.ToArray();
    }

    /// <summary>
    /// Reads a PNG back as row-major RGBA — the shape <see cref="EncodeRgba"/> takes.
    /// </summary>
    /// <remarks>
    /// Only 8-bit RGB and RGBA are read. A compression or filter method other than 0, an unknown
    /// per-row filter type, and interlacing all throw rather than decode wrongly.
    /// </remarks>
    /// <exception cref="ArgumentException">The bytes are not a decodable PNG.</exception>
    public static byte[] Decode(byte[] png, out int width, out int height)
    {
        // 33 bytes is the signature's 8 plus the smallest IHDR chunk's 25: 4 length, 4 type, 13
        // data and 4 CRC.
        if (png is null || png.Length < 8 + 25 || !new ReadOnlySpan<byte>(png, 0, Signature.Length).SequenceEqual(Signature))
        {
            throw new ArgumentException("Not a PNG.", nameof(png));
        }

        width = 0;
        height = 0;
        var colourType = -1;
        var bitDepth = 0;
        var interlace = 0;

        // A PNG may split its zlib stream across several IDAT chunks, so their data is appended
        // here in file order.
        using var idat = new MemoryStream(png.Length / 2);
        var offset = 8;
        while (offset + 8 <= png.Length)
        {
            var length = ReadBigEndian(png, offset);
            var type = Encoding.ASCII.GetString(png, offset + 4, 4);
            var data = offset + 8;
            // ReadBigEndian returns an int, so a length with its top bit set comes back negative
            // and is rejected here. The four CRC bytes after the data must also fit in the array.
            if (length < 0 || data + length + 4 > png.Length)
            {
                throw new ArgumentException("Truncated " + type + " chunk.", nameof(png));
            }

            // Chunk types other than IHDR and IDAT are stepped over without being read.
            switch (type)
            {
                case "IHDR":
                    if (length != 13)
                    {
                        throw new ArgumentException("IHDR must be 13 bytes.", nameof(png));
                    }

                    width = ReadBigEndian(png, data);
                    height = ReadBigEndian(png, data + 4);
                    bitDepth = png[data + 8];
                    colourType = png[data + 9];
                    // These two bytes raise NotSupportedException, not ArgumentException, as do
                    // the bit-depth, colour-type and interlace checks below.
                    if (png[data + 10] != 0 || png[data + 11] != 0)
                    {
                        throw new NotSupportedException("compressed or filtered PNG");
                    }

                    interlace = png[data + 12];
                    break;
                case "IDAT":
                    idat.Write(png, data, length);
                    break;
            }

            offset = data + length + 4; // length, type, data, CRC
            // IEND stops the walk and anything after it is ignored. Without IEND, the loop ends
            // once fewer than eight bytes remain.
            if (string.Equals(type, "IEND", StringComparison.Ordinal))
            {
                break;
            }
        }

        // This also catches a missing IHDR, since both sizes then stay 0, and sizes whose top bit
        // made them negative.
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentException("PNG has no IHDR.", nameof(png));
        }

        if (bitDepth != BitDepth)
        {
            throw new NotSupportedException($"bit depth {bitDepth}; only {BitDepth} is read");
        }

        if (colourType != ColourTypeRgba && colourType != ColourTypeRgb)
        {
            throw new NotSupportedException($"colour type {colourType}; only {ColourTypeRgb} (RGB) and {ColourTypeRgba} (RGBA) are read");
        }

        if (interlace != 0)
        {
            throw new NotSupportedException("interlaced PNG");
        }

        var channels = colourType == ColourTypeRgba ? 4 : 3;
        var rowLength = (long)width * channels;
        // Example: an RGB image 2 wide and 3 high has 6-byte rows and needs (6 + 1) * 3 = 21
        // inflated bytes. Long arithmetic keeps large sizes from wrapping before the int.MaxValue
        // check.
        var decompressedSize = (rowLength + 1) * height; // every row carries a filter byte
        if (decompressedSize > int.MaxValue)
        {
            throw new ArgumentException($"image of {width}x{height} is too large to decode.", nameof(png));
        }

        // GetBuffer can return an array longer than the data written, so the real length is passed
        // alongside it.
        return Unfilter(Inflate(idat.GetBuffer(), (int)idat.Length, (int)decompressedSize), width, height, channels, (int)rowLength);
    }

    /// <summary>One filter byte (0 = none) ahead of each scanline, then zlib around the lot.</summary>
    private static byte[] CompressScanlines(byte[] rgba, int stride, int height)
    {
        // Example: stride 12 and height 2 give 26 bytes; row 1's filter byte sits at offset 13 and
        // its pixels at offset 14.
        var raw = new byte[(stride + 1) * height];
        for (var y = 0; y < height; y++)
        {
            var rowOffset = y * (stride + 1);
            raw[rowOffset] = 0;
            Buffer.BlockCopy(rgba, y * stride, raw, rowOffset + 1, stride);
        }

        using var output = new MemoryStream((raw.Length / 2) + 64);
        // DeflateStream writes raw deflate with no zlib wrapper, so the two-byte zlib header goes
        // before it and the Adler-32 trailer after it.
        output.WriteByte(0x78);
        output.WriteByte(0x01);
        // Disposing the deflate stream flushes its final block before the trailer is appended, and
        // leaveOpen keeps output usable afterwards.
        using (var deflate = new DeflateStream(output, CompressionLevel.Fastest, leaveOpen: true))
        {
            deflate.Write(raw, 0, raw.Length);
        }

        // Adler-32 runs over the uncompressed scanlines, filter bytes included, and is stored
        // big-endian.
        var adler = Adler32(raw);
        output.WriteByte((byte)(adler >> 24));
        output.WriteByte((byte)(adler >> 16));
        output.WriteByte((byte)(adler >> 8));
        output.WriteByte((byte)adler);
        return output.ToArray();
    }

    /// <summary>
    /// Layout: the data length, the four-byte type, the data, then a CRC over the type and data but
    /// not the length.
    /// </summary>
    private static void WriteChunk(Stream stream, string type, byte[] data)
    {
        var lengthBytes = new byte[4];
        WriteBigEndian(lengthBytes, 0, (uint)data.Length);
        stream.Write(lengthBytes, 0, 4);

        var typeBytes = new byte[4];
        for (var i = 0; i < 4; i++)
        {
            // Each character is cast straight to a byte, so the type must be four ASCII
            // characters.
            typeBytes[i] = (byte)type[i];
        }

        stream.Write(typeBytes, 0, 4);
        stream.Write(data, 0, data.Length);

        // The CRC starts at all ones and is inverted at the end; splitting the update across the
        // type and the data gives the same result as one pass over both.
        var crc = Crc32Update(uint.MaxValue, typeBytes, 0, 4);
        crc = Crc32Update(crc, data, 0, data.Length);
        crc ^= uint.MaxValue;

        var crcBytes = new byte[4];
        WriteBigEndian(crcBytes, 0, crc);
        stream.Write(crcBytes, 0, 4);
    }

    private static void WriteBigEndian(byte[] buffer, int offset, uint value)
    {
        buffer[offset] = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16);
        buffer[offset + 2] = (byte)(value >> 8);
        buffer[offset + 3] = (byte)value;
    }

    private static uint Adler32(byte[] data)
    {
        // Example: bytes {1, 2} give a = 2, b = 2, then a = 4, b = 6, so the result is 0x00060004.
        // The modulus on every step keeps both sums within 16 bits.
        const uint Modulus = 65521;
        uint a = 1, b = 0;
        for (var i = 0; i < data.Length; i++)
        {
            a = (a + data[i]) % Modulus;
            b = (b + a) % Modulus;
        }

        return (b << 16) | a;
    }

    /// <summary>Plain CRC-32 (polynomial 0xEDB88320); PNG takes it over the type and data together.</summary>
    private static uint Crc32Update(uint crc, byte[] data, int offset, int count)
    {
        // Bit-by-bit, table-free update: each input byte is XORed in and then shifted out over
        // eight steps.
        for (var i = 0; i < count; i++)
        {
            crc ^= data[offset + i];
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320U : crc >> 1;
            }
        }

        return crc;
    }

    /// <summary>
    /// The result is signed, so values of 2^31 and above come back negative, and the length and
    /// size checks rely on this.
    /// </summary>
    private static int ReadBigEndian(byte[] buffer, int offset) =>
        (buffer[offset] << 24) | (buffer[offset + 1] << 16) | (buffer[offset + 2] << 8) | buffer[offset + 3];

    /// <summary>Skips the two-byte zlib header and its four-byte Adler checksum; the deflate stream is what is in between.</summary>
    private static byte[] Inflate(byte[] zlib, int length, int expected)
    {
        // Six bytes is the two-byte header plus the four-byte trailer, both of which are left out
        // of the inflated stream.
        if (length < 6)
        {
            throw new ArgumentException("IDAT stream is too short for a zlib header.");
        }

        using var body = new MemoryStream(zlib, 2, length - 6);
        using var deflate = new DeflateStream(body, CompressionMode.Decompress);
        var raw = new byte[expected];
        var read = 0;
        // Read can return fewer bytes than asked for, so the loop runs until the buffer is full. A
        // zero-byte read before then means the stream ended too early, and bytes beyond the
        // expected count are never read.
        while (read < raw.Length)
        {
            int chunk;
            try
            {
                chunk = deflate.Read(raw, read, raw.Length - read);
            }
            catch (InvalidDataException e)
            {
                // Corrupt deflate data is reported like any other undecodable PNG.
                throw new ArgumentException("IDAT holds corrupt deflate data.", e);
            }

            if (chunk <= 0)
            {
                throw new ArgumentException("IDAT holds fewer bytes than the image needs.");
            }

            read += chunk;
        }

        return raw;
    }

    /// <summary>
    /// Reverses the per-scanline filters and widens every row to RGBA.
    /// </summary>
    /// <remarks>
    /// The five PNG filter types predict a byte from its left, up and up-left neighbours and store
    /// the difference; the byte in front of each row records which type that row used. Rows without
    /// alpha get an opaque alpha byte.
    /// </remarks>
    private static byte[] Unfilter(byte[] raw, int width, int height, int channels, int stride)
    {
        // The output is always four bytes per pixel, whatever the source channel count.
        var rgba = new byte[width * height * BytesPerPixel];
        // Only two decoded rows are kept; they swap after each row. Previous starts zeroed, so the
        // first row's up and up-left neighbours are 0.
        var current = new byte[stride];
        var previous = new byte[stride];
        for (var y = 0; y < height; y++)
        {
            // Example: with a 6-byte stride, row 0's pixels start at offset 1 and row 1's at
            // offset 8; the byte just before each is its filter type.
            var rowAt = (y * (stride + 1)) + 1;
            var filter = raw[rowAt - 1];
            for (var x = 0; x < stride; x++)
            {
                // Neighbours are the same channel one pixel over, so the bytes of the first pixel
                // have no left or up-left and use 0.
                var left = x >= channels ? current[x - channels] : 0;
                var up = previous[x];
                var upLeft = x >= channels ? previous[x - channels] : 0;
                // The byte cast wraps modulo 256, which is the filter arithmetic PNG uses. Example
                // for type 3 with raw 10, left 200 and up 100: 10 + (300 >> 1) = 160.
                current[x] = filter switch
                {
                    0 => raw[rowAt + x],
                    1 => (byte)(raw[rowAt + x] + left),
                    2 => (byte)(raw[rowAt + x] + up),
                    3 => (byte)(raw[rowAt + x] + ((left + up) >> 1)),
                    4 => (byte)(raw[rowAt + x] + Paeth(left, up, upLeft)),
                    _ => throw new ArgumentException($"row {y}: unknown filter type {filter}."),
                };
            }

            // Copies the decoded row into the output, adding an alpha of 255 when the source has
            // three channels.
            for (var x = 0; x < width; x++)
            {
                var source = x * channels;
                var target = (y * width + x) * BytesPerPixel;
                rgba[target] = current[source];
                rgba[target + 1] = current[source + 1];
                rgba[target + 2] = current[source + 2];
                rgba[target + 3] = channels == BytesPerPixel ? current[source + 3] : (byte)0xFF;
            }

            (current, previous) = (previous, current);
        }

        return rgba;
    }

    private static int Paeth(int left, int up, int upLeft)
    {
        // Picks whichever neighbour is closest to left + up - upLeft, preferring left, then up, on
        // ties. Example: left 10, up 20, upLeft 15 give an estimate of 15 and distances 5, 5 and
        // 0, so upLeft wins.
        var estimate = left + up - upLeft;
        var dl = Math.Abs(estimate - left);
        var du = Math.Abs(estimate - up);
        var dul = Math.Abs(estimate - upLeft);
        return dl <= du && dl <= dul ? left : du <= dul ? up : upLeft;
    }
}
