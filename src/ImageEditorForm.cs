/*
 * Keeps an editable copy of a bitmap in a zoomable picture box and turns left-button drags into
 * drawing, cropping, pixelating or picture placement. Mouse positions are mapped to image pixels
 * through _zoom. Pen and highlighter strokes are drawn onto the bitmap as the mouse moves, while
 * the other drag tools are only previewed in the Paint handler until mouse up commits them. A copy
 * of the bitmap goes onto an undo stack capped at 30 before changes, and that push empties the
 * redo stack. ReplaceImage swaps in a new working bitmap, disposes the old one and resizes the
 * canvas; saving hands a separate copy to the caller and the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;

namespace MacKeyBridge;

internal sealed class ImageEditorForm : Form
{
    private readonly Panel _viewport = new();
    private readonly PictureBox _canvas = new();
    private readonly ToolStrip _toolbar = new();
    private readonly ToolStripLabel _colorPreview = new();
    private readonly ToolStripComboBox _widthPicker = new();
    private readonly ToolStripComboBox _zoomPicker = new();
    /// <summary>
    /// One entry per tool, so SelectTool can check exactly the active tool's button; a tool added
    /// twice would replace its earlier entry.
    /// </summary>
    private readonly Dictionary<EditorTool, ToolStripButton> _toolButtons = new();
    /// <summary>
    /// The stacks own their snapshots: a bitmap is disposed when trimmed, cleared or left at form
    /// disposal, or it becomes _image when popped.
    /// </summary>
    private readonly Stack<Bitmap> _undo = new();
    private readonly Stack<Bitmap> _redo = new();
    /// <summary>
    /// The working bitmap that _canvas displays; every edit draws into it directly, and this form
    /// disposes it when it is replaced.
    /// </summary>
    private Bitmap _image;
    /// <summary>
    /// Picture placed by the insert tool; while it is null, AddTool keeps the insert tool from
    /// being selected.
    /// </summary>
    private Bitmap? _insertImage;
    private EditorTool _tool = EditorTool.Pen;
    private Color _color = Color.Red;
    /// <summary>
    /// _start is the drag origin and _current the latest point, both in image pixels; _last is the
    /// previous freehand point, so each mouse move draws only the newest segment.
    /// </summary>
    private Point _start;
    private Point _current;
    private Point _last;
    /// <summary>
    /// Set by a left-button press with any tool but Text; move, up and the Paint preview all do
    /// nothing while it is false.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Canvas pixels per image pixel, for example 1.5 when "150%" is picked.
    /// </summary>
    private float _zoom = 1f;

    /// <summary>
    /// Set only by SaveAndClose, as a copy separate from _image, so it is not disposed with the
    /// form and the caller owns it.
    /// </summary>
    public Bitmap? ResultImage { get; private set; }

    public ImageEditorForm(Bitmap source)
    {
        // Edits go to a new bitmap, so the caller's source is never drawn on or disposed here.
        _image = new Bitmap(source);
        Text = "Chỉnh sửa ảnh — MacKeyBridge";
        Width = 1200;
        Height = 800;
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        // Lets Editor_KeyDown see Ctrl shortcuts and Escape before the focused control does.
        KeyPreview = true;

        BuildToolbar();
        _viewport.Dock = DockStyle.Fill;
        _viewport.AutoScroll = true;
        _viewport.BackColor = Color.FromArgb(35, 37, 42);
        // UpdateCanvasSize sets the box to image size times zoom, and stretch mode scales the
        // bitmap to fill it, which is how zoom is shown.
        _canvas.SizeMode = PictureBoxSizeMode.StretchImage;
        _canvas.Image = _image;
        // Mouse coordinates are relative to the canvas, so this margin inside the viewport does
        // not affect ToImagePoint.
        _canvas.Location = new Point(24, 24);
        _canvas.Cursor = Cursors.Cross;
        _canvas.MouseDown += Canvas_MouseDown;
        _canvas.MouseMove += Canvas_MouseMove;
        _canvas.MouseUp += Canvas_MouseUp;
        _canvas.Paint += Canvas_Paint;
        _viewport.Controls.Add(_canvas);
        Controls.Add(_viewport);
        Controls.Add(_toolbar);
        UpdateCanvasSize();
        KeyDown += Editor_KeyDown;
    }

    private void BuildToolbar()
    {
        _toolbar.Dock = DockStyle.Top;
        _toolbar.GripStyle = ToolStripGripStyle.Hidden;
        _toolbar.Padding = new Padding(8, 4, 8, 4);
        _toolbar.ImageScalingSize = new Size(20, 20);
        AddTool("Bút", EditorTool.Pen);
        AddTool("Đánh dấu", EditorTool.Highlighter);
        AddTool("Mũi tên", EditorTool.Arrow);
        AddTool("Chữ nhật", EditorTool.Rectangle);
        AddTool("Elip", EditorTool.Ellipse);
        AddTool("Chữ", EditorTool.Text);
        AddTool("Chèn ảnh", EditorTool.InsertImage, SelectInsertImage);
        AddTool("Cắt", EditorTool.Crop);
        AddTool("Làm mờ", EditorTool.Pixelate);
        _toolbar.Items.Add(new ToolStripSeparator());
        var colorButton = new ToolStripButton("Màu");
        colorButton.Click += (_, _) => ChooseColor();
        _colorPreview.Text = "■";
        _colorPreview.ForeColor = _color;
        _toolbar.Items.Add(colorButton);
        _toolbar.Items.Add(_colorPreview);
        _toolbar.Items.Add(new ToolStripLabel("Nét:"));
        _widthPicker.DropDownStyle = ComboBoxStyle.DropDownList;
        _widthPicker.AutoSize = false;
        _widthPicker.Width = 55;
        _widthPicker.Items.AddRange(["2", "4", "6", "10", "16", "24"]);
        _widthPicker.SelectedItem = "4";
        _toolbar.Items.Add(_widthPicker);
        _toolbar.Items.Add(new ToolStripSeparator());
        var undo = new ToolStripButton("Hoàn tác");
        undo.Click += (_, _) => Undo();
        var redo = new ToolStripButton("Làm lại");
        redo.Click += (_, _) => Redo();
        _toolbar.Items.Add(undo);
        _toolbar.Items.Add(redo);
        _toolbar.Items.Add(new ToolStripSeparator());
        _toolbar.Items.Add(new ToolStripLabel("Thu phóng:"));
        _zoomPicker.DropDownStyle = ComboBoxStyle.DropDownList;
        _zoomPicker.AutoSize = false;
        _zoomPicker.Width = 70;
        _zoomPicker.Items.AddRange(["25%", "50%", "75%", "100%", "125%", "150%", "200%"]);
        _zoomPicker.SelectedItem = "100%";
        _zoomPicker.SelectedIndexChanged += (_, _) =>
        {
            if (_zoomPicker.SelectedItem is string value)
            {
                // "150%" trims to "150", giving 150 / 100f = 1.5.
                _zoom = int.Parse(value.TrimEnd('%')) / 100f;
                UpdateCanvasSize();
            }
        };
        _toolbar.Items.Add(_zoomPicker);
        var copy = new ToolStripButton("Sao chép") { Alignment = ToolStripItemAlignment.Right };
        copy.Click += (_, _) => CopyToClipboard();
        var cancel = new ToolStripButton("Hủy") { Alignment = ToolStripItemAlignment.Right };
        cancel.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };
        var save = new ToolStripButton("Lưu & sao chép") { Alignment = ToolStripItemAlignment.Right };
        save.Font = new Font(save.Font, FontStyle.Bold);
        save.Click += (_, _) => SaveAndClose();
        _toolbar.Items.Add(save);
        _toolbar.Items.Add(cancel);
        _toolbar.Items.Add(copy);
        // Starts with Pen and checks its button before the form is shown.
        SelectTool(EditorTool.Pen);
    }

    private void AddTool(string text, EditorTool tool, Action? beforeSelect = null)
    {
        // The beforeSelect callback runs before the tool is chosen; the insert tool uses it to
        // open a file dialog first.
        var button = new ToolStripButton(text) { CheckOnClick = true };
        button.Click += (_, _) =>
        {
            beforeSelect?.Invoke();
            // CheckOnClick has already toggled this button, so the current tool is selected again
            // when no picture is loaded, which puts the checked state back in step with _tool.
            SelectTool(tool != EditorTool.InsertImage || _insertImage is not null ? tool : _tool);
        };
        _toolButtons[tool] = button;
        _toolbar.Items.Add(button);
    }

    /// <summary>
    /// Gives the CheckOnClick buttons radio behaviour by unchecking every button but the chosen
    /// tool's.
    /// </summary>
    private void SelectTool(EditorTool tool)
    {
        _tool = tool;
        foreach (var pair in _toolButtons)
        {
            pair.Value.Checked = pair.Key == tool;
        }

        _canvas.Cursor = tool == EditorTool.Text ? Cursors.IBeam : Cursors.Cross;
    }

    private void ChooseColor()
    {
        using var dialog = new ColorDialog { Color = _color, FullOpen = true };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        _color = dialog.Color;
        _colorPreview.ForeColor = _color;
    }

    private void SelectInsertImage()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Chọn ảnh để chèn",
            Filter = "Tệp ảnh|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|Tất cả tệp|*.*"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // The loaded image is copied and the original is disposed at the end of this block, so
            // the file is not held open by the copy in use.
            using var image = Image.FromFile(dialog.FileName);
            // The previous picture is disposed only once the new one has loaded, so a file that
            // fails to load leaves it usable.
            _insertImage?.Dispose();
            _insertImage = new Bitmap(image);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Không mở được ảnh", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// A Text click acts at once; the other tools start a drag whose points feed the move, up and
    /// Paint handlers.
    /// </summary>
    private void Canvas_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        var point = ToImagePoint(e.Location);
        if (_tool == EditorTool.Text)
        {
            AddText(point);
            return;
        }

        _start = _current = _last = point;
        _dragging = true;
        // Capture keeps move and up events coming to the canvas when the pointer leaves it, and
        // ToImagePoint clamps those points into the image.
        _canvas.Capture = true;
        if (_tool is EditorTool.Pen or EditorTool.Highlighter)
        {
            // Freehand tools change the bitmap on every move, so one snapshot is taken at the
            // start of each stroke; the other tools push only when mouse up commits.
            PushUndo();
        }
    }

    private void Canvas_MouseMove(object? sender, MouseEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }

        _current = ToImagePoint(e.Location);
        if (_tool is EditorTool.Pen or EditorTool.Highlighter)
        {
            DrawFreehand(_last, _current);
            _last = _current;
        }

        // Triggers Canvas_Paint, which draws the live preview for the non-freehand tools.
        _canvas.Invalidate();
    }

    private void Canvas_MouseUp(object? sender, MouseEventArgs e)
    {
        if (!_dragging || e.Button != MouseButtons.Left)
        {
            return;
        }

        _current = ToImagePoint(e.Location);
        _dragging = false;
        _canvas.Capture = false;
        if (_tool is not EditorTool.Pen and not EditorTool.Highlighter)
        {
            var region = Normalize(_start, _current);
            // An arrow needs a Manhattan length above 2, so (10,10) to (11,12) gives 1 + 2 = 3 and
            // commits; other tools need width and height above 1, so a drag from (5,5) to (6,9),
            // width 1, is dropped without an undo entry.
            if (_tool == EditorTool.Arrow ? Math.Abs(_current.X - _start.X) + Math.Abs(_current.Y - _start.Y) > 2 : region.Width > 1 && region.Height > 1)
            {
                PushUndo();
                CommitTool(region);
            }
        }

        _canvas.Invalidate();
    }

    /// <summary>
    /// Highlighter ink is the chosen colour at alpha 80 of 255 and four times the width, so width 4
    /// gives a 16-pixel stroke; round caps let consecutive segments join without gaps.
    /// </summary>
    private void DrawFreehand(Point from, Point to)
    {
        using var graphics = Graphics.FromImage(_image);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var drawColor = _tool == EditorTool.Highlighter
            ? Color.FromArgb(80, _color)
            : _color;
        var drawWidth = CurrentWidth * (_tool == EditorTool.Highlighter ? 4 : 1);
        using var pen = new Pen(drawColor, drawWidth) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        graphics.DrawLine(pen, from, to);
        // Refresh repaints at once rather than waiting for the queued invalidate, so the stroke
        // follows the pointer.
        _canvas.Refresh();
    }

    private void CommitTool(Rectangle region)
    {
        // Crop and Pixelate rebuild pixels on their own and return before any pen or graphics is
        // created.
        if (_tool == EditorTool.Crop)
        {
            Crop(region);
            return;
        }

        if (_tool == EditorTool.Pixelate)
        {
            Pixelate(region);
            return;
        }

        using var graphics = Graphics.FromImage(_image);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = CreatePen();
        switch (_tool)
        {
            case EditorTool.Arrow:
                // The arrowhead grows with stroke width but never below 4 by 5: width 2 gives 3.6
                // and 4.8, raised to 4 and 5, while width 10 gives 18 by 24.
                using (var cap = new AdjustableArrowCap(Math.Max(4, CurrentWidth * 1.8f), Math.Max(5, CurrentWidth * 2.4f)))
                {
                    pen.CustomEndCap = cap;
                    // Drawn from _start to _current rather than from the normalized region, which
                    // would lose the drag direction.
                    graphics.DrawLine(pen, _start, _current);
                }
                break;
            case EditorTool.Rectangle:
                graphics.DrawRectangle(pen, region);
                break;
            case EditorTool.Ellipse:
                graphics.DrawEllipse(pen, region);
                break;
            case EditorTool.InsertImage:
                if (_insertImage is not null)
                {
                    graphics.DrawImage(_insertImage, region);
                }
                break;
        }
    }

    private void AddText(Point location)
    {
        using var dialog = new TextInputDialog(_color);
        // A cancelled dialog or blank text returns before PushUndo, so no empty undo step is
        // recorded.
        if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.EnteredText))
        {
            return;
        }

        PushUndo();
        using var graphics = Graphics.FromImage(_image);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        // The size is in pixels, so text keeps the same size in the image whatever the zoom.
        using var font = new Font("Segoe UI", dialog.FontSize, dialog.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        using var shadow = new SolidBrush(Color.FromArgb(110, Color.Black));
        using var brush = new SolidBrush(_color);
        // A semi-transparent black copy one pixel down and right is drawn first as a shadow under
        // the coloured text.
        graphics.DrawString(dialog.EnteredText, font, shadow, location.X + 1, location.Y + 1);
        graphics.DrawString(dialog.EnteredText, font, brush, location);
        _canvas.Invalidate();
    }

    private void Crop(Rectangle region)
    {
        // ToImagePoint already clamps points, so this only guards the far edge.
        region.Intersect(new Rectangle(Point.Empty, _image.Size));
        if (region.Width < 2 || region.Height < 2)
        {
            return;
        }

        // A copy of the region becomes the new working image; the pre-crop image already sits on
        // the undo stack.
        var cropped = new Bitmap(region.Width, region.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(cropped))
        {
            graphics.DrawImage(_image, new Rectangle(Point.Empty, cropped.Size), region, GraphicsUnit.Pixel);
        }

        ReplaceImage(cropped);
    }

    private void Pixelate(Rectangle region)
    {
        region.Intersect(new Rectangle(Point.Empty, _image.Size));
        if (region.Width < 2 || region.Height < 2)
        {
            return;
        }

        // Blocks are at least 4 pixels, or one eighteenth of the shorter side: a 360×200 region
        // gives 200 / 18 = 11, so it shrinks to 32×18.
        var block = Math.Max(4, Math.Min(region.Width, region.Height) / 18);
        var small = new Size(Math.Max(1, region.Width / block), Math.Max(1, region.Height / block));
        using var reduced = new Bitmap(small.Width, small.Height);
        using (var graphics = Graphics.FromImage(reduced))
        {
            graphics.InterpolationMode = InterpolationMode.Low;
            graphics.DrawImage(_image, new Rectangle(Point.Empty, small), region, GraphicsUnit.Pixel);
        }

        using var target = Graphics.FromImage(_image);
        // Scaling the reduced copy back with nearest neighbour turns each of its pixels into a
        // flat block, and the half-pixel offset keeps those blocks aligned with the region's
        // edges.
        target.InterpolationMode = InterpolationMode.NearestNeighbor;
        target.PixelOffsetMode = PixelOffsetMode.Half;
        target.DrawImage(reduced, region);
    }

    /// <summary>
    /// Previews the drag in canvas coordinates over the displayed image without touching the
    /// bitmap; the width is scaled by zoom, with a minimum of 1, so it matches the committed
    /// stroke.
    /// </summary>
    private void Canvas_Paint(object? sender, PaintEventArgs e)
    {
        if (!_dragging || _tool is EditorTool.Pen or EditorTool.Highlighter)
        {
            return;
        }

        var a = ToCanvasPoint(_start);
        var b = ToCanvasPoint(_current);
        var region = Normalize(a, b);
        using var pen = new Pen(_tool == EditorTool.Crop ? Color.White : _color, Math.Max(1, CurrentWidth * _zoom))
        {
            DashStyle = _tool is EditorTool.Crop or EditorTool.Pixelate ? DashStyle.Dash : DashStyle.Solid
        };
        switch (_tool)
        {
            case EditorTool.Arrow:
                // The preview arrowhead has a fixed size rather than the width-scaled head that
                // CommitTool draws.
                using (var cap = new AdjustableArrowCap(6, 8))
                {
                    pen.CustomEndCap = cap;
                    e.Graphics.DrawLine(pen, a, b);
                    return;
                }
            case EditorTool.Rectangle:
            case EditorTool.Crop:
            case EditorTool.Pixelate:
                e.Graphics.DrawRectangle(pen, region);
                break;
            case EditorTool.Ellipse:
                e.Graphics.DrawEllipse(pen, region);
                break;
            case EditorTool.InsertImage:
                if (_insertImage is not null)
                {
                    e.Graphics.DrawImage(_insertImage, region);
                    // The white outline shows the placement bounds for the inserted picture.
                    e.Graphics.DrawRectangle(Pens.White, region);
                }
                break;
        }
    }

    private Pen CreatePen() => new(_color, CurrentWidth) { StartCap = LineCap.Round, EndCap = LineCap.Round };

    /// <summary>
    /// Falls back to 4 if the picker holds no number.
    /// </summary>
    private int CurrentWidth => int.TryParse(_widthPicker.SelectedItem?.ToString(), out var value) ? value : 4;

    /// <summary>
    /// Truncating and clamping keep points inside the bitmap, so a drag that ends off-canvas still
    /// gives valid pixels. Crop and Pixelate regions leave out their right and bottom edge, so for
    /// them a point may lie on the far edge, and a drag past it takes in the last column and row.
    /// </summary>
    private Point ToImagePoint(Point point) => new(
        Math.Max(0, Math.Min((int)(point.X / _zoom), _image.Width - FarEdgeInset)),
        Math.Max(0, Math.Min((int)(point.Y / _zoom), _image.Height - FarEdgeInset)));

    private int FarEdgeInset => _tool is EditorTool.Crop or EditorTool.Pixelate ? 0 : 1;

    /// <summary>
    /// Inverse of ToImagePoint, truncated: image point (101, 40) at zoom 0.5 gives canvas point
    /// (50, 20).
    /// </summary>
    private Point ToCanvasPoint(Point point) => new((int)(point.X * _zoom), (int)(point.Y * _zoom));

    /// <summary>
    /// Orders the corners so a drag in any direction yields non-negative width and height.
    /// </summary>
    private static Rectangle Normalize(Point a, Point b) => Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

    private void PushUndo()
    {
        // After this push, a 31st entry makes the loop run once to drop the oldest snapshot.
        _undo.Push(new Bitmap(_image));
        while (_undo.Count > 30)
        {
            // ToArray lists newest first, so buffer[0] is newest and buffer[30] oldest; re-pushing
            // 29 down to 0 puts the newest back on top, and indexes from 30 up are disposed.
            var buffer = _undo.ToArray();
            _undo.Clear();
            for (var index = 29; index >= 0; index--)
            {
                _undo.Push(buffer[index]);
            }

            for (var index = 30; index < buffer.Length; index++)
            {
                buffer[index].Dispose();
            }
        }

        // A new edit makes the redo history unreachable, so its bitmaps are disposed.
        ClearStack(_redo);
    }

    private void Undo()
    {
        if (_undo.Count == 0)
        {
            return;
        }

        // The current image is saved to redo as a copy, and the popped snapshot is handed to
        // ReplaceImage, which takes ownership of it.
        _redo.Push(new Bitmap(_image));
        ReplaceImage(_undo.Pop());
    }

    private void Redo()
    {
        if (_redo.Count == 0)
        {
            return;
        }

        // Mirrors Undo, but the redo stack is not cleared here, so repeated redos keep working.
        _undo.Push(new Bitmap(_image));
        ReplaceImage(_redo.Pop());
    }

    private void ReplaceImage(Bitmap replacement)
    {
        // The picture box is detached before the old bitmap is disposed, so it never paints a
        // disposed image.
        _canvas.Image = null;
        _image.Dispose();
        _image = replacement;
        _canvas.Image = _image;
        // Crop and undo can change dimensions, so the canvas is resized to the new image at the
        // current zoom.
        UpdateCanvasSize();
        _canvas.Invalidate();
    }

    /// <summary>
    /// A 1000×600 image at 25% gives a 250×150 canvas; the minimum of 1 keeps the size positive.
    /// </summary>
    private void UpdateCanvasSize() => _canvas.Size = new Size(Math.Max(1, (int)(_image.Width * _zoom)), Math.Max(1, (int)(_image.Height * _zoom)));

    private void SaveAndClose()
    {
        ResultImage = new Bitmap(_image);
        Clipboard.SetImage(ResultImage);
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Editor_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Control && e.KeyCode == Keys.Z)
        {
            Undo();
            // SuppressKeyPress keeps the shortcut from also reaching the focused control as a key
            // press.
            e.SuppressKeyPress = true;
        }
        else if (e.Control && e.KeyCode == Keys.Y)
        {
            Redo();
            e.SuppressKeyPress = true;
        }
        else if (e.Control && e.KeyCode == Keys.C)
        {
            CopyToClipboard();
            e.SuppressKeyPress = true;
        }
        else if (e.Control && e.KeyCode == Keys.S)
        {
            SaveAndClose();
            e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.Escape)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }

    /// <summary>
    /// Disposes each bitmap before emptying the stack, since the stacks own their entries.
    /// </summary>
    private static void ClearStack(Stack<Bitmap> stack)
    {
        foreach (var item in stack)
        {
            item.Dispose();
        }
        stack.Clear();
    }

    private void CopyToClipboard()
    {
        // The temporary copy is disposed once SetImage returns.
        using var copy = new Bitmap(_image);
        Clipboard.SetImage(copy);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detaches the image before disposing it, then releases every bitmap this form owns;
            // ResultImage is left to the caller.
            _canvas.Image = null;
            _image.Dispose();
            _insertImage?.Dispose();
            ClearStack(_undo);
            ClearStack(_redo);
        }
        base.Dispose(disposing);
    }
}
