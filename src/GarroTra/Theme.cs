using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GarroTra
{
    /// <summary>
    /// Dark palette and the small control factories shared by every ALMERIO window.
    /// </summary>
    internal static class Theme
    {
        public static readonly Color Canvas = Color.FromArgb(17, 20, 38);
        public static readonly Color Surface = Color.FromArgb(27, 32, 58);
        public static readonly Color Field = Color.FromArgb(12, 15, 29);
        public static readonly Color Accent = Color.FromArgb(86, 104, 232);
        public static readonly Color Text = Color.FromArgb(236, 239, 250);
        public static readonly Color Muted = Color.FromArgb(146, 154, 186);
        public static readonly Color Green = Color.FromArgb(72, 207, 140);
        public static readonly Color Amber = Color.FromArgb(242, 178, 60);
        private static Icon appIcon;

        /// <summary>
        /// The icon associated with the running executable, read once.
        /// </summary>
        public static Icon AppIcon
        {
            get
            {
                if (appIcon == null) appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                return appIcon;
            }
        }

        public static Label AddLabel(Control parent, string text, Rectangle bounds, Color color, float size, bool bold)
        {
            Label label = new Label();
            label.Text = text; label.Bounds = bounds; label.ForeColor = color; label.BackColor = Color.Transparent;
            label.Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
            label.TextAlign = ContentAlignment.MiddleLeft;
            parent.Controls.Add(label);
            return label;
        }

        public static Control AddMark(Control parent, Rectangle bounds)
        {
            Mark mark = new Mark();
            mark.Bounds = bounds;
            parent.Controls.Add(mark);
            return mark;
        }

        public static Panel AddBox(Control parent, Rectangle bounds, Color color)
        {
            Panel box = new Panel();
            box.Bounds = bounds; box.BackColor = color;
            parent.Controls.Add(box);
            return box;
        }

        /// <summary>
        /// Flat button: the primary style is filled with the accent, the secondary one is outlined
        /// on the surface colour.
        /// </summary>
        public static Button AddAction(Control parent, string text, Rectangle bounds, bool secondary)
        {
            Button button = new Button();
            button.Text = text; button.Bounds = bounds; button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false; button.Cursor = Cursors.Hand;
            button.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            button.BackColor = secondary ? Surface : Accent;
            button.ForeColor = Text;
            button.FlatAppearance.BorderSize = secondary ? 1 : 0;
            button.FlatAppearance.BorderColor = Accent;
            parent.Controls.Add(button);
            return button;
        }

        public static GraphicsPath Rounded(Rectangle bounds, int radius)
        {
            int diameter = Math.Max(1, Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height)));
            GraphicsPath path = new GraphicsPath();
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// The app mark: a rounded accent tile holding a stylised USB plug.
        /// </summary>
        private sealed class Mark : Control
        {
            public Mark()
            {
                SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            }

            protected override void OnPaint(PaintEventArgs args)
            {
                base.OnPaint(args);
                if (Width < 4 || Height < 4) return;
                args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle tile = new Rectangle(0, 0, Width - 1, Height - 1);
                using (GraphicsPath path = Rounded(tile, Math.Max(2, Width / 4)))
                using (SolidBrush fill = new SolidBrush(Accent))
                    args.Graphics.FillPath(fill, path);
                float unit = Width / 8f;
                using (Pen pen = new Pen(Theme.Text, Math.Max(1f, unit * 0.7f)))
                {
                    args.Graphics.DrawLine(pen, Width / 2f, unit * 1.5f, Width / 2f, Height - unit * 1.5f);
                    args.Graphics.DrawLine(pen, Width / 2f, Height / 2f, unit * 2.5f, Height / 2f - unit * 1.5f);
                    args.Graphics.DrawLine(pen, Width / 2f, Height / 2f + unit, Width - unit * 2.5f, Height / 2f - unit * 0.5f);
                }
            }
        }
    }
}
