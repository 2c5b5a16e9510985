/*
 * Holds the app's dark palette and applies it across a control tree, alongside a few self-painted
 * controls. AppTheme.Apply recolors each control by type and recurses into its children, but
 * returns early for GraphView and ValueTile, so their subtrees are not visited. It also hooks
 * owner-draw handlers for combo boxes and tabs. BrandHeader, MotorsportButton and GraphPanelFrame
 * paint everything themselves from AppTheme colors, and WorkspaceTabs intercepts one window
 * message.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AutomotiveLogViewer {
    static class AppTheme {
        /// <summary>
        /// This palette is shared by Apply, the owner-draw handlers, the custom controls here, and
        /// other forms such as SerialActivationForm.
        /// </summary>
        internal static readonly Color Background = Color.FromArgb(18, 22, 29);
        internal static readonly Color Surface = Color.FromArgb(30, 36, 46);
        internal static readonly Color Plot = Color.FromArgb(13, 17, 23);
        internal static readonly Color Text = Color.FromArgb(239, 243, 249);
        internal static readonly Color Muted = Color.FromArgb(158, 172, 191);
        internal static readonly Color Accent = Color.FromArgb(243, 76, 91);
        internal static readonly Color Grid = Color.FromArgb(48, 59, 75);
        internal const string ProductName = "QuaveTo | Beta";

        /// <summary>
        /// Call this after controls are added, because it only reaches children present at the
        /// time. Later calls are harmless because event handlers are detached before being
        /// reattached.
        /// </summary>
        internal static void Apply(Control control) {
            // A GraphView gets the plot colors and returns before recursion, so its children keep
            // their own styling.
            if (control is GraphView) {
                control.BackColor = Plot;
                control.ForeColor = Text;
                return;
            }
            // A ValueTile and everything inside it are left untouched.
            if (control is ValueTile) {
                return;
            }
            control.BackColor = Background;
            control.ForeColor = Text;
            if (control is Button button) {
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = Grid;
                button.FlatAppearance.MouseOverBackColor = Grid;
                button.FlatAppearance.MouseDownBackColor = Accent;
                button.BackColor = Surface;
                button.Cursor = Cursors.Hand;
                button.Margin = new Padding(2);
                // The button is recognised by its exact caption, so changing the text "Open
                // log..." drops the accent styling.
                if (button.Text == "Open log...") {
                    button.BackColor = Accent;
                    button.FlatAppearance.BorderColor = Accent;
                    button.FlatAppearance.MouseOverBackColor = Color.FromArgb(255, 98, 111);
                }
            }
            // Input controls get Surface, overriding the Background set above.
            if (control is TextBoxBase || control is ListBox || control is ComboBox || control is NumericUpDown) {
                control.BackColor = Surface;
            }
            if (control is ComboBox combo) {
                combo.FlatStyle = FlatStyle.Flat;
                combo.DrawMode = DrawMode.OwnerDrawFixed;
                // Removing before adding keeps repeated Apply calls from attaching DrawCombo
                // twice. Removing a handler that is not attached does nothing.
                combo.DrawItem -= DrawCombo;
                combo.DrawItem += DrawCombo;
            }
            if (control is ListBox list) {
                list.BorderStyle = BorderStyle.None;
            }
            if (control is TabControl tabs) {
                tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
                tabs.DrawItem -= DrawTab;
                tabs.DrawItem += DrawTab;
            }
            if (control is TabPage page) { page.UseVisualStyleBackColor = false; }
            // Each call installs a new renderer, which reads menu colors from ThemeColors.
            if (control is ToolStrip strip) { strip.Renderer = new ToolStripProfessionalRenderer(new ThemeColors()); }
            if (control is DataGridView grid) {
                grid.EnableHeadersVisualStyles = false;
                grid.BackgroundColor = Plot;
                grid.GridColor = Grid;
                grid.BorderStyle = BorderStyle.None;
                grid.DefaultCellStyle.BackColor = Surface;
                grid.DefaultCellStyle.ForeColor = Text;
                grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(58, 43, 58);
                grid.DefaultCellStyle.SelectionForeColor = Text;
                grid.ColumnHeadersDefaultCellStyle.BackColor = Grid;
                grid.ColumnHeadersDefaultCellStyle.ForeColor = Text;
                grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Grid;
            }
            // Depth-first recursion over the child collection as it exists now.
            foreach (Control child in control.Controls) Apply(child);
        }

        /// <summary>
        /// Fills each item with Grid when selected and Surface otherwise, then draws the text
        /// indented 5 px. An index of -1 means no item, so the combo's own Text is drawn instead.
        /// Math.Max keeps the width at least 1 px.
        /// </summary>
        private static void DrawCombo(object sender, DrawItemEventArgs e) {
            var combo = (ComboBox)sender;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (var brush = new SolidBrush(selected ? Grid : Surface))
                e.Graphics.FillRectangle(brush, e.Bounds);
            string itemText = e.Index < 0 ? combo.Text : combo.GetItemText(combo.Items[e.Index]);
            TextRenderer.DrawText(e.Graphics, itemText, combo.Font,
                new Rectangle(e.Bounds.X + 5, e.Bounds.Y, Math.Max(1, e.Bounds.Width - 5), e.Bounds.Height), Text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        /// <summary>
        /// The selected tab gets Surface, a 3 px Accent bar along its bottom edge, and
        /// full-brightness text. Other tabs get Background and muted text.
        /// </summary>
        private static void DrawTab(object sender, DrawItemEventArgs e) {
            var tabs = (TabControl)sender;
            bool selected = tabs.SelectedIndex == e.Index;
            using (var brush = new SolidBrush(selected ? Surface : Background)) e.Graphics.FillRectangle(brush, e.Bounds);
            if (selected) using (var marker = new SolidBrush(Accent)) e.Graphics.FillRectangle(marker, e.Bounds.Left, e.Bounds.Bottom - 3, e.Bounds.Width, 3);
            TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, tabs.Font, e.Bounds,
                selected ? Text : Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }


        /// <summary>
        /// Overrides only the drop-down and menu colors. Every other color comes from the
        /// ProfessionalColorTable defaults.
        /// </summary>
        private sealed class ThemeColors : ProfessionalColorTable {
            public override Color ToolStripDropDownBackground => Surface;
            public override Color ImageMarginGradientBegin => Surface;
            public override Color ImageMarginGradientMiddle => Surface;
            public override Color ImageMarginGradientEnd => Surface;
            public override Color MenuItemSelected => Grid;
            public override Color MenuItemBorder => Accent;
            public override Color MenuBorder => Grid;
            public override Color MenuItemSelectedGradientBegin => Surface;
            public override Color MenuItemSelectedGradientEnd => Surface;
            public override Color MenuItemPressedGradientBegin => Surface;
            public override Color MenuItemPressedGradientMiddle => Surface;
            public override Color MenuItemPressedGradientEnd => Surface;
        }
    }

    /// <summary>
    /// ResizeRedraw matters because the badge and bottom rule are positioned from Width and Height
    /// and must repaint on resize.
    /// </summary>
    sealed class BrandHeader : Control {
        internal BrandHeader() {
            Name = "QuaveToBrand";
            Dock = DockStyle.Fill;
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
            AccessibleName = "QuaveTo - Datalog Viewer";
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var brush = new SolidBrush(AppTheme.Accent)) {
                // Two slanted parallelograms, each 12 px wide and 28 px tall, drawn 18 px apart.
                e.Graphics.FillPolygon(brush, new[] { new Point(16, 12), new Point(28, 12), new Point(19, 40), new Point(7, 40) });
                e.Graphics.FillPolygon(brush, new[] { new Point(34, 12), new Point(46, 12), new Point(37, 40), new Point(25, 40) });
            }
            using (var font = new Font("Segoe UI", 17, FontStyle.Bold)) {
                TextRenderer.DrawText(e.Graphics, "QUAVETO", font, new Point(56, 4), AppTheme.Text);
            }
            TextRenderer.DrawText(e.Graphics, "MOTORSPORT DATA WORKSPACE", Font, new Point(59, 27), AppTheme.Muted);
            // The badge is anchored to the right edge, leaving an 18 px margin. For Width 800 it
            // spans x = 610 to 782.
            using (var badgeBrush = new SolidBrush(AppTheme.Surface)) e.Graphics.FillRectangle(badgeBrush, Width - 190, 15, 172, 27);
            TextRenderer.DrawText(e.Graphics, "DESIGN PREVIEW / V2", Font, new Rectangle(Width - 190, 15, 172, 27), AppTheme.Accent,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // The bottom divider is inset 12 px from each side.
            using (var border = new Pen(AppTheme.Grid)) e.Graphics.DrawLine(border, 12, Height - 1, Width - 12, Height - 1);
        }
    }

    sealed class MotorsportButton : Button {
        /// <summary>
        /// Paint state kept by the mouse overrides and read in OnPaint.
        /// </summary>
        bool hovered, pressed;
        internal MotorsportButton() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnMouseEnter(EventArgs e) { hovered = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving the button also clears pressed, so dragging out shows the normal fill.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hovered = pressed = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Only the left button sets pressed, but any button release clears it.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) pressed = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }

        protected override void OnPaint(PaintEventArgs e) {
            // Clearing to the parent's color makes the corners outside the rounded path blend with
            // the surroundings.
            e.Graphics.Clear(Parent == null ? AppTheme.Background : Parent.BackColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel is subtracted so the border pen stays inside the client area. Math.Max
            // keeps both values at least 1.
            int w = Math.Max(1, Width - 1), h = Math.Max(1, Height - 1);
            // AddArc takes the radius as its bounding-box size, capped at 10 and at the smaller
            // side. For a 20×8 button, w = 19, h = 7 and radius = 7.
            int radius = Math.Min(10, Math.Min(w, h));
            using (var path = new GraphicsPath()) {
                path.AddArc(0, 0, radius, radius, 180, 90); path.AddArc(w - radius, 0, radius, radius, 270, 90);
                path.AddArc(w - radius, h - radius, radius, radius, 0, 90); path.AddArc(0, h - radius, radius, radius, 90, 90);
                path.CloseFigure();
                // Precedence runs disabled, then pressed, then hovered, then BackColor.
                Color fill = !Enabled ? AppTheme.Background : pressed ? AppTheme.Accent : hovered ? FlatAppearance.MouseOverBackColor : BackColor;
                using (var brush = new SolidBrush(fill)) e.Graphics.FillPath(brush, path);
                using (var border = new Pen(Focused ? AppTheme.Accent : FlatAppearance.BorderColor)) e.Graphics.DrawPath(border, path);
            }
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : AppTheme.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -4, -4));
        }
    }

    /// <summary>
    /// Replaces GroupBox painting with a Surface fill, a 1 px Grid border, and the caption drawn 12
    /// px in from each side, ellipsized when it is too long.
    /// </summary>
    sealed class GraphPanelFrame : GroupBox {
        internal GraphPanelFrame() { DoubleBuffered = true; }
        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(AppTheme.Surface);
            using (var border = new Pen(AppTheme.Grid)) e.Graphics.DrawRectangle(border, 0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
            TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(12, 1, Math.Max(1, Width - 24), Font.Height + 4), AppTheme.Text,
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }

    sealed class WorkspaceTabs : TabControl {
        protected override void WndProc(ref Message message) {
            // At run time this message is answered with result 1 and never reaches the base
            // TabControl. In the designer it passes through unchanged.
            if (message.Msg == 0x1328 && !DesignMode) { message.Result = (IntPtr)1; return; }
            base.WndProc(ref message);
        }
    }
}
