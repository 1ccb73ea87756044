/*
 * Displays a bitmap scaled to the control and lets the user either drag out a crop selection or
 * draw red arrows, then renders the result to PNG. Mouse positions are mapped through Source into
 * image pixels of the visible area, so selections and arrows are stored in image coordinates, not
 * control coordinates. A drag starts in OnMouseDown, updates _end in OnMouseMove and is committed
 * in OnMouseUp, while a lost capture abandons it. Crops and arrow changes bump Revision, and
 * Changed is raised after crops and after each finished drag. Encode reuses PaintImage so the
 * saved PNG matches what is shown.
 */
using System.Drawing.Imaging;

namespace RalroRen.Desktop;

internal sealed class ScreenshotCanvas : Control {
  private readonly Bitmap _image;
  /// <summary>
  /// The part of _image that is shown and exported, in image pixels; it starts as the whole image
  /// and is replaced by each crop.
  /// </summary>
  private Rectangle _area;
  /// <summary>
  /// In image pixels; Rectangle.Empty when nothing is selected.
  /// </summary>
  private Rectangle _selection;
  /// <summary>
  /// Non-null only while a left-button drag is in progress, so it also serves as the drag-active
  /// flag.
  /// </summary>
  private Point? _start;
  private Point _end;
  private bool _crop;
  /// <summary>
  /// Set at mouse down when the press lands inside an existing selection in crop mode, so the drag
  /// moves that selection instead of drawing a new one.
  /// </summary>
  private bool _movingSelection;
  private readonly List<(Point Start, Point End)> _arrows = [];

  internal event Action? Changed;

  internal ScreenshotCanvas(Bitmap image) {
    _image = image;
    _area = new Rectangle(Point.Empty, image.Size);
    DoubleBuffered = true;
    SetTool(true);
  }

  internal int Revision { get; private set; }

  /// <summary>
  /// Anything under 2 pixels in either direction, including a plain click that yields an empty
  /// rectangle, does not count as a selection.
  /// </summary>
  internal bool HasSelection => _selection.Width >= 2 && _selection.Height >= 2;

  internal Size ImageSize => _area.Size;

  internal void SetTool(bool crop) {
    // Releasing capture raises OnMouseCaptureChanged, which abandons any drag in progress before
    // the tool switches.
    Capture = false;
    _crop = crop;
    Cursor = Cursors.Cross;
  }

  internal void ApplyCrop() {
    // A selection that is too small leaves the area unchanged.
    if (HasSelection)
      ChangeArea(_selection);
  }

  internal void ResetCrop() =>
    ChangeArea(new Rectangle(Point.Empty, _image.Size));

  internal void ClearArrows() {
    _arrows.Clear();
    Revision++;
    Invalidate();
  }

  private void ChangeArea(Rectangle area) {
    Capture = false;
    _area = area;
    // The old selection is dropped because it was drawn against the previous area.
    _selection = Rectangle.Empty;
    Revision++;
    Changed?.Invoke();
    Invalidate();
    Cursor = Cursors.Cross;
  }

  /// <summary>
  /// Scales a control point by the ratio of area size to control size, then offsets it by the area
  /// origin. Example: area 800x600 at (100,50) on a 400x300 control maps point (200,150) to
  /// (100+400, 50+300) = (500,350). Clamping pins drags outside the control to the area edges, and
  /// Math.Max avoids dividing by zero when the control has no size.
  /// </summary>
  private Point Source(Point at) => new(
    _area.X + Math.Clamp((int)((double)at.X * _area.Width / Math.Max(1, Width)), 0, _area.Width),
    _area.Y + Math.Clamp((int)((double)at.Y * _area.Height / Math.Max(1, Height)), 0, _area.Height));

  private bool CanMoveSelection(Point source) => _crop && HasSelection && _selection.Contains(source);

  protected override void OnMouseDown(MouseEventArgs e) {
    base.OnMouseDown(e);
    if (e.Button != MouseButtons.Left)
      return;
    _end = Source(e.Location);
    _start = _end;
    // Decided once per press, so DragSelection either moves or draws for the whole drag.
    _movingSelection = CanMoveSelection(_end);
    Cursor = _movingSelection ? Cursors.SizeAll : Cursors.Cross;
    // Capture keeps move and up events coming when the pointer leaves the control.
    Capture = true;
  }

  protected override void OnMouseMove(MouseEventArgs e) {
    base.OnMouseMove(e);
    var location = Source(e.Location);
    // Hover only: the cursor hints whether the selection can be moved.
    if (_start == null) {
      Cursor = CanMoveSelection(location) ? Cursors.SizeAll : Cursors.Cross;
      return;
    }
    _end = location;
    Invalidate();
  }

  protected override void OnMouseUp(MouseEventArgs e) {
    base.OnMouseUp(e);
    // Ignores other buttons and releases with no drag in progress, such as after capture was lost.
    if (_start is not { } start || e.Button != MouseButtons.Left)
      return;
    _end = Source(e.Location);
    if (_crop)
      _selection = DragSelection(start, _end);
    else if (start != _end) {
      // Reached only when the arrow has length, so a click without movement adds nothing.
      _arrows.Add((start, _end));
      Revision++;
    }
    _start = null;
    Capture = false;
    Cursor = CanMoveSelection(_end) ? Cursors.SizeAll : Cursors.Cross;
    Changed?.Invoke();
    Invalidate();
  }

  protected override void OnMouseCaptureChanged(EventArgs e) {
    base.OnMouseCaptureChanged(e);
    // Capture lost any other way cancels the drag without committing it; after a normal mouse up
    // _start is already null, so nothing happens.
    if (!Capture && _start != null) {
      _start = null;
      Cursor = Cursors.Cross;
      Invalidate();
    }
  }

  private Rectangle DragSelection(Point start, Point end) {
    if (!_movingSelection)
      return Between(start, end);
    // Shifts the existing selection by the drag offset, clamped to stay fully inside the area.
    // Example: area 800 wide at x=0, selection at x=700 with width 80, drag of +50 gives 750,
    // clamped to 720.
    var left = Math.Clamp(_selection.X + (end.X - start.X), _area.Left, _area.Right - _selection.Width);
    var top = Math.Clamp(_selection.Y + (end.Y - start.Y), _area.Top, _area.Bottom - _selection.Height);
    return new Rectangle(left, top, _selection.Width, _selection.Height);
  }

  /// <summary>
  /// Normalises two corners given in any order into a rectangle.
  /// </summary>
  private static Rectangle Between(Point a, Point b) => Rectangle.FromLTRB(
    Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

  protected override void OnPaint(PaintEventArgs e) {
    base.OnPaint(e);
    if (Width == 0 || Height == 0)
      return;
    PaintImage(e.Graphics, ClientRectangle);
    if (!_crop && _start is { } start)
      DrawArrow(e.Graphics, start, _end);
    // During a crop drag the preview follows the live endpoint; otherwise the committed selection
    // is shown.
    var selection = _crop && _start is { } moving ? DragSelection(moving, _end) : _selection;
    if (selection.Width <= 0 || selection.Height <= 0)
      return;
    using var fill = new SolidBrush(Color.FromArgb(42, Color.RoyalBlue));
    // The transform set by PaintImage is still active, so the width is given in image pixels and
    // scaled to stay about 2 control pixels wide.
    using var border = new Pen(Color.RoyalBlue, 2f * _area.Width / Width) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
    e.Graphics.FillRectangle(fill, selection);
    e.Graphics.DrawRectangle(border, selection);
  }

  private void PaintImage(Graphics graphics, Rectangle destination) {
    graphics.DrawImage(_image, destination, _area, GraphicsUnit.Pixel);
    // After the bitmap is drawn, this transform maps image coordinates onto the destination so
    // arrows and the later selection drawn in OnPaint land in place.
    graphics.ScaleTransform((float)destination.Width / _area.Width, (float)destination.Height / _area.Height);
    graphics.TranslateTransform(-_area.X, -_area.Y);
    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
    foreach (var arrow in _arrows)
      DrawArrow(graphics, arrow.Start, arrow.End);
  }

  private static void DrawArrow(Graphics graphics, Point start, Point end) {
    using var cap = new System.Drawing.Drawing2D.AdjustableArrowCap(4, 5);
    using var pen = new Pen(Color.Red, 4) { CustomEndCap = cap };
    graphics.DrawLine(pen, start, end);
  }

  internal byte[] Encode() {
    // The bitmap is exactly the area size, so the transform in PaintImage reduces to a
    // translation.
    using var image = new Bitmap(_area.Width, _area.Height, PixelFormat.Format24bppRgb);
    using (var graphics = Graphics.FromImage(image))
      PaintImage(graphics, new Rectangle(Point.Empty, _area.Size));
    using var stream = new MemoryStream();
    image.Save(stream, ImageFormat.Png);
    return stream.ToArray();
  }
}
