/*
 * Supplies the dark window look and the custom-drawn controls used by the forms. Theme holds fixed
 * colours and creates a new Segoe UI font on each F call. UI styles buttons, builds caption and
 * heading labels, and formats kilometres, durations, euros and Unix times the German way.
 * ListPanel paints its rows itself. StatusRow pairs a painted light with a label and a hidden
 * action button. Pin re-applies designer sizes, scaled by DPI, to the controls it watches.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace IxraNo
{
    /// <summary>Colours and font of the dark window theme.</summary>
    public static class Theme
    {
        public static readonly Color Bg = Color.FromArgb(17, 20, 24);
        public static readonly Color Panel = Color.FromArgb(27, 31, 37);
        public static readonly Color Panel2 = Color.FromArgb(37, 42, 50);
        public static readonly Color Text = Color.FromArgb(231, 234, 238);
        public static readonly Color Muted = Color.FromArgb(139, 148, 160);
        public static readonly Color Green = Color.FromArgb(63, 185, 80);
        public static readonly Color Amber = Color.FromArgb(232, 170, 48);
        public static readonly Color Red = Color.FromArgb(229, 83, 75);
        public static readonly Color Blue = Color.FromArgb(88, 150, 236);
        public static readonly Color Line = Color.FromArgb(48, 54, 63);

        /// <summary>
        /// Each call returns a new Font, which the caller then owns.
        /// </summary>
        public static Font F(float size, FontStyle style = FontStyle.Regular) { return new Font("Segoe UI", size, style); }
    }

    /// <summary>Small UI building blocks and German number formats.</summary>
    public static class UI
    {
        /// <summary>
        /// de-DE gives a decimal comma and a dot as thousands separator in the formatters below.
        /// </summary>
        static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

        public static void StyleButton(Button b, bool primary)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.UseVisualStyleBackColor = false;
            b.Cursor = Cursors.Hand;
            b.BackColor = primary ? Theme.Green : Theme.Panel2;
            b.ForeColor = primary ? Theme.Bg : Theme.Text;
            b.FlatAppearance.BorderSize = primary ? 0 : 1;
            // The border colour is set for both kinds, but it shows only on the secondary button;
            // the primary border has width 0.
            b.FlatAppearance.BorderColor = Theme.Line;
        }

        /// <summary>
        /// UseMnemonic false keeps an ampersand visible instead of turning it into an access-key
        /// underline.
        /// </summary>
        public static Label Caption(string text, int x, int y)
        { return new Label { Text = text, Font = Theme.F(9), ForeColor = Theme.Muted, Location = new Point(x, y), AutoSize = true, UseMnemonic = false }; }

        public static Label Heading(string text, int x, int y)
        { return new Label { Text = text, Font = Theme.F(11, FontStyle.Bold), ForeColor = Theme.Text, Location = new Point(x, y), AutoSize = true, UseMnemonic = false }; }

        // below 10 km with one decimal, e.g. "3,2 km"; above whole kilometres, e.g. "1.234 km"
        public static string Km(double km) { return km.ToString(km < 10 ? "N1" : "N0", De) + " km"; }

        public static string Dur(double minutes)
        {
            // Rounds to whole minutes first. So 59.6 gives "1 Std 00 Min", 125 gives "2 Std 05
            // Min", and 45 gives "45 Min".
            int m = (int)Math.Round(minutes);
            return m < 60 ? m + " Min" : (m / 60) + " Std " + (m % 60).ToString("00") + " Min";
        }

        /// <summary>
        /// Whole euros: for example, 12345.6 gives "12.346 €".
        /// </summary>
        public static string Eur(double eur) { return eur.ToString("N0", De) + " €"; }

        /// <summary>
        /// Takes seconds since 1970 UTC and returns the machine's local time.
        /// </summary>
        public static DateTime FromUnix(double seconds) { return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds).ToLocalTime(); }
    }

    public class Row
    {
        /// <summary>
        /// The texts of one ListPanel line: a mark at the left, a title and sub-line in the middle,
        /// and an optional right-aligned value.
        /// </summary>
        public string Mark = string.Empty, Title = string.Empty, Sub = string.Empty, Right = string.Empty;
        public Color MarkColor = Theme.Muted, RightColor = Theme.Text;
    }

    /// <summary>A scrolling list of rows; shows EmptyText while it has none.</summary>
    public class ListPanel : Panel
    {
        const int RowHeight = 50;
        static readonly Font MarkFont = Theme.F(12, FontStyle.Bold), TitleFont = Theme.F(9.75f, FontStyle.Bold), SubFont = Theme.F(8.5f);
        List<Row> rows = new List<Row>();
        public string EmptyText = string.Empty;

        public ListPanel()
        {
            DoubleBuffered = true; ResizeRedraw = true; AutoScroll = true;
            BackColor = Theme.Panel;
        }

        /// <summary>
        /// A null list shows EmptyText. The scroll height is the row count times 50 px, so 7 rows
        /// give 350.
        /// </summary>
        public void SetRows(List<Row> list)
        {
            rows = list ?? new List<Row>();
            AutoScrollMinSize = new Size(0, rows.Count * RowHeight);
            Invalidate();
        }

        /// <summary>
        /// Rows are drawn from the scroll offset, so every scroll or wheel move has to repaint the
        /// whole panel.
        /// </summary>
        protected override void OnScroll(ScrollEventArgs se) { base.OnScroll(se); Invalidate(); }
        protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter;
            int w = ClientSize.Width;
            if (rows.Count == 0)
            {
                // With no rows, only EmptyText is drawn, word-wrapped in a 40 px high box.
                TextRenderer.DrawText(g, EmptyText, SubFont, new Rectangle(14, 12, w - 28, 40), Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                return;
            }
            // AutoScrollPosition.Y is zero or negative, so scrolling down moves the first row
            // above the top edge.
            int y = AutoScrollPosition.Y;
            using (var pen = new Pen(Theme.Line))
                foreach (Row r in rows)
                {
                    // Only rows touching the visible area are drawn. For example, with offset -120
                    // the rows at y -120 and -70 are skipped, and the one at -20 is drawn.
                    if (y + RowHeight >= 0 && y <= ClientSize.Height)
                    {
                        // The right column gets its text width plus 8 px. Title and sub-line lose
                        // that width, so they end in an ellipsis instead of running into it.
                        int right = string.IsNullOrEmpty(r.Right) ? 0 : TextRenderer.MeasureText(r.Right, TitleFont).Width + 8;
                        TextRenderer.DrawText(g, r.Mark, MarkFont, new Rectangle(6, y, 34, RowHeight), r.MarkColor, flags | TextFormatFlags.HorizontalCenter);
                        TextRenderer.DrawText(g, r.Title, TitleFont, new Rectangle(44, y + 5, w - 52 - right, 22), Theme.Text, flags);
                        TextRenderer.DrawText(g, r.Sub, SubFont, new Rectangle(44, y + 25, w - 52 - right, 20), Theme.Muted, flags);
                        if (right > 0) TextRenderer.DrawText(g, r.Right, TitleFont, new Rectangle(w - right - 8, y, right, RowHeight), r.RightColor, flags | TextFormatFlags.Right);
                        // A separator on the last pixel of each row, inset 10 px from both sides.
                        g.DrawLine(pen, 10, y + RowHeight - 1, w - 10, y + RowHeight - 1);
                    }
                    y += RowHeight;
                }
        }
    }

    /// <summary>One status line: caption, coloured light, text and an optional action button.</summary>
    class StatusRow : Panel
    {
        readonly Label text;
        Light light;
        public readonly Button Action;

        public StatusRow(string caption)
        {
            Size = new Size(430, 42);
            BackColor = Theme.Bg;
            Controls.Add(UI.Caption(caption, 0, 0));
            // Anchored left and right so the label grows with the row; ShowAction recomputes its
            // width whenever the button appears or hides.
            text = new Label { Location = new Point(18, 19), Size = new Size(300, 20), ForeColor = Theme.Text, Font = Theme.F(9.75f), AutoEllipsis = true, UseMnemonic = false, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            Action = new Button { Location = new Point(326, 10), Size = new Size(104, 28), Visible = false, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            UI.StyleButton(Action, true);
            Controls.Add(text); Controls.Add(Action);
        }

        public void Set(Light l, string message)
        {
            text.Text = message;
            // Repaints only when the light changes, because the label repaints its own text.
            if (light != l) { light = l; Invalidate(); }
        }

        public void ShowAction(string label, bool visible)
        {
            Action.Text = label;
            Action.Visible = visible;
            // the text takes the button's room while the button is hidden
            text.Width = (visible ? Action.Left - 6 : Width) - text.Left;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Any light other than Ok, Warn or Bad is drawn in the muted colour.
            Color c = light == Light.Ok ? Theme.Green : light == Light.Warn ? Theme.Amber : light == Light.Bad ? Theme.Red : Theme.Muted;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The 10 px dot sits at y 24, level with the label below the caption.
            using (var b = new SolidBrush(c)) e.Graphics.FillEllipse(b, 2, 24, 10, 10);
        }
    }

    /// <summary>
    /// Keeps the watched panels at their designer sizes (96 DPI base) scaled to the form's DPI,
    /// whatever the Windows scaling did to them.
    /// </summary>
    public class Pin
    {
        readonly Form form;
        readonly Dictionary<Control, Size> sizes = new Dictionary<Control, Size>();
        /// <summary>
        /// Watch accepts sizes only until Finish, and ApplyTree does nothing until Start.
        /// </summary>
        bool closed, started;

        public Pin(Form f) { form = f; }

        /// <summary>
        /// Watching the same control again replaces its stored size.
        /// </summary>
        public void Watch(Control c, int w, int h) { if (!closed) sizes[c] = new Size(w, h); }

        public void Finish() { closed = true; }

        public void Start() { started = true; }

        public void ApplyTree(Control root)
        {
            if (!started) return;
            // The factor comes from the form's current auto-scale height against 96. For example,
            // 144 gives 1.5 and turns a 60 px high panel into 90.
            float k = form.CurrentAutoScaleDimensions.Height / 96f;
            foreach (Control c in root.Controls)
            {
                Size s;
                if (sizes.TryGetValue(c, out s))
                {
                    // a docked panel keeps only the side its dock leaves free; Fill takes the rest
                    if (c.Dock == DockStyle.Top || c.Dock == DockStyle.Bottom) c.Height = (int)Math.Round(s.Height * k);
                    else if (c.Dock == DockStyle.Left || c.Dock == DockStyle.Right) c.Width = (int)Math.Round(s.Width * k);
                    else if (c.Dock == DockStyle.None) c.Size = new Size((int)Math.Round(s.Width * k), (int)Math.Round(s.Height * k));
                }
                // Recurses into every child, watched or not, so watched panels at any depth below
                // root are reached.
                ApplyTree(c);
            }
        }
    }
}
