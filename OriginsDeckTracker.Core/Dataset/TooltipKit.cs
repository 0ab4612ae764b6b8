using OriginsDeckTracker.Core.Output;

namespace OriginsDeckTracker.Core.Dataset {
    /// <summary>
    /// The card-face files the board publishes as the tooltip kit. Composed from strings and bytes
    /// the caller already holds, so that the build can check what it is about to publish and the
    /// publication can put the whole tree down; the board style and the companion then share one
    /// file.
    /// </summary>
    public sealed class TooltipKit {
        public const string Folder = "tooltip";
        public const string CssFile = "card-face.css";
        public const string ExampleFile = "example.html";
        public const string ReadmeFile = "README.md";
        public const string FontFile = "montserrat-bold.ttf";

        // The companion stylesheet marks the sub-block its custom elements draw from. Everything
        // outside the markers is the companion's own and has no business in another page, so the
        // kit copies these markers and no others. The opening marker is a real CSS comment: the
        // @font-face the block needs sits above them.
        public const string StartMarker = "/* card-face:export:start";
        public const string EndMarker = "/* card-face:export:end */";

        /// <summary>The kit's stylesheet.</summary>
        public string Css { get; init; } = string.Empty;
        public string ExampleHtml { get; init; } = string.Empty;
        public string Readme { get; init; } = string.Empty;
        /// <summary>Null when the font could not be read; the kit then ships without it.</summary>
        public byte[] Font { get; init; }

        /// <summary>
        /// The stylesheet cut down to what another page can use: the Montserrat font face, the
        /// :root variables, and the markered sub-block. The font reference moves to a flat name
        /// beside the stylesheet, so the kit's folder is the whole dependency.
        /// </summary>
        public static TooltipKit Build(string stylesheet, string exampleHtml, string readme, byte[] font, out string error) {
            var start = stylesheet.IndexOf(StartMarker, StringComparison.Ordinal);
            if (start < 0) {
                error = $"the stylesheet has no '{StartMarker}' marker";
                return null;
            }
            var end = stylesheet.IndexOf("*/", start, StringComparison.Ordinal);
            if (end < 0) {
                error = "the start marker is not a closed comment";
                return null;
            }
            // The end marker is looked for only after the start comment, so one placed earlier in
            // the file is not taken.
            var finish = stylesheet.IndexOf(EndMarker, end, StringComparison.Ordinal);
            if (finish < 0) {
                error = $"the stylesheet has no '{EndMarker}' marker after the start marker";
                return null;
            }
            var block = stylesheet[(end + 2)..finish].Trim();
            if (block.Length == 0) {
                error = "the card-face block between the markers is empty";
                return null;
            }
            // The needles pick out the right block when the stylesheet has several @font-face or
            // :root blocks.
            var fontFace = BlockContaining(stylesheet, "@font-face", "Montserrat");
            var root = BlockContaining(stylesheet, ":root", "--gold");
            if (fontFace == null || root == null) {
                error = "the stylesheet no longer has the Montserrat @font-face or the :root variables";
                return null;
            }

            // The companion reaches its font in an assets folder; the kit keeps it beside the stylesheet.
            fontFace = fontFace.Replace("./assets/montserrat-bold.ttf", "./montserrat-bold.ttf", StringComparison.Ordinal);

            var css = new System.Text.StringBuilder();
            css.AppendLine("/* The card face and the full-card tooltip, exactly as the companion draws them.");
            css.AppendLine("   Generated from src/OriginsDeckTracker.Companion/src/styles.css by `mining tooltip`.");
            css.AppendLine("   Edit the companion stylesheet, not this file. See README.md in this folder. */");
            css.AppendLine();
            css.AppendLine(fontFace);
            css.AppendLine();
            css.AppendLine(root);
            css.AppendLine();
            css.AppendLine(block);
            css.AppendLine();

            error = null;
            return new TooltipKit {
                Css = css.ToString(),
                ExampleHtml = exampleHtml,
                Readme = readme,
                Font = font
            };
        }

        /// <summary>Writes the kit under <c>outRoot/tooltip</c>.</summary>
        public void WriteTo(string outRoot) {
            var folder = Path.Combine(outRoot, Folder);
            // Each file is replaced on its own, so a failure partway can leave a folder that mixes
            // new and old files.
            Directory.CreateDirectory(folder);
            AtomicTextFile.Write(Path.Combine(folder, CssFile), Css);
            AtomicTextFile.Write(Path.Combine(folder, ExampleFile), ExampleHtml);
            AtomicTextFile.Write(Path.Combine(folder, ReadmeFile), Readme);
            // With no font bytes the font file is not written, and one already in the folder from
            // an earlier run is left alone.
            if (Font is { Length: > 0 }) {
                File.WriteAllBytes(Path.Combine(folder, FontFile), Font);
            }
        }

        /// <summary>The first top-level block that starts with <paramref name="selector"/> and contains <paramref name="needle"/>.</summary>
        private static string BlockContaining(string text, string selector, string needle) {
            // Braces are counted without regard to comments or strings, so a brace inside either
            // would throw the depth off.
            var from = 0;
            while (true) {
                var at = text.IndexOf(selector, from, StringComparison.Ordinal);
                if (at < 0) return null;
                var open = text.IndexOf('{', at);
                if (open < 0) return null;
                var depth = 0;
                for (var i = open; i < text.Length; i++) {
                    if (text[i] == '{') depth++;
                    else if (text[i] == '}') {
                        depth--;
                        if (depth == 0) {
                            var candidate = text[at..(i + 1)];
                            // A block without the needle is passed over and the search resumes
                            // after its closing brace.
                            if (candidate.Contains(needle, StringComparison.Ordinal)) return candidate;
                            from = i + 1;
                            break;
                        }
                    }
                }
                // An opening brace that is never closed leaves the search where it was, and that
                // ends it with null.
                if (from <= at) return null;
            }
        }
    }
}
