/*
 * Draws a button entirely by hand: OnPaint first clears to the parent's back colour, then fills a
 * rounded panel in colours from Palette, then draws a line icon scaled from a 24-unit grid. The
 * mouse overrides keep the _hover and _pressed flags current and invalidate, so each repaint picks
 * colours from the latest state. The Print and PrintOptions parts push their rounded outline past
 * one side of the client area, so two buttons placed side by side read as one split button with a
 * thin divider. Buttons start disabled, and SetIcon can swap the icon later.
 */
using System.Drawing.Drawing2D;
using RalroRen.Web.Licensing;

namespace RalroRen.Desktop;

/// <summary>Owner-drawn command button with small stroke icons and no UI-framework text effects.</summary>
internal sealed class PrintToolbarButton : Button
{
    /// <summary>
    /// Fixed at construction; it decides the width, which side the outline overflows, whether a
    /// divider is drawn and whether the blue primary colours apply.
    /// </summary>
    private readonly PrintToolbarPart _part;
    private PrintToolbarIcon _icon;
    private bool _hover;
    private bool _pressed;

    internal PrintToolbarButton(PrintToolbarIcon icon, string label, PrintToolbarPart part = PrintToolbarPart.Single)
    {
        _icon = icon;
        _part = part;
        // PrintOptions is narrow (52), Mail is wider (98) to fit its trailing chevron, and all
        // other buttons are 80; every button is 76 high.
        Size = new Size(part == PrintToolbarPart.PrintOptions ? 52 : icon == PrintToolbarIcon.Mail ? 98 : 80, 76);
        AccessibleName = label;
        Margin = new Padding(0, 0, 6, 0);
        FlatStyle = FlatStyle.Flat;
        // UserPaint with Opaque means no background is painted for the control, so OnPaint must
        // cover the whole client area itself.
        SetStyle(
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.UserPaint |
            ControlStyles.Opaque |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw,
            true);
        // Palette shows the disabled colours until the owner sets Enabled.
        Enabled = false;
        Cursor = Cursors.Hand;
    }

    internal void SetIcon(PrintToolbarIcon icon)
    {
        _icon = icon;
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = false;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Only the left button counts as a press, so a right click clears any earlier pressed
        // look.
        _pressed = e.Button == MouseButtons.Left;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _pressed = false;
        Invalidate();
    }

    /// <summary>
    /// Clears the pressed look when capture is lost without a mouse-up arriving, so the button is
    /// not left drawn as held down.
    /// </summary>
    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        _pressed = false;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        using (var clear = new SolidBrush(Parent?.BackColor ?? SystemColors.Control))
            graphics.FillRectangle(clear, ClientRectangle);
        // A control smaller than 2×2 gets only the background fill.
        if (ClientSize.Width < 2 || ClientSize.Height < 2)
            return;

        var highContrast = SystemInformation.HighContrast;
        var (fill, edge, ink) = Palette(highContrast);
        // Scale factor against 96 DPI: 144 DPI gives 1.5, and corners, borders, the divider and
        // the focus inset grow with it.
        var dpi = DeviceDpi / 96f;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // At 96 DPI an 80×76 button gets min(10, 76/4 = 19) = 10; the quarter-size cap keeps small
        // buttons from becoming pills.
        var radius = Math.Min(10 * dpi, Math.Min(ClientSize.Width, ClientSize.Height) / 4f);
        var line = dpi / 2f;
        // The inset is half the border width (dpi), so the border stroke stays inside the client
        // area.
        var bounds = RectangleF.Inflate(ClientRectangle, -line, -line);
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return;

        // Print widens to the right by one radius, so its right corners fall outside the control
        // and are clipped, leaving a square seam. PrintOptions does the same on its left side.
        if (_part == PrintToolbarPart.Print)
            bounds.Width += radius;
        if (_part == PrintToolbarPart.PrintOptions)
        {
            bounds.X -= radius;
            bounds.Width += radius;
        }

        using (var path = new GraphicsPath())
        using (var background = new SolidBrush(fill))
        using (var border = new Pen(edge, dpi))
        {
            path.AddRoundedRectangle(bounds, new SizeF(radius, radius));
            graphics.FillPath(background, path);
            graphics.DrawPath(border, path);

            if (_part == PrintToolbarPart.PrintOptions)
            {
                // The divider sits on the left edge and runs from 24% to 76% of the height. It
                // uses alpha 75 normally and the full ink colour in high contrast.
                using var divider = new SolidBrush(highContrast ? ink : Color.FromArgb(75, ink));
                graphics.FillRectangle(divider, 0, ClientSize.Height * 0.24f, dpi, ClientSize.Height * 0.52f);
            }

            // The icon side is 52% of the height, capped at 75% of the width: 80×76 gives
            // min(39.52, 60) = 39.52, and PrintOptions 52×76 gives min(39.52, 39) = 39.
            var size = Math.Min(ClientSize.Height * 0.52f, ClientSize.Width * 0.75f);
            // Mail moves left to 39% of the width, leaving room for a chevron at 78% drawn at 65%
            // of the icon size.
            var centreX = _icon == PrintToolbarIcon.Mail ? ClientSize.Width * 0.39f : ClientSize.Width / 2f;
            DrawIcon(graphics, _icon, ink, centreX, size);
            if (_icon == PrintToolbarIcon.Mail)
                DrawIcon(graphics, PrintToolbarIcon.Chevron, ink, ClientSize.Width * 0.78f, size * 0.65f);

            var focus = RectangleF.Inflate(ClientRectangle, -4 * dpi, -4 * dpi);
            if (Focused && ShowFocusCues && focus.Width > 0 && focus.Height > 0)
            {
                // A fixed blue outline is used only on white single buttons; on blue primary parts
                // and in high contrast the ink colour keeps the focus ring visible.
                using var outline = new Pen(highContrast || _part != PrintToolbarPart.Single
                    ? ink
                    : Color.FromArgb(23, 105, 194), 1.5f * dpi);
                using var focusPath = new GraphicsPath();
                var focusRadius = Math.Min(radius, Math.Min(focus.Width, focus.Height) / 4f);
                focusPath.AddRoundedRectangle(focus, new SizeF(focusRadius, focusRadius));
                graphics.DrawPath(outline, focusPath);
            }
        }
    }

    /// <summary>
    /// Returns fill, border and ink colours. Split parts count as primary, and hover, press or the
    /// Done icon count as active. In high contrast, an enabled button that is primary or active
    /// swaps to the Highlight colours, and a disabled button uses GrayText ink. Otherwise, disabled
    /// buttons get one grey set. Primary buttons get blue that darkens when active and darkens
    /// further when pressed, with the border matching the fill. Single buttons get white, or light
    /// tints when active or pressed.
    /// </summary>
    private (Color Background, Color Border, Color Ink) Palette(bool highContrast)
    {
        var primary = _part != PrintToolbarPart.Single;
        var active = _hover || _pressed || _icon == PrintToolbarIcon.Done;
        if (highContrast)
        {
            var inverted = Enabled && (primary || active);
            return (
                inverted ? SystemColors.Highlight : SystemColors.Control,
                inverted ? SystemColors.Highlight : SystemColors.ControlText,
                !Enabled
                    ? SystemColors.GrayText
                    : inverted ? SystemColors.HighlightText : SystemColors.ControlText);
        }

        var edgeColor = Color.FromArgb(211, 221, 233);
        if (!Enabled)
            return (Color.FromArgb(242, 245, 249), edgeColor, Color.FromArgb(127, 144, 164));
        if (primary)
        {
            var fill = _pressed
                ? Color.FromArgb(18, 79, 146)
                : active ? Color.FromArgb(20, 92, 170) : Color.FromArgb(23, 105, 194);
            return (fill, fill, Color.White);
        }

        return (_pressed
            ? Color.FromArgb(232, 240, 249)
            : active ? Color.FromArgb(242, 247, 252) : Color.White,
            edgeColor,
            Color.FromArgb(37, 57, 82));
    }

    /// <summary>
    /// Moves and scales the graphics so a 24×24 design grid fills a size×size square centred at
    /// centerX and at mid-height. The 1.7-unit pen therefore scales too: size 39.52 gives a 1.647
    /// scale and a stroke of about 2.8 px. Restoring the saved state keeps later drawing, such as
    /// the focus ring, in client coordinates.
    /// </summary>
    private void DrawIcon(Graphics graphics, PrintToolbarIcon icon, Color ink, float centerX, float size)
    {
        var state = graphics.Save();
        graphics.TranslateTransform(centerX - size / 2f, (ClientSize.Height - size) / 2f);
        graphics.ScaleTransform(size / 24f, size / 24f);
        using var pen = new Pen(ink, 1.7f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        void Polyline(params Point[] points) => graphics.DrawLines(pen, points);

        // An icon value with no case here draws nothing.
        switch (icon)
        {
            case PrintToolbarIcon.Print:
                Polyline(new Point(7, 8), new Point(7, 3), new Point(17, 3), new Point(17, 8));
                Polyline(new Point(7, 17), new Point(4, 17), new Point(3, 16), new Point(3, 10),
                    new Point(5, 8), new Point(19, 8), new Point(21, 10), new Point(21, 16),
                    new Point(20, 17), new Point(17, 17));
                graphics.DrawRectangle(pen, 7, 14, 10, 7);
                Polyline(new Point(16, 11), new Point(18, 11));
                break;
            case PrintToolbarIcon.Chevron:
                Polyline(new Point(6, 9), new Point(12, 15), new Point(18, 9));
                break;
            case PrintToolbarIcon.Settings:
                Polyline(new Point(3, 6), new Point(8, 6));
                Polyline(new Point(12, 6), new Point(21, 6));
                Polyline(new Point(3, 12), new Point(14, 12));
                Polyline(new Point(18, 12), new Point(21, 12));
                Polyline(new Point(3, 18), new Point(7, 18));
                Polyline(new Point(11, 18), new Point(21, 18));
                graphics.DrawEllipse(pen, 8, 4, 4, 4);
                graphics.DrawEllipse(pen, 14, 10, 4, 4);
                graphics.DrawEllipse(pen, 7, 16, 4, 4);
                break;
            case PrintToolbarIcon.Edit:
                Polyline(new Point(4, 16), new Point(3, 21), new Point(8, 20), new Point(21, 7),
                    new Point(17, 3), new Point(4, 16));
                Polyline(new Point(14, 6), new Point(18, 10));
                break;
            case PrintToolbarIcon.Done:
                Polyline(new Point(4, 12), new Point(9, 17), new Point(20, 6));
                break;
            case PrintToolbarIcon.Pdf:
                Polyline(new Point(19, 10), new Point(19, 7), new Point(15, 3), new Point(5, 3), new Point(5, 21),
                    new Point(19, 21), new Point(19, 19));
                Polyline(new Point(15, 3), new Point(15, 7), new Point(19, 7));
                Polyline(new Point(12, 10), new Point(12, 17));
                Polyline(new Point(9, 14), new Point(12, 17), new Point(15, 14));
                break;
            case PrintToolbarIcon.Restore:
                // The arc starts at 225° and sweeps 300°, and the corner mark at the top-left
                // forms the arrowhead.
                graphics.DrawArc(pen, 4, 4, 16, 16, 225, 300);
                Polyline(new Point(4, 4), new Point(4, 10), new Point(10, 10));
                break;
            case PrintToolbarIcon.Mail:
                graphics.DrawRectangle(pen, 3, 5, 18, 14);
                Polyline(new Point(4, 6), new Point(12, 13), new Point(20, 6));
                break;
        }

        graphics.Restore(state);
    }
}
