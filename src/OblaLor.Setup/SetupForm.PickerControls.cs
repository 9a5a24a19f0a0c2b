/*
 * Paints the installer page's custom controls: a checklist with per-row spinners and ticks, cards
 * with rotated tiles, a glyph button, fading wrapped text, pill buttons and a dropdown's selection
 * state. Each control turns on user painting with double buffering. Each takes a scale from
 * DeviceDpi over 96, lays out in 96-dpi units and multiplies by that scale when drawing. Controls
 * that implement IFades hold a Fade value whose setter repaints, and their OnPaint ends by drawing
 * a veil over the whole client area with it. Rendered bitmaps such as glyphs, tile art and shadows
 * are kept in fields after first use and reused on later paints.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using static System.Drawing.Color;
using static System.Windows.Forms.FlatStyle;
using static OblaLor.Setup.AppFonts;
using static OblaLor.Setup.SetupForm.ButtonKind;

namespace OblaLor.Setup;

sealed partial class SetupForm : Form
{
    #region Checklist

    /// <summary>
    /// A checklist whose rows each carry a mark that spins while the row is being checked and
    /// animates into a tick once it is done.
    /// </summary>
    sealed partial class CheckList : Control, IFades
    {
        /// <summary>
        /// Rows sit on a 41-unit pitch at 96 dpi, and every position is computed in those units and
        /// then multiplied by scale. At 144 dpi, row 2's label box starts at (1 + 82 + 9) × 1.5 =
        /// 138 px.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            float scale = DeviceDpi / 96f;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.Clear(White);

            // A hairline every 41 px, one above each row and one closing the list.
            int line = Math.Max(1, (int)Math.Round(scale));
            // The hairline is at least one pixel and rounds with scale: 1 px at 125%, 2 px at
            // 150%. Math.Min pins the closing line at Height - line. With three rows at 96 dpi and
            // a Height of 123, the last line lands at 122 and stays visible instead of falling off
            // the bottom.
            using (SolidBrush brush = new(Hairline))
                for (int i = 0; i <= _rows.Length; i++)
                    graphics.FillRectangle(brush, 0, Math.Min((int)Math.Round(i * 41 * scale), Height - line), Width, line);

            // With animations off, now becomes double.MaxValue, so each done row's since is
            // enormous rather than a real elapsed time, and spinners are drawn frozen at angle
            // zero.
            bool animating = AnimationsOn();
            double now = animating ? _clock.Elapsed.TotalSeconds : double.MaxValue;
            for (int i = 0; i < _rows.Length; i++)
            {
                Row row = _rows[i];
                // y stays in 96-dpi units; the extra 1 puts each row's content just below the
                // hairline above it.
                float y = 1 + i * 41;
                DrawLine(graphics, row.Label, _labelFont, Ink, 0, (y + 9) * scale, 22 * scale, DeviceDpi);
                // An empty Value, which is the Row default, draws nothing. Otherwise the value is
                // right-aligned to end 32 units from the edge, leaving room for the mark.
                if (row.Value.Length > 0)
                    DrawLine(graphics, row.Value, _valueFont, Tertiary,
                             Width - 32 * scale - Measure(row.Value, _valueFont), (y + 9) * scale, 22 * scale, DeviceDpi);
                // The mark's origin is 20 units in from the right, and DrawSpinner offsets its
                // 18-unit circle by one unit, so the spinner spans from 19 to 1 unit inside the
                // edge.
                PointF mark = new(Width - 20 * scale, (y + 10) * scale);
                switch (row.State)
                {
                    case State.Waiting: DrawCheck(graphics, mark, scale, 0, 0); break;
                    // The angle is the fraction of the current spin cycle times 360: an elapsed
                    // time of 1.25 spin periods leaves 0.25, which gives 90 degrees.
                    case State.Checking: DrawSpinner(graphics, mark, scale, animating ? (float)(_clock.Elapsed.TotalSeconds / SpinSeconds % 1 * 360) : 0); break;
                    case State.Done:
                        // since counts from the moment the row was marked done, on the same clock.
                        // The dot and the tick each get their own eased progress, and the tick
                        // starts TickDelay later.
                        double since = now - row.DoneAt;
                        DrawCheck(graphics, mark, scale, EaseOut(Progress(since, 0, DotSeconds)), EaseOut(Progress(since, TickDelay, TickSeconds)));
                        break;
                    // An undefined State value throws instead of silently painting no mark.
                    default: throw new InvalidEnumArgumentException(nameof(row.State), (int)row.State, typeof(State));
                }
            }
            // The veil is drawn last so it lies over the hairlines, text and marks alike.
            PaintVeil(graphics, ClientRectangle, _fade);
        }

        /// <summary>
        /// One turn value rotates both the gradient and the arc's start, so the colour ramp travels
        /// with the spinning gap. GDI+ measures angles clockwise from the positive x-axis, so the
        /// arc starts at the top when turn is zero. It sweeps 270 degrees, leaving a quarter of the
        /// circle open. The brush rectangle is one pixel larger than the circle on every side.
        /// </summary>
        static void DrawSpinner(Graphics graphics, PointF origin, float scale, float turn)
        {
            RectangleF circle = new(origin.X + scale, origin.Y + scale, 18 * scale, 18 * scale);
            using LinearGradientBrush brush = new(RectangleF.Inflate(circle, 1, 1), Orange, Amber, turn);
            using Pen pen = new(brush, 2 * scale) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            graphics.DrawArc(pen, circle, turn - 90, 270);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is released only on explicit disposal; during finalization managed members
            // are left alone.
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Mutable per-row state read by OnPaint. State defaults to Waiting, the first member.
        /// DoneAt is a time in seconds on the checklist's clock and is subtracted from that clock's
        /// elapsed time to drive the tick animation.
        /// </summary>
        sealed class Row(string label)
        {
            public string Label { get; } = label;
            public string Value { get; set; } = "";
            public State State { get; set; }
            public double DoneAt { get; set; }
        }

        enum State { Waiting, Checking, Done }
    }

    /// One vector asset: its resource, view box, placement box and rotation.
    sealed record Artwork(string Resource, RectangleF ViewBox, RectangleF Box, float Turn);

    /// One lattice tile: its artwork and where it sits (card-local centre and rotation in degrees).
    sealed record Tile(Artwork Art, PointF Centre, float Turn);


    /// <summary>
    /// A flat window control that paints a vector glyph and highlights on hover.
    /// </summary>
    sealed class GlyphButton : Control
    {
        readonly string _path;
        readonly PointF _offset;
        readonly Action _click;
        /// <summary>
        /// Holds the rendered glyph between paints and is replaced whenever the paint width
        /// changes.
        /// </summary>
        Bitmap? _glyph;
        bool _hover;
        new int DeviceDpi => Net48.Dpi(this);

        /// <summary>
        /// TabStop is false, so the button is not reached by tabbing; accessibility still reports
        /// it as a push button under the given name.
        /// </summary>
        public GlyphButton(string name, string path, PointF offset, Action click)
        {
            _path = path;
            _offset = offset;
            _click = click;
            AccessibleName = name;
            AccessibleRole = AccessibleRole.PushButton;
            BackColor = White;
            TabStop = false;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            float scale = DeviceDpi / 96f;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.Clear(White);
            // The hover wash fills the whole control with 4-unit rounded corners before the glyph
            // is drawn on top.
            if (_hover)
                FillRounded(graphics, new RectangleF(0, 0, Width, Height), 4 * scale, HoverWash);
            // The glyph sits 4 units in from each edge: at 150% the inset is 6 px, so a 36 px wide
            // button gets a 24 px wide glyph.
            int inset = (int)Math.Round(4 * scale);
            // Re-render the glyph here, at the painted size, whenever that size changes.
            if (_glyph?.Width != Width - 2 * inset)
            {
                // On first paint _glyph is null, and a null width compares unequal to any int, so
                // the glyph is rendered then. After that only a width change re-renders, and the
                // old bitmap is disposed first.
                _glyph?.Dispose();
                _glyph = RenderGlyph(_path, _offset, "#1a1a1a", Width - 2 * inset, 20);
            }
            // Drawn at the bitmap's own pixel size, so it is not resampled.
            graphics.DrawImage(_glyph!, inset, inset, _glyph!.Width, _glyph.Height);
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
        /// <summary>
        /// _click runs after the base Click handlers.
        /// </summary>
        protected override void OnClick(EventArgs e) { base.OnClick(e); _click(); }
    }

    /// <summary>
    /// Wrapped body text that paints under the fade veil like the page's other controls.
    /// </summary>
    sealed class TextBlock : Control, IFades
    {
        readonly float _lineHeight;
        float _fade = 1;
        new int DeviceDpi => Net48.Dpi(this);

        /// <summary>
        /// Hidden from designer serialization so the fade level is not written into generated
        /// layout code. The setter repaints on every change.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public float Fade { get => _fade; set { _fade = value; Invalidate(); } }

        public TextBlock(string text, Font font, Color color, float lineHeight)
        {
            Text = text;
            Font = font;
            ForeColor = color;
            BackColor = White;
            TabStop = false;
            _lineHeight = lineHeight;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// Returns a height in 96-dpi units, since OnPaint places lines at this same _lineHeight
        /// times scale. Four wrapped lines at a 22-unit line height give 88, which is 132 px at
        /// 150%.
        /// </summary>
        public float HeightFor(int width) => Wrap(Text, Font, width).Count * _lineHeight;

        /// <summary>
        /// Changed text changes the wrapping, so the block repaints.
        /// </summary>
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            float scale = DeviceDpi / 96f;
            // Text is rewrapped at the current width on every paint; nothing is cached.
            List<string> lines = Wrap(Text, Font, Width);
            for (int i = 0; i < lines.Count; i++)
                DrawLine(e.Graphics, lines[i], Font, ForeColor, 0, i * _lineHeight * scale, _lineHeight * scale, DeviceDpi);
            PaintVeil(e.Graphics, ClientRectangle, _fade);
        }
    }

    /// <summary>A card: a lattice of tiles beside a title and body.</summary>
    sealed class Card : Control
    {
        /// <summary>
        /// Layout constants are in 96-dpi units. TextInset puts text 32 units past the tile column,
        /// and TextWidth subtracts Column + 48, so text ends 16 units from the right edge, the same
        /// as Edge.
        /// </summary>
        const float Edge = 16, TileSize = 49, Column = 89.69f, TextInset = Column + 32, LineHeight = 22, TitleGap = 4;
        readonly Tile[] _tiles;
        readonly float _columnHeight;
        readonly string _body;
        readonly Font _titleFont = Bold(14), _bodyFont = Regular(14);
        /// <summary>
        /// Holds one bitmap per tile, indexed like _tiles and rendered on first paint. _shadow and
        /// _bodyLines are likewise filled on first use.
        /// </summary>
        readonly Bitmap?[] _icons;
        (Bitmap Shadow, int Margin)? _shadow;
        (int Width, List<string> Lines)? _bodyLines;
        new int DeviceDpi => Net48.Dpi(this);

        public Card(Tile[] tiles, string title, string body)
        {
            _tiles = tiles;
            _icons = new Bitmap?[tiles.Length];
            // Finds the lowest point any tile reaches. A square rotated by θ has a bounding
            // half-height of half its side times |cos θ| + |sin θ|. A tile at 45 degrees centred
            // at y 30 reaches 30 + 24.5 × 1.414 ≈ 64.6, while an unrotated one there reaches 54.5.
            // Max throws on an empty tile array.
            _columnHeight = tiles.Max(tile => { float radians = tile.Turn * MathF.PI / 180; return tile.Centre.Y + TileSize / 2 * (MathF.Abs(MathF.Cos(radians)) + MathF.Abs(MathF.Sin(radians))); });
            _body = body;
            Text = title;
            AccessibleName = title;
            AccessibleDescription = body;
            BackColor = White;
            TabStop = false;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        float Scale96 => DeviceDpi / 96f;
        /// <summary>
        /// At 96 dpi, a 400 px card leaves 400 - round(137.69) = 262 px for text.
        /// </summary>
        int TextWidth(int width) => width - (int)Math.Round((Column + 48) * Scale96);

        /// <summary>
        /// The body wrap is cached together with the width it was computed for, and redone only
        /// when that width changes. A null cache fails the pattern, so the first call fills it.
        /// </summary>
        List<string> BodyLines(int width)
        {
            int usable = TextWidth(width);
            if (_bodyLines is not (int cached, List<string> lines) || cached != usable)
                _bodyLines = (usable, Wrap(_body, _bodyFont, usable));
            return _bodyLines.Value.Lines;
        }

        /// <summary>
        /// Adds title lines and body lines at 22 units each, plus the 4-unit title gap: two title
        /// lines and three body lines give 5 × 22 + 4 = 114.
        /// </summary>
        float TextHeight(int width) => (Wrap(Text, _titleFont, TextWidth(width)).Count + BodyLines(width).Count) * LineHeight + TitleGap;

        /// <summary>
        /// Adds Edge top and bottom to the taller of the tile column and the text: a column of 100
        /// and text of 114 need 32 + 114 = 146 units.
        /// </summary>
        public float HeightFor(int width) => Edge * 2 + Math.Max(_columnHeight, TextHeight(width));

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            float scale = Scale96;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.Clear(White);
            FillRounded(graphics, new RectangleF(0, 0, Width, Height), Edge * scale, CardFill, Hairline, 0.5f * scale);

            // y0 centres the tile column against the text when the text is taller; when the column
            // is taller it starts at Edge.
            float y0 = Edge + (Math.Max(_columnHeight, TextHeight(Width)) - _columnHeight) / 2;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // Each tile in turn: its shadow, a white rounded square, then its artwork.
            RectangleF square = new(-TileSize * scale / 2, -TileSize * scale / 2, TileSize * scale, TileSize * scale);
            // The shadow bitmap is built once, at the first paint's scale, and reused for every
            // tile. margin is how far it extends past the tile on each side, which is why it is
            // drawn offset by -margin.
            var (shadow, margin) = _shadow ?? (_shadow = ShadowBitmap(TileSize * scale, 8 * scale, (2 * scale, 4 * scale, 0.14f), (0, 2 * scale, 0.12f))).Value;
            for (int i = 0; i < _tiles.Length; i++)
            {
                (Artwork artwork, PointF centre, float turn) = _tiles[i];
                GraphicsState state = graphics.Save();
                // The origin moves to the tile's centre, so square, which is centred on the
                // origin, lands there. Save and Restore keep one tile's transform from leaking
                // into the next.
                graphics.TranslateTransform((Edge + centre.X) * scale, (y0 + centre.Y) * scale);
                graphics.RotateTransform(-turn);
                graphics.DrawImage(shadow, square.X - margin, square.Y - margin, shadow.Width, shadow.Height);
                FillRounded(graphics, square, 8 * scale, White, Hairline, 0.5f * scale);
                // After this line the net rotation is -turn + turn - artwork.Turn = -artwork.Turn,
                // so the artwork's angle depends only on the asset, not on its tile's turn.
                graphics.RotateTransform(turn - artwork.Turn);
                RectangleF target = new(artwork.Box.X * scale, artwork.Box.Y * scale, artwork.Box.Width * scale, artwork.Box.Height * scale);
                // Rendered at the ceiling of the scaled box, so the bitmap is never smaller than
                // where it is drawn, and then fitted into target with bicubic interpolation.
                Bitmap bitmap = _icons[i] ??= RenderSvg(artwork.Resource, artwork.ViewBox, (int)Math.Ceiling(target.Width), (int)Math.Ceiling(target.Height));
                graphics.DrawImage(bitmap, target);
                graphics.Restore(state);
            }

            // The text block is centred against the tile column the same way: with a column of 120
            // and text of 114 it starts at 16 + 3 = 19 units.
            float x = TextInset * scale, y = (Edge + (Math.Max(_columnHeight, TextHeight(Width)) - TextHeight(Width)) / 2) * scale;
            foreach (string line in Wrap(Text, _titleFont, TextWidth(Width)))
            {
                DrawLine(graphics, line, _titleFont, Ink, x, y, LineHeight * scale, DeviceDpi);
                y += LineHeight * scale;
            }
            // The gap is added once, between the last title line and the first body line.
            y += TitleGap * scale;
            foreach (string line in BodyLines(Width))
            {
                DrawLine(graphics, line, _bodyFont, Muted, x, y, LineHeight * scale, DeviceDpi);
                y += LineHeight * scale;
            }
        }
    }

    /// <summary>
    /// A flat button with its own hover, keyboard-focus and disabled paint, in a default and a
    /// primary kind.
    /// </summary>
    sealed class PillButton : Button, IFades
    {
        /// <summary>
        /// The face is inset by Ring on every side, leaving that margin for the focus ring drawn
        /// around it.
        /// </summary>
        public const float Ring = 2;

        readonly ButtonKind _kind;
        bool _hover;
        float _fade = 1;
        new int DeviceDpi => Net48.Dpi(this);

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public float Fade { get => _fade; set { _fade = value; Invalidate(); } }

        public PillButton(string text, ButtonKind kind)
        {
            Text = text;
            Font = Regular(14);
            _kind = kind;
            FlatStyle = Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = White;
            UseVisualStyleBackColor = false;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// Converts the label's measured pixel width back to 96-dpi units and rounds up. At 144
        /// dpi, a label measuring 90 px becomes 60, and FitWidth gives (20 + 60) × 1.5 = 120 px.
        /// </summary>
        float LabelWidth => MathF.Ceiling(Measure(Text, Font) / (DeviceDpi / 96f));

        /// <summary>The width that fits the label, with 10px of air either side.</summary>
        public int FitWidth => (int)Math.Round((20 + LabelWidth) * DeviceDpi / 96);

        /// <summary>
        /// Click is passed on only while the button is enabled.
        /// </summary>
        protected override void OnClick(EventArgs e) { if (Enabled) base.OnClick(e); }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            float scale = DeviceDpi / 96f;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.Clear(White);

            RectangleF rect = RectangleF.Inflate(ClientRectangle, -Ring * scale, -Ring * scale);
            float radius = 4 * scale;
            // The focus ring shows only on an enabled, focused button while keyboard cues are on,
            // so a mouse click alone leaves no ring. Hover likewise has no effect when the button
            // is disabled, though _hover still tracks the pointer.
            bool focused = Enabled && Focused && ShowFocusCues;
            bool hover = Enabled && _hover;
            if (focused) DrawFocusRing(graphics, rect, radius, scale);

            Color text;
            switch (_kind)
            {
                case Default:
                    if (!Enabled)
                    {
                        FillRounded(graphics, rect, radius, DisabledFill, Hairline, 0.5f * scale);
                        text = InstallIdleText;
                    }
                    else
                    {
                        FillRounded(graphics, rect, radius, White);
                        if (hover) FillRounded(graphics, rect, radius, HoverWash);
                        // A focused default button swaps its hairline outline for FocusInner.
                        StrokeInside(graphics, rect, radius, focused ? FocusInner : Hairline, 0.5f * scale);
                        text = Ink;
                    }
                    break;
                case Primary:
                    if (!Enabled)
                    {
                        FillRounded(graphics, rect, radius, InstallIdle);
                        text = InstallIdleText;
                    }
                    else
                    {
                        // The enabled primary face fills with Ink, or PrimaryHover under the
                        // pointer, then gains the inner sheen and the bottom edge, in that order.
                        FillRounded(graphics, rect, radius, hover ? PrimaryHover : Ink);
                        StrokeInside(graphics, rect, radius, PrimarySheen, 1 * scale);
                        DrawBottomEdge(graphics, rect, radius, scale);
                        text = InstallText;
                    }
                    break;
                default: throw new InvalidEnumArgumentException(nameof(_kind), (int)_kind, typeof(ButtonKind));
            }
            // The label starts 10 units inside the face and is centred over the face's full
            // height; FitWidth reserves the same 10 units on each side.
            DrawLine(graphics, Text, Font, text, rect.X + 10 * scale, rect.Y, rect.Height, DeviceDpi);
            PaintVeil(graphics, ClientRectangle, _fade);
        }

        /// A line along the dark face's lower edge, running partway round both bottom corners.
        static void DrawBottomEdge(Graphics graphics, RectangleF face, float radius, float scale)
        {
            // The path is inset by half a pixel and the corner diameter shrinks to match, so a
            // one-pixel pen centred on it stays inside the face. The first arc runs from 45 to 90
            // degrees on the bottom-right corner and the second from 90 to 135 on the bottom-left.
            // The path joins them with a straight segment along the bottom.
            RectangleF inset = RectangleF.Inflate(face, -0.5f * scale, -0.5f * scale);
            float diameter = (radius - 0.5f * scale) * 2;
            using GraphicsPath path = new();
            path.AddArc(inset.Right - diameter, inset.Bottom - diameter, diameter, diameter, 45, 45);
            path.AddArc(inset.X, inset.Bottom - diameter, diameter, diameter, 90, 45);
            using Pen pen = new(PrimaryEdge, 1 * scale);
            graphics.DrawPath(pen, path);
        }
    }

    /// <summary>
    /// A dropdown painted in the page's own style instead of the grey system chrome of a
    /// <see cref="ComboBox"/>.
    /// </summary>
    sealed partial class Dropdown : Control
    {
        public const float Ring = 2;

        readonly string[] _items;
        bool _hover;
        Bitmap? _chevron;
        /// <summary>
        /// -1 means nothing is selected.
        /// </summary>
        int _selected = -1;

        public event EventHandler? SelectedIndexChanged;

        public Dropdown(string name, IEnumerable<string> items)
        {
            // The items are copied into a new array, so later changes to the source sequence do
            // not change the list.
            _items = [.. items];
            AccessibleName = name;
            AccessibleRole = AccessibleRole.ComboBox;
            Font = Regular(14);
            BackColor = White;
            TabStop = true;
            // Selectable and TabStop let this control take keyboard focus, unlike the page's other
            // painted controls.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int SelectedIndex
        {
            get => _selected;
            set
            {
                // Out-of-range values are clamped instead of throwing: with three items, 7 becomes
                // 2 and -5 becomes -1. An empty list clamps every value to -1.
                int index = Math.Clamp(value, -1, _items.Length - 1);
                // Setting the current index again neither repaints nor raises an event.
                if (index == _selected) return;
                _selected = index;
                Invalidate();
                // The repaint, the accessibility notice and the change event all come after
                // _selected is updated, so handlers read the new value.
                AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string? SelectedItem
        {
            get => _selected < 0 ? null : _items[_selected];
            // An item not in the list makes IndexOf return -1, which clears the selection; with
            // duplicate items the first match wins.
            set => SelectedIndex = value is null ? -1 : Array.IndexOf(_items, value);
        }

        float Scale96 => DeviceDpi / 96f;
    }
    #endregion
}
