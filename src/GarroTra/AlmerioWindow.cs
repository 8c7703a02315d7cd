using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GarroTra
{
    /// <summary>
    /// Borderless form that supplies its own title bar, drag handling, caption buttons and rounded
    /// outline.
    /// </summary>
    internal class AlmerioWindow : Form
    {
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr parameter, IntPtr data);

        protected AlmerioWindow(string title, Size size)
        {
            Text = title;
            Icon = Theme.AppIcon;
            // With DPI scaling, the hard-coded title bar and button sizes below are scaled
            // together with the form.
            AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.None;
            ClientSize = size;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Canvas;
            ForeColor = Theme.Text;
            Font = new Font("Segoe UI", 9F);
            DoubleBuffered = true;

            TitleBar bar = new TitleBar();
            bar.Dock = DockStyle.Top;
            bar.Height = 34;
            Controls.Add(bar);
            Control mark = Theme.AddMark(bar, new Rectangle(12, 8, 17, 17));
            mark.BackColor = Color.Transparent;
            Label caption = Theme.AddLabel(bar, title, new Rectangle(36, 0, 265, 34), Theme.Text, 8.25F, false);
            bar.MouseDown += DragTitle;
            mark.MouseDown += DragTitle;
            caption.MouseDown += DragTitle;

            // Buttons sit 70 and 35 px from the right edge and are anchored right so they follow
            // resizes.
            AddCaptionButton(bar, "−", "Minimizar", size.Width - 70,
                delegate { WindowState = FormWindowState.Minimized; });
            AddCaptionButton(bar, "×", "Fechar", size.Width - 35, new Action(Close));
        }

        protected override CreateParams CreateParams
        {
            // Adds WS_MINIMIZEBOX and WS_SYSMENU so a borderless window can still be minimized
            // from the taskbar.
            get { CreateParams parameters = base.CreateParams; parameters.Style |= 0x000A0000; return parameters; }
        }

        protected override void OnResize(EventArgs args)
        {
            base.OnResize(args);
            // Skips when minimized or tiny, where a rounded region would be degenerate.
            if (WindowState == FormWindowState.Minimized || ClientSize.Width < 12 || ClientSize.Height < 12) return;
            // The old region is disposed only after the new one is assigned, because the form
            // still uses it until then.
            Region previous = Region;
            // Corner radius grows with width, e.g. 700 px gives 10, never under 4.
            using (GraphicsPath path = Theme.Rounded(ClientRectangle, Math.Max(4, ClientSize.Width / 70)))
                Region = new Region(path);
            if (previous != null) previous.Dispose();
        }

        private sealed class TitleBar : Panel
        {
            protected override void OnPaintBackground(PaintEventArgs args)
            {
                // LinearGradientBrush throws on an empty rectangle, which occurs while the panel
                // is being laid out.
                if (Width == 0 || Height == 0) return;
                using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle,
                    Color.FromArgb(45, 34, 111), Color.FromArgb(32, 54, 134), LinearGradientMode.Horizontal))
                {
                    args.Graphics.FillRectangle(brush, ClientRectangle);
                }
            }
        }

        private void DragTitle(object sender, MouseEventArgs args)
        {
            if (args.Button != MouseButtons.Left) return;
            // Releasing capture and sending WM_NCLBUTTONDOWN with HTCAPTION lets Windows run its
            // native window drag.
            ReleaseCapture(); SendMessage(Handle, 0x00A1, new IntPtr(2), IntPtr.Zero);
        }

        private static void AddCaptionButton(Panel parent, string text, string name, int x, Action action)
        {
            Button button = new Button(); button.Text = text; button.AccessibleName = name;
            button.Bounds = new Rectangle(x, 0, 35, 34); button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            button.FlatStyle = FlatStyle.Flat; button.BackColor = Color.Transparent; button.ForeColor = Theme.Text;
            // TabStop off keeps caption buttons out of keyboard focus order.
            button.TabStop = false; button.Font = new Font("Segoe UI", 11F); button.UseVisualStyleBackColor = false;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(70, 84, 157);
            button.Click += delegate { action(); }; parent.Controls.Add(button);
        }
    }
}
