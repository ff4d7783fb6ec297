/*
 * Immediate-mode GUI drawing helpers for the map. Every filled shape is the shared 1×1 white
 * texture stretched and tinted through GUI.color, and every line is that texture rotated about its
 * start point with GUI.matrix. Symbols are built from Line calls, usually a wider dark pass
 * followed by a narrower colour pass so they read on any background. Clipped lines first pass
 * through a Liang–Barsky clip, and circles and polylines are chains of clipped segments. Text gets
 * a four-copy halo, is clamped inside a bounds rectangle, and is ellipsized per line without
 * breaking colour markup; styles, GUIContent objects and the string builder are shared static
 * scratch that each call overwrites.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace FlightMap
{
    internal static class Draw
    {
        /// <summary>
        /// Created on the first read of White and kept afterwards; every fill and line samples it.
        /// </summary>
        private static Texture2D _white;
        /// <summary>
        /// Built lazily by Label and then mutated by Text and Measure, which set fontSize and
        /// alignment on each call, so no setting reliably carries over between calls.
        /// </summary>
        private static GUIStyle _label;
        /// <summary>
        /// Built from Label on first use, so it copies Label's rich-text setting and whatever font
        /// size Label held at that moment; WrappedHeight and WrappedText set the size again on each
        /// call.
        /// </summary>
        private static GUIStyle _wrapLabel;

        public static Texture2D White
        {
            get
            {
                // A destroyed Unity object compares equal to null, so this also rebuilds a texture
                // that Unity has destroyed.
                if (_white == null)
                {
                    // One RGBA pixel without mipmaps; Apply uploads the pixel, and tinting through
                    // GUI.color then turns white into any colour.
                    _white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                    _white.SetPixel(0, 0, Color.white);
                    _white.Apply();
                }
                return _white;
            }
        }

        public static GUIStyle Label
        {
            get
            {
                if (_label == null)
                {
                    // Copies the current skin's label so font and padding match the game. Rich
                    // text is on so color tags render, and wrapping is off so CalcSize returns a
                    // single-line width.
                    _label = new GUIStyle(GUI.skin.label)
                    {
                        fontSize = 13,
                        richText = true,
                        wordWrap = false
                    };
                    _label.normal.textColor = Color.white;
                }
                return _label;
            }
        }

        /// <summary>
        /// Tints the white texture, then restores GUI.color so the caller's colour is unaffected.
        /// </summary>
        public static void Rect(Rect rect, Color color)
        {
            var old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, White);
            GUI.color = old;
        }

        /// <summary>
        /// Four strips of the given thickness laid just inside the rectangle's edges; the corners
        /// are painted twice, which only shows with translucent colours.
        /// </summary>
        public static void Frame(Rect rect, Color color, float thickness = 1f)
        {
            Rect(new Rect(rect.x, rect.y, rect.width, thickness), color);
            Rect(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), color);
            Rect(new Rect(rect.x, rect.y, thickness, rect.height), color);
            Rect(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), color);
        }

        /// <summary>
        /// Draws a strip of the given width and of length len starting at a, rotated about a toward
        /// b. Example: a (0,0) and b (0,10) give an angle of 90 degrees, so the strip runs down the
        /// screen.
        /// </summary>
        public static void Line(Vector2 a, Vector2 b, Color color, float width)
        {
            var d = b - a;
            var len = d.magnitude;
            // Segments shorter than half a pixel are skipped, which also avoids an undefined angle
            // for coincident points.
            if (len < 0.5f) return;

            // GUI.matrix is saved before RotateAroundPivot changes it and restored afterwards;
            // without that, every later draw this frame would be rotated too.
            var matrix = GUI.matrix;
            var oldColor = GUI.color;
            GUI.color = color;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, a);
            // Starting width/2 above a centres the strip on the line.
            GUI.DrawTexture(new Rect(a.x, a.y - width / 2f, len, width), White);
            GUI.matrix = matrix;
            GUI.color = oldColor;
        }

        /// <summary>A segment clipped to a rectangle (Liang–Barsky).</summary>
        public static void ClippedLine(Vector2 a, Vector2 b, Rect clip, Color color, float width)
        {
            // Clip shortens a and b in place and returns false when no part of the segment lies
            // inside clip.
            if (Clip(ref a, ref b, clip)) Line(a, b, color, width);
        }

        /// <summary>A dashed segment, clipped to a rectangle.</summary>
        public static void DashedClippedLine(Vector2 a, Vector2 b, Rect clip, Color color, float width, float dash = 8f)
        {
            var length = Vector2.Distance(a, b);
            // Splits the segment into equal steps of at most dash pixels and draws every even
            // step, so dashes and gaps alternate. Example: 50 px with dash 8 gives 7 steps, with
            // dashes over steps 0, 2, 4 and 6, each about 7.1 px long. The cap of 400 steps
            // lengthens the dashes on very long segments, and a zero-length segment gives no
            // steps.
            var steps = Mathf.Min(400, Mathf.CeilToInt(length / dash));
            for (var i = 0; i < steps; i += 2)
            {
                var p = Vector2.Lerp(a, b, i / (float)steps);
                // Clamped to 1 so the last dash ends exactly at b when steps is odd.
                var q = Vector2.Lerp(a, b, Mathf.Min(1f, (i + 1) / (float)steps));
                ClippedLine(p, q, clip, color, width);
            }
        }

        /// <summary>
        /// A filled square with sides of 2×radius, not a round dot.
        /// </summary>
        public static void Dot(Vector2 center, float radius, Color color)
            => Rect(new Rect(center.x - radius, center.y - radius, radius * 2f, radius * 2f), color);

        /// <summary>
        /// Four strokes joining the points size pixels above, right of, below and left of c.
        /// </summary>
        public static void Diamond(Vector2 c, float size, Color color, float width = 2f)
        {
            Line(c + new Vector2(0f, -size), c + new Vector2(size, 0f), color, width);
            Line(c + new Vector2(size, 0f), c + new Vector2(0f, size), color, width);
            Line(c + new Vector2(0f, size), c + new Vector2(-size, 0f), color, width);
            Line(c + new Vector2(-size, 0f), c + new Vector2(0f, -size), color, width);
        }

        /// <summary>A top-down aircraft silhouette pointing along a compass heading.</summary>
        public static void Aircraft(Vector2 c, float headingDegrees, float size, Color color)
        {
            // Compass heading to screen: 0 degrees points up because screen y grows downward, and
            // 90 points right. The second vector is fwd turned a quarter turn and spans the wings.
            var rad = headingDegrees * Mathf.Deg2Rad;
            var fwd = new Vector2(Mathf.Sin(rad), -Mathf.Cos(rad));
            var left = new Vector2(-fwd.y, fwd.x);
            var nose = c + fwd * size;
            var tail = c - fwd * size * 0.7f;
            var wingL = c + left * size * 0.8f;
            var wingR = c - left * size * 0.8f;
            var tailL = tail + left * size * 0.35f;
            var tailR = tail - left * size * 0.35f;

            // The black, wider strokes go first and the coloured, narrower strokes over them,
            // which leaves a dark edge about one pixel wide.
            Line(tail, nose, Color.black, 5f);
            Line(wingR, wingL, Color.black, 5f);
            Line(tailR, tailL, Color.black, 4f);
            Line(tail, nose, color, 3f);
            Line(wingR, wingL, color, 3f);
            Line(tailR, tailL, color, 2f);
        }

        /// <summary>An outlined chevron with a notched base — a nose-up
        /// "current position" arrow.</summary>
        public static void Chevron(Vector2 c, float headingDegrees, float size, Color color)
        {
            var rad = headingDegrees * Mathf.Deg2Rad;
            var fwd = new Vector2(Mathf.Sin(rad), -Mathf.Cos(rad));
            var left = new Vector2(-fwd.y, fwd.x);
            var nose = c + fwd * size;
            // Both wing tips sit 0.7 size behind the centre and 0.75 size to either side; the
            // notch point, 0.25 size behind the centre, cuts in the base.
            var wingL = c - fwd * size * 0.7f - left * size * 0.75f;
            var wingR = c - fwd * size * 0.7f + left * size * 0.75f;
            var notch = c - fwd * size * 0.25f;
            var outline = new Color(0f, 0f, 0f, 0.85f);

            // Outline pass first, colour pass second, as in Aircraft.
            Line(wingL, nose, outline, 4f);
            Line(wingR, nose, outline, 4f);
            Line(wingL, notch, outline, 4f);
            Line(wingR, notch, outline, 4f);
            Line(wingL, nose, color, 2f);
            Line(wingR, nose, color, 2f);
            Line(wingL, notch, color, 2f);
            Line(wingR, notch, color, 2f);
        }

        /// <summary>A rotorcraft — a rotor disc with a heading line.</summary>
        public static void Helicopter(Vector2 c, float headingDegrees, float size, Color color)
        {
            var rad = headingDegrees * Mathf.Deg2Rad;
            var fwd = new Vector2(Mathf.Sin(rad), -Mathf.Cos(rad));
            var outline = new Color(0f, 0f, 0f, 0.85f);
            // A clip rectangle far larger than any screen, so Circle is effectively unclipped
            // here.
            var clip = new Rect(-100000f, -100000f, 200000f, 200000f);
            // The rotor disc radius is three quarters of size. The heading line runs from 0.2 size
            // behind the centre to 1.15 size ahead, reaching past the disc.
            var disc = size * 0.75f;

            Circle(c, disc, clip, outline, 4f);
            Line(c - fwd * size * 0.2f, c + fwd * size * 1.15f, outline, 4f);
            Circle(c, disc, clip, color, 2f);
            Line(c - fwd * size * 0.2f, c + fwd * size * 1.15f, color, 2f);
        }

        /// <summary>A balloon: an outlined ring with a dot at its centre.</summary>
        public static void Balloon(Vector2 c, float size, Color color)
        {
            // Same oversized clip as Helicopter; the ring has radius size, and a 1.5 px square
            // marks the centre.
            var clip = new Rect(-100000f, -100000f, 200000f, 200000f);
            Circle(c, size, clip, new Color(0f, 0f, 0f, 0.85f), 4f);
            Circle(c, size, clip, color, 2f);
            Dot(c, 1.5f, color);
        }

        /// <summary>A dashed circle, clipped to a rectangle, so it never draws past
        /// the viewport however large.</summary>
        public static void DashedCircle(Vector2 center, float radius, Rect clip, Color color, float width = 2f)
        {
            // The segment count is always even, grows with radius and is clamped to 16..96. Only
            // even-indexed segments are drawn, so dashes cover half the circumference. Example:
            // radius 100 gives ceil(25)×2 = 50 segments and 25 dashes.
            var segments = Mathf.Clamp(Mathf.CeilToInt(radius * 0.25f) * 2, 16, 96);
            for (var i = 0; i < segments; i += 2)
            {
                var a0 = i * Mathf.PI * 2f / segments;
                var a1 = (i + 1) * Mathf.PI * 2f / segments;
                ClippedLine(
                    center + new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * radius,
                    center + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * radius,
                    clip, color, width);
            }
        }

        /// <summary>An eye: an almond outline with a vertical pupil, drawn as an
        /// outline pass under the colour pass.</summary>
        public static void Eye(Vector2 c, float size, Color color, Color outline)
        {
            for (var pass = 0; pass < 2; pass++)
            {
                // Pass 0 draws the outline colour thick, and pass 1 draws the main colour thin on
                // top.
                var col = pass == 0 ? outline : color;
                var thickness = pass == 0 ? 4f : 2f;
                // almond outline: two arcs meeting at the corners
                var prevUp = c + new Vector2(-size, 0f);
                var prevDown = prevUp;
                for (var i = 1; i <= 8; i++)
                {
                    var t = i / 8f;
                    var x = Mathf.Lerp(-size, size, t);
                    // The sine bulge is zero at both ends and 0.55 size in the middle, so the
                    // upper and lower arcs meet at the corners, ±size from c.
                    var bulge = Mathf.Sin(t * Mathf.PI) * size * 0.55f;
                    var up = c + new Vector2(x, -bulge);
                    var down = c + new Vector2(x, bulge);
                    Line(prevUp, up, col, thickness);
                    Line(prevDown, down, col, thickness);
                    prevUp = up;
                    prevDown = down;
                }
                // pupil
                Line(c + new Vector2(0f, -size * 0.42f), c + new Vector2(0f, size * 0.42f), col, pass == 0 ? 5f : 3f);
            }
        }

        /// <summary>An outlined X marker.</summary>
        public static void Cross(Vector2 c, float size, Color color, Color outline)
        {
            Line(c + new Vector2(-size, -size), c + new Vector2(size, size), outline, 4.5f);
            Line(c + new Vector2(-size, size), c + new Vector2(size, -size), outline, 4.5f);
            Line(c + new Vector2(-size, -size), c + new Vector2(size, size), color, 2.5f);
            Line(c + new Vector2(-size, size), c + new Vector2(size, -size), color, 2.5f);
        }

        /// <summary>A polyline, clipped to a rectangle.</summary>
        public static void ClippedPolyline(List<Vector2> points, Rect clip, Color color, float width)
        {
            // Fewer than two points draws nothing; each consecutive pair of points is clipped
            // separately.
            for (var i = 1; i < points.Count; i++)
                ClippedLine(points[i - 1], points[i], clip, color, width);
        }

        /// <summary>A circle, clipped to a rectangle.</summary>
        public static void Circle(Vector2 center, float radius, Rect clip, Color color, float width = 2f)
        {
            // The chord count grows with radius and is clamped to 12..64; radius 50 gives 30
            // chords. The last chord ends at angle 2π, back at the starting point, which closes
            // the ring.
            var segments = Mathf.Clamp(Mathf.CeilToInt(radius * 0.6f), 12, 64);
            var prev = center + new Vector2(radius, 0f);
            for (var i = 1; i <= segments; i++)
            {
                var a = i * Mathf.PI * 2f / segments;
                var next = center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius;
                ClippedLine(prev, next, clip, color, width);
                prev = next;
            }
        }

        /// <summary>
        /// Matches opening and closing color tags, so the halo copies can be drawn without the
        /// markup's colours.
        /// </summary>
        private static readonly Regex ColorTags =
            new Regex("</?color[^>]*>", RegexOptions.Compiled);
        /// <summary>
        /// One-pixel offsets in the four axis directions; a dark copy of the text at each offset
        /// forms the halo.
        /// </summary>
        private static readonly Vector2[] HaloOffsets = {
            new Vector2(-1f, 0f), new Vector2(1f, 0f), new Vector2(0f, -1f), new Vector2(0f, 1f)
        };
        /// <summary>
        /// These GUIContent instances are reused instead of allocated per label. Measure also
        /// writes to TextContent, so its text holds only until the next Measure or Text call.
        /// </summary>
        private static readonly GUIContent TextContent = new GUIContent();
        private static readonly GUIContent HaloContent = new GUIContent();
        private static readonly GUIContent WrapContent = new GUIContent();

        /// <summary>
        /// Places the text so position is the chosen anchor point of its box, shortens it when too
        /// wide for the available width, keeps the box inside bounds (the screen by default), then
        /// draws the halo and the text.
        /// </summary>
        public static void Text(Vector2 position, string text, Color color, int fontSize = 13,
            TextAnchor anchor = TextAnchor.UpperLeft, Color? halo = null,
            Rect? bounds = null, float maxWidth = 0f)
        {
            var clip = bounds ?? ScreenBounds;
            // The available width is maxWidth when positive, capped at the clip width; otherwise
            // it is the whole clip width.
            var max = maxWidth > 0f ? Mathf.Min(maxWidth, clip.width) : clip.width;
            var style = Label;
            style.fontSize = fontSize;
            style.alignment = anchor;
            TextContent.text = text;
            var size = style.CalcSize(TextContent);
            if (size.x > max)
            {
                // Ellipsize oversized lines
                text = Fit(text, fontSize, max);
                // Fit measures through the same shared style and TextContent, so the size and the
                // shortened text are set again before re-measuring.
                style.fontSize = fontSize;
                TextContent.text = text;
                size = style.CalcSize(TextContent);
            }

            var rect = new Rect(position.x, position.y, size.x, size.y);
            // Horizontal anchor: a centre anchor shifts the box left by half its width, a right
            // anchor by the full width. Example: width 80 at x 200 with UpperCenter starts at x
            // 160.
            if (anchor == TextAnchor.UpperCenter || anchor == TextAnchor.MiddleCenter || anchor == TextAnchor.LowerCenter)
                rect.x -= size.x / 2f;
            else if (anchor == TextAnchor.UpperRight || anchor == TextAnchor.MiddleRight || anchor == TextAnchor.LowerRight)
                rect.x -= size.x;
            // The vertical anchor works the same way on the height.
            if (anchor == TextAnchor.MiddleLeft || anchor == TextAnchor.MiddleCenter || anchor == TextAnchor.MiddleRight)
                rect.y -= size.y / 2f;
            else if (anchor == TextAnchor.LowerLeft || anchor == TextAnchor.LowerCenter || anchor == TextAnchor.LowerRight)
                rect.y -= size.y;

            // keep labels inside the clip
            rect.x = Mathf.Clamp(rect.x, clip.xMin + 1f, Mathf.Max(clip.xMin + 1f, clip.xMax - rect.width - 1f));
            // The Max keeps the clamp range valid when the box is wider or taller than the clip;
            // the box is then pinned one pixel inside the left or top edge.
            rect.y = Mathf.Clamp(rect.y, clip.yMin + 1f, Mathf.Max(clip.yMin + 1f, clip.yMax - rect.height - 1f));

            // The shared style's colour is restored at the end, so later users see it unchanged.
            var oldColor = style.normal.textColor;
            style.normal.textColor = halo ?? new Color(0f, 0f, 0f, 0.85f);
            var plain = TextContent;
            // Rich text would recolour the halo copies. When color tags are present, the halo uses
            // a stripped copy held in HaloContent; other tags stay.
            if (text != null && text.IndexOf("<color", System.StringComparison.Ordinal) >= 0)
            {
                plain = HaloContent;
                plain.text = ColorTags.Replace(text, "");
            }
            foreach (var o in HaloOffsets)
                GUI.Label(new Rect(rect.position + o, rect.size), plain, style);

            style.normal.textColor = color;
            // Drawn last so the coloured text sits over the four halo copies.
            GUI.Label(rect, TextContent, style);
            style.normal.textColor = oldColor;
        }

        /// <summary>Screen extent for on-screen text, inset by a thin frame so labels
        /// stay off the screen edge.</summary>
        public static Rect ScreenBounds
            => new Rect(4f, 4f, Mathf.Max(8f, Screen.width - 8f), Mathf.Max(8f, Screen.height - 8f));

        /// <summary>
        /// The word-wrapping variant of Label, used only by WrappedHeight and WrappedText with
        /// their own content object.
        /// </summary>
        private static GUIStyle WrapLabel
        {
            get
            {
                if (_wrapLabel == null)
                {
                    _wrapLabel = new GUIStyle(Label)
                    {
                        wordWrap = true,
                        alignment = TextAnchor.UpperLeft
                    };
                    _wrapLabel.normal.textColor = Color.white;
                }
                return _wrapLabel;
            }
        }

        /// <summary>
        /// Returns the single-line size at the given font size, overwriting Label's fontSize and
        /// TextContent's text.
        /// </summary>
        public static Vector2 Measure(string text, int fontSize = 13)
        {
            var style = Label;
            style.fontSize = fontSize;
            TextContent.text = text;
            return style.CalcSize(TextContent);
        }

        /// <summary>
        /// Ellipsizes any line whose width exceeds maxWidth. Colour markup survives
        /// the cut: tags along the way are kept and any still open are closed after
        /// the ellipsis, so a highlight never leaks past it. Cheap on the common
        /// case (no overflow): one measure of the whole text.
        /// </summary>
        public static string Fit(string text, int fontSize, float maxWidth)
        {
            // Returns the input unchanged for null or empty text, a non-positive width, or text
            // that already fits, so the common case costs one measurement.
            if (string.IsNullOrEmpty(text) || maxWidth <= 0f || Measure(text, fontSize).x <= maxWidth)
                return text;
            // Each newline-separated line is measured and shortened on its own; lines that fit are
            // kept as they are.
            var lines = text.Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                if (Measure(lines[i], fontSize).x > maxWidth)
                    lines[i] = EllipsizeLine(lines[i], fontSize, maxWidth);
            }
            return string.Join("\n", lines);
        }

        // Widest cut (visible glyphs, before the ellipsis) of this line within maxWidth.
        // The cut point is found on visible glyphs but slices the raw line, so an
        // unclosed tag is closed after the ellipsis.
        private static string EllipsizeLine(string line, int fontSize, float maxWidth)
        {
            // Counts the visible glyphs, treating each tag as zero width.
            int total = 0;
            for (int i = 0; i < line.Length; i++)
            {
                i = SkipTag(line, i, out var tag);
                if (!tag) total++;
            }
            // Binary search for the largest glyph count whose truncated form fits; rounding mid up
            // keeps lo moving. Example: 20 glyphs of which 12 fit. Starting at lo 0 and hi 19, mid
            // 10 fits so lo becomes 10, mid 15 fails so hi becomes 14, mid 12 fits, and mid 13
            // fails, giving 12. When nothing fits, the result is just the tags and the ellipsis.
            int lo = 0, hi = total - 1; // predicate monotone
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (Measure(Truncate(line, mid), fontSize).x <= maxWidth) lo = mid;
                else hi = mid - 1;
            }
            return Truncate(line, lo);
        }

        // Index of the '>' ending the tag that starts at i, else i itself.
        private static int SkipTag(string s, int i, out bool isTag)
        {
            isTag = false;
            // A '<' counts as a tag only when a '>' follows within 40 characters; otherwise it is
            // an ordinary glyph.
            if (s[i] != '<') return i;
            int gt = s.IndexOf('>', i);
            if (gt < 0 || gt - i > 40) return i;
            isTag = true;
            // Returning the index of the '>' lets the caller's loop increment step past the whole
            // tag.
            return gt;
        }

        // First visibleChars glyphs of the raw line with every tag met along the way,
        // an ellipsis, then closing tags for those still open.
        private static string Truncate(string line, int visibleChars)
        {
            // The shared Builder and OpenTags are cleared here and reused on every call.
            var sb = Builder;
            sb.Length = 0;
            OpenTags.Clear();
            // Tags are copied before the glyph-count check, so a closing tag right after the last
            // kept glyph is still copied and popped. Example: "<color=#B03020>Engine fire</color>"
            // cut to 4 glyphs gives "<color=#B03020>Engi…</color>".
            int shown = 0;
            for (int i = 0; i < line.Length; i++)
            {
                var end = SkipTag(line, i, out var tag);
                if (tag)
                {
                    var inner = line.Substring(i + 1, end - i - 1);
                    if (inner.StartsWith("/", System.StringComparison.Ordinal))
                    {
                        // A closing tag pops the most recently opened tag, whatever its name; a
                        // closing tag with nothing open is ignored.
                        if (OpenTags.Count > 0) OpenTags.RemoveAt(OpenTags.Count - 1);
                    }
                    else
                    {
                        // "color" from "<color=#B03020>"
                        var attrAt = inner.IndexOf('=');
                        OpenTags.Add(attrAt >= 0 ? inner.Substring(0, attrAt) : inner);
                    }
                    sb.Append(line, i, end - i + 1);
                    i = end;
                    continue;
                }
                if (shown >= visibleChars) break;
                sb.Append(line[i]);
                shown++;
            }
            sb.Append('…');
            // Open tags are closed innermost first, so the nesting stays valid.
            for (int k = OpenTags.Count - 1; k >= 0; k--)
                sb.Append("</").Append(OpenTags[k]).Append('>');
            return sb.ToString();
        }

        public static float WrappedHeight(string text, int fontSize, float width)
        {
            var style = WrapLabel;
            style.fontSize = fontSize;
            WrapContent.text = text;
            // The width is floored at 20 before measuring.
            return style.CalcHeight(WrapContent, Mathf.Max(20f, width));
        }

        public static void WrappedText(Rect rect, string text, Color color, int fontSize = 13,
            Color? halo = null)
        {
            var style = WrapLabel;
            style.fontSize = fontSize;
            WrapContent.text = text;
            // The height passed in rect is replaced by the wrapped text's measured height at
            // rect.width.
            rect.height = style.CalcHeight(WrapContent, rect.width);
            var oldColor = style.normal.textColor;
            style.normal.textColor = halo ?? new Color(0f, 0f, 0f, 0.85f);
            var plain = WrapContent;
            // The same stripping as in Text, so the halo copies keep the halo colour.
            if (text != null && text.IndexOf("<color", System.StringComparison.Ordinal) >= 0)
            {
                plain = HaloContent;
                plain.text = ColorTags.Replace(text, "");
            }
            foreach (var o in HaloOffsets)
                GUI.Label(new Rect(rect.position + o, rect.size), plain, style);
            style.normal.textColor = color;
            GUI.Label(rect, WrapContent, style);
            style.normal.textColor = oldColor;
        }

        /// <summary>
        /// Liang–Barsky: each point of the segment is a + d·t for t in 0..1, and each side of the
        /// rectangle narrows that range; a and b become the ends of what remains. Example: (-10,5)
        /// to (10,5) against a 20 px square at the origin moves a to (0,5) and leaves b unchanged.
        /// </summary>
        private static bool Clip(ref Vector2 a, ref Vector2 b, Rect r)
        {
            float t0 = 0f, t1 = 1f;
            var d = b - a;
            if (!ClipEdge(-d.x, a.x - r.xMin, ref t0, ref t1)) return false;
            if (!ClipEdge(d.x, r.xMax - a.x, ref t0, ref t1)) return false;
            if (!ClipEdge(-d.y, a.y - r.yMin, ref t0, ref t1)) return false;
            if (!ClipEdge(d.y, r.yMax - a.y, ref t0, ref t1)) return false;

            var pa = a + d * t0;
            var pb = a + d * t1;
            a = pa;
            b = pb;
            return true;
        }

        /// <summary>
        /// p is the segment's rate toward the outside of one side, and q is the start point's
        /// distance inside that side. A parallel segment is kept only when its start is inside. For
        /// p &lt; 0 the segment enters, so t can raise t0; for p &gt; 0 it leaves, so t can lower
        /// t1. An empty range returns false.
        /// </summary>
        private static bool ClipEdge(float p, float q, ref float t0, ref float t1)
        {
            if (Mathf.Approximately(p, 0f)) return q >= 0f;
            var t = q / p;
            if (p < 0f)
            {
                if (t > t1) return false;
                if (t > t0) t0 = t;
            }
            else
            {
                if (t < t0) return false;
                if (t < t1) t1 = t;
            }
            return true;
        }

        /// <summary>
        /// Scratch space for Truncate, cleared at the start of each call.
        /// </summary>
        private static readonly StringBuilder Builder = new StringBuilder();
        private static readonly List<string> OpenTags = new List<string>();
    }
}
