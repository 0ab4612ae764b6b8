using System;
using System.Text.Json;

namespace OriginsDeckTracker.Core.Cards;

/// <summary>Reads a .glb container: just enough of the format to pull one embedded image back out.</summary>
/// <remarks>
/// A glb is "glTF 2.0" in one binary file &#x2013; a JSON chunk describing the scene, and a binary chunk
/// holding everything the JSON points at with byte offsets. The file is read in memory rather than off disk.
/// </remarks>
public static class GlbFile
{
    /// <summary>
    /// Each chunk starts with a four-byte length and a four-byte type, both little-endian.
    /// </summary>
    private const int ChunkHeader = 8;
    /// <summary>
    /// The chunk type tag read as a little-endian int; only the binary chunk is searched for.
    /// </summary>
    private const int BinaryChunk = 0x004E4942;

    /// <summary>The bytes of the image a material samples for <c>baseColorTexture</c>.</summary>
    /// <param name="glb">The whole .glb file.</param>
    /// <param name="materialSuffix">The end of the material's name, e.g. <c>_face_mat</c>.</param>
    /// <returns>The embedded image's bytes, or <c>null</c> when there is no such material or no image on it.</returns>
    /// <exception cref="ArgumentException"><paramref name="glb"/> is not a readable glb.</exception>
    public static byte[]? EmbeddedImage(byte[] glb, string materialSuffix)
    {
        // Twenty bytes is the smallest file holding the twelve-byte header plus the JSON chunk's
        // own header.
        if (glb == null || glb.Length < ChunkHeader + 12
            || glb[0] != (byte)'g' || glb[1] != (byte)'l' || glb[2] != (byte)'T' || glb[3] != (byte)'F')
            throw new ArgumentException("not a glb: the glTF magic is missing.", nameof(glb));

        int jsonLength = ReadInt(glb, 12);
        // The JSON chunk always sits first, its data starting at byte 20, after the file and chunk
        // headers.
        if (jsonLength <= 0 || 20 + jsonLength > glb.Length)
            throw new ArgumentException("the glb JSON chunk runs past the file.", nameof(glb));

        int binaryStart = -1;
        int offset = 20 + jsonLength;
        // Chunks that are not binary are stepped over by their declared length until one is found
        // or the file ends.
        while (offset + ChunkHeader <= glb.Length)
        {
            int chunkLength = ReadInt(glb, offset);
            if (ReadInt(glb, offset + 4) == BinaryChunk)
            {
                binaryStart = offset + ChunkHeader;
                break;
            }
            offset += ChunkHeader + chunkLength;
        }
        if (binaryStart < 0)
            throw new ArgumentException("the glb has no binary chunk.", nameof(glb));

        // The JSON is parsed straight from the file's bytes without copying them out first.
        using var document = JsonDocument.Parse(new ReadOnlyMemory<byte>(glb, 20, jsonLength));
        JsonElement root = document.RootElement;

        int textureIndex = -1;
        if (root.TryGetProperty("materials", out JsonElement materials) && materials.ValueKind == JsonValueKind.Array)
            foreach (JsonElement material in materials.EnumerateArray())
            {
                if (!material.TryGetProperty("name", out JsonElement name))
                    continue;
                string? text = name.GetString();
                // Suffix matching is ordinal and the first matching material with a texture index
                // wins; later matches are ignored.
                if (text != null
                    && text.EndsWith(materialSuffix, StringComparison.Ordinal)
                    && material.TryGetProperty("pbrMetallicRoughness", out JsonElement pbr)
                    && pbr.TryGetProperty("baseColorTexture", out JsonElement baseColor)
                    && baseColor.TryGetProperty("index", out JsonElement index)
                    && index.TryGetInt32(out int value))
                {
                    textureIndex = value;
                    break;
                }
            }

        // Any missing link in material, texture, image, buffer view is taken as "no image", not as
        // a bad file.
        if (textureIndex < 0
            || !Element(root, "textures", textureIndex, out JsonElement texture)
            || !texture.TryGetProperty("source", out JsonElement source)
            || !source.TryGetInt32(out int imageIndex)
            || !Element(root, "images", imageIndex, out JsonElement image)
            || !image.TryGetProperty("bufferView", out JsonElement bufferViewIndex)
            || !bufferViewIndex.TryGetInt32(out int viewIndex)
            || !Element(root, "bufferViews", viewIndex, out JsonElement view)
            || !view.TryGetProperty("byteLength", out JsonElement viewLength)
            || !viewLength.TryGetInt32(out int length))
            return null;

        // A buffer view with no byteOffset starts at the binary chunk's beginning; e.g. offset 100
        // with binary data at 1024 copies from byte 1124.
        int start = view.TryGetProperty("byteOffset", out JsonElement viewStart) && viewStart.TryGetInt32(out int s) ? s : 0;
        if (length <= 0 || binaryStart + start + length > glb.Length)
            throw new ArgumentException("the embedded image runs past the glb.", nameof(glb));

        byte[] bytes = new byte[length];
        Array.Copy(glb, binaryStart + start, bytes, 0, length);
        return bytes;
    }

    /// <summary>
    /// Out-of-range or negative indexes, or a missing or non-array property, yield false rather
    /// than throwing.
    /// </summary>
    private static bool Element(JsonElement root, string property, int index, out JsonElement element)
    {
        element = default;
        if (!root.TryGetProperty(property, out JsonElement array)
            || array.ValueKind != JsonValueKind.Array
            || index < 0 || index >= array.GetArrayLength())
            return false;
        element = array[index];
        return true;
    }

    /// <summary>
    /// Little-endian: bytes 0x42 0x49 0x4E 0x00 read as 0x004E4942.
    /// </summary>
    private static int ReadInt(byte[] bytes, int offset) =>
        bytes[offset] | (bytes[offset + 1] << 8) | (bytes[offset + 2] << 16) | (bytes[offset + 3] << 24);
}
