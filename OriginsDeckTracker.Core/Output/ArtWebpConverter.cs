using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Webp;


namespace OriginsDeckTracker.Core.Output;


/// Outcome of a conversion run.
public sealed record ArtWebpResult(
    int Written, int Present, int Failed, long Bytes, long SourceBytes,
    IReadOnlyList<string> Failures);


/// Converts the card art PNGs under a source tree into WebP files at the same relative paths under a target
/// tree. A target that already exists is counted as present and kept unless the options ask for overwrite.
public static class ArtWebpConverter
{
    /// Converts every <c>*.png</c> below <paramref name="sourceRoot"/>; each failure is recorded and the run goes on.
    public static ArtWebpResult Convert(string sourceRoot, string targetRoot, ArtWebpOptions? options = null)
    {
        // Without options the run uses quality 60, method 5 and keeps existing targets.
        var opt = options ?? new ArtWebpOptions(60, 5, false);
        var fail = new List<string>();
        int written = 0, skipped = 0, failed = 0;
        long bytes = 0, source = 0;

        // A missing source root counts as a single failure with nothing written, rather than an
        // exception.
        if (!Directory.Exists(sourceRoot))
        {
            fail.Add(sourceRoot + " does not exist");
            return new ArtWebpResult(0, 0, 1, 0, 0, fail);
        }

        foreach (var png in Directory.EnumerateFiles(sourceRoot, "*.png", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(sourceRoot, png);
            // The relative path is kept and only the extension changes, so a/b.png under the
            // source becomes a/b.webp under the target.
            string dst = Path.ChangeExtension(Path.Combine(targetRoot, rel), ".webp");
            // An existing target is counted in Present and never touched, and its size is not
            // added to either byte total.
            if (File.Exists(dst) && !opt.Overwrite) { skipped++; continue; }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                using var img = Image.Load(png);
                // The method is clamped to the encoder's 0..6 range, so a value of 9 encodes as 6
                // and -1 as 0.
                img.SaveAsWebp(dst, new WebpEncoder { FileFormat = WebpFileFormatType.Lossy, Quality = opt.Quality, Method = (WebpEncodingMethod)Math.Clamp(opt.Method, 0, 6) });
                written++;
                // Both totals grow only for written files, so Bytes against SourceBytes compares
                // like with like.
                bytes += new FileInfo(dst).Length;
                source += new FileInfo(png).Length;
            }
            catch (Exception e) { failed++; fail.Add($"{rel}: {e.GetType().Name}: {e.Message}"); }
        }

        return new ArtWebpResult(written, skipped, failed, bytes, source, fail);
    }
}
