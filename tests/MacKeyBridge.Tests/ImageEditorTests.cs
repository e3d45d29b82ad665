/*
 * Checks ImageEditorForm's tools, undo history, clipboard copy and save or cancel by opening the
 * form on a plain or random bitmap and reading its pixels back. Most tests pick a tool through its
 * toolbar button, drag across the canvas and compare single pixels, whole pixel arrays or colour
 * counts with values worked out from the drag. Dialogs that the editor opens (text, file, colour,
 * message box) are answered inside the call that opens them. The helpers name fields such as
 * _image, _canvas, _undo, _toolbar and _toolButtons as strings, so renaming those fields breaks
 * these tests.
 */
using System.Drawing.Imaging;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace MacKeyBridge.Tests;

public class ImageEditorTests
{
    /// <summary>
    /// Colours are compared as ARGB ints because Color equality also compares names, so Color.Red
    /// never equals a colour read back from a bitmap.
    /// </summary>
    private static readonly int Red = Color.Red.ToArgb();
    private static readonly int White = Color.White.ToArgb();

    [Fact]
    public void PenAndHighlighterDrawIntoTheImage()
    {
        // The first drag runs before any tool is chosen, so it uses the editor's starting tool and
        // colour.
        using var editor = Open(White);
        Ui.Drag(Canvas(editor), new Point(20, 20), new Point(180, 20));
        Select(editor, EditorTool.Highlighter);
        Ui.Drag(Canvas(editor), new Point(20, 60), new Point(180, 60));

        var image = Image(editor);
        Assert.Equal(Red, image.GetPixel(100, 20).ToArgb());
        // White 6 pixels below the line at y 20 means the pen stroke is narrower than 12.
        Assert.Equal(White, image.GetPixel(100, 26).ToArgb());
        // Four times the width of 4, and see-through red over white.
        var highlighted = image.GetPixel(100, 66);
        // Red over white keeps R at 255, and a G between 150 and 200 means the red is partly
        // see-through: neither opaque (G 0) nor absent (G 255).
        Assert.Equal(255, highlighted.R);
        Assert.InRange(highlighted.G, 150, 200);
    }

    [Theory]
    [InlineData(nameof(EditorTool.Arrow))]
    [InlineData(nameof(EditorTool.Rectangle))]
    [InlineData(nameof(EditorTool.Ellipse))]
    public void ShapesDrawOnMouseUpAndShortDragsAddNothing(string tool)
    {
        using var editor = Open(White);
        Select(editor, (EditorTool)Enum.Parse(typeof(EditorTool), tool));
        var blank = Pixels(Image(editor));

        // A drag of a single pixel must leave both the pixels and the undo stack unchanged.
        Ui.Drag(Canvas(editor), new Point(50, 50), new Point(51, 51));
        Assert.Equal(blank, Pixels(Image(editor)));
        Assert.Empty(Ui.Field<Stack<Bitmap>>(editor, "_undo"));

        // Mouse down and move alone must not draw; the shape appears only on mouse up, which
        // pushes exactly one undo snapshot.
        Ui.Raise(Canvas(editor), "OnMouseDown", Mouse(20, 20));
        Ui.Raise(Canvas(editor), "OnMouseMove", Mouse(150, 80));
        Assert.Equal(blank, Pixels(Image(editor)));
        Ui.Raise(Canvas(editor), "OnMouseUp", Mouse(150, 80));
        Assert.NotEqual(blank, Pixels(Image(editor)));
        Assert.Single(Ui.Field<Stack<Bitmap>>(editor, "_undo"));
    }

    [Fact]
    public void TextIsDrawnAtTheClickWithTheDialogsSizeAndBoldAndBlankTextAddsNothing()
    {
        using var editor = Open(White, 300, 200);
        Select(editor, EditorTool.Text);
        // Type clicks the canvas with the text tool and fills the dialog that opens with the text,
        // a size of 40 and the bold flag before pressing OK.
        void Type(Point at, string text, bool bold) => Ui.Answer(() => Ui.Raise(Canvas(editor), "OnMouseDown", Mouse(at.X, at.Y)), form =>
        {
            Ui.Field<TextBox>(form, "_text").Text = text;
            Ui.Field<NumericUpDown>(form, "_fontSize").Value = 40;
            Ui.Field<CheckBox>(form, "_bold").Checked = bold;
            form.DialogResult = DialogResult.OK;
        });

        // Spaces and a line break count as blank text, so nothing is drawn and no snapshot is
        // pushed.
        Type(new Point(10, 10), " \n ", true);
        Assert.Empty(Ui.Field<Stack<Bitmap>>(editor, "_undo"));
        Type(new Point(10, 10), "WW", false);
        // The bold text goes at y 100 so that its red pixels fall in the lower half, which is
        // counted separately.
        Type(new Point(10, 100), "WW", true);

        var image = Image(editor);
        var regular = RedPoints(image, new Rectangle(0, 0, 300, 100));
        var bold = RedPoints(image, new Rectangle(0, 100, 300, 100));
        // The regular text should start 0 to 10 pixels right of the click at x 10 and 0 to 20
        // pixels below it, and its red should span 20 to 45 pixels in height.
        Assert.InRange(regular.Min(p => p.X), 10, 20);
        Assert.InRange(regular.Min(p => p.Y), 10, 30);
        Assert.InRange(regular.Max(p => p.Y) - regular.Min(p => p.Y), 20, 45);
        // For the same text, bold must give more than a quarter more red pixels; with integer
        // maths, 400 regular pixels would need more than 500.
        Assert.True(bold.Count > regular.Count * 5 / 4);
    }

    [Fact]
    public void InsertedPictureIsDrawnIntoTheDraggedBox()
    {
        using var editor = Open(White);
        // A 10 by 10 blue PNG is picked through the InsertImage file dialog, and the drag then
        // asks for a 40 by 40 box from (20, 20).
        ChoosePicture(editor, SavePicture(Color.Blue));
        Ui.Drag(Canvas(editor), new Point(20, 20), new Point(60, 60));

        // (40, 40) lies inside the box, while (70, 70) lies past its far corner at (60, 60).
        Assert.Equal(Color.Blue.ToArgb(), Image(editor).GetPixel(40, 40).ToArgb());
        Assert.Equal(White, Image(editor).GetPixel(70, 70).ToArgb());
    }

    [Fact]
    public void CancelledPickerWithNoPictureLeavesTheToolInUseChecked()
    {
        using var editor = Open(White);
        Select(editor, EditorTool.Rectangle);

        // Choosing InsertImage opens the picker; cancelling it with no picture loaded must leave
        // Rectangle as the only checked button.
        Ui.Answer(() => Select(editor, EditorTool.InsertImage), form => form.DialogResult = DialogResult.Cancel);

        var buttons = Ui.Field<Dictionary<EditorTool, ToolStripButton>>(editor, "_toolButtons");
        Assert.Equal([EditorTool.Rectangle], buttons.Where(pair => pair.Value.Checked).Select(pair => pair.Key));
    }

    [Fact]
    public void PictureThatFailsToLoadLeavesThePreviousPictureUsable()
    {
        using var editor = Open(White);
        ChoosePicture(editor, SavePicture(Color.Blue));
        var notAnImage = Path.GetTempFileName();
        File.WriteAllText(notAnImage, "not an image");

        var warned = false;
        // The file dialog is given a text file, and the failed load must show a message box, which
        // is closed here and noted in warned.
        Ui.Answer(() => Select(editor, EditorTool.InsertImage), form =>
        {
            if (form.GetType().Name == "MessageBoxForm")
            {
                warned = true;
                form.Close();
            }
            else
            {
                Ui.ChooseFile(form, notAnImage);
            }
        });
        Ui.Drag(Canvas(editor), new Point(20, 20), new Point(60, 60));

        Assert.True(warned);
        // The later drag must still insert the blue picture chosen first.
        Assert.Equal(Color.Blue.ToArgb(), Image(editor).GetPixel(40, 40).ToArgb());
    }

    [Fact]
    public void CropReplacesTheImageWithTheRegion()
    {
        // Noise gives the pixels random colours from a fixed seed, so a matching pixel pins down
        // where the crop starts.
        using var editor = Open(Noise());
        var corner = Image(editor).GetPixel(100, 100);
        Select(editor, EditorTool.Crop);

        Ui.Drag(Canvas(editor), new Point(100, 100), new Point(150, 130));

        // Dragging from (100, 100) to (150, 130) gives a 50 by 30 image whose top-left pixel is
        // the old (100, 100).
        Assert.Equal(new Size(50, 30), Image(editor).Size);
        Assert.Equal(corner, Image(editor).GetPixel(0, 0));
    }

    [Fact]
    public void PixelateTurnsTheRegionIntoBlocks()
    {
        using var editor = Open(Noise());
        var outside = Image(editor).GetPixel(150, 150);
        Select(editor, EditorTool.Pixelate);

        Ui.Drag(Canvas(editor), new Point(20, 20), new Point(110, 80));

        // 90 by 60 gives blocks of 4, so at most 22 by 15 colours are left.
        Assert.InRange(Colours(Image(editor), new Rectangle(20, 20, 90, 60)), 1, 22 * 15);
        // (150, 150) lies outside the region from x 20 to 110 and y 20 to 80, so it must keep its
        // colour.
        Assert.Equal(outside, Image(editor).GetPixel(150, 150));
    }

    [Fact]
    public void CropAndPixelateDraggedPastTheFarEdgeReachIt()
    {
        using var cropped = Open(Noise());
        Select(cropped, EditorTool.Crop);
        // Dragging to (500, 400) on a 400 by 300 image must stop at the edge: 400 minus 100 by 300
        // minus 100 gives 300 by 200.
        Ui.Drag(Canvas(cropped), new Point(100, 100), new Point(500, 400));
        Assert.Equal(new Size(300, 200), Image(cropped).Size);

        using var pixelated = Open(Noise());
        Select(pixelated, EditorTool.Pixelate);
        Ui.Drag(Canvas(pixelated), new Point(0, 0), new Point(500, 400));
        // Blocks of 16, so the last column and row lie in the same blocks as their neighbours.
        var image = Image(pixelated);
        // Equal neighbours along the last column and the last row show that the pixelation reached
        // x 399 and y 299.
        Assert.All(Enumerable.Range(0, 300), y => Assert.Equal(image.GetPixel(398, y), image.GetPixel(399, y)));
        Assert.All(Enumerable.Range(0, 400), x => Assert.Equal(image.GetPixel(x, 298), image.GetPixel(x, 299)));
    }

    [Fact]
    public void ColourStrokeWidthAndZoomApplyToTheNextStroke()
    {
        using var editor = Open(White);
        // The Màu button opens the colour dialog, which is answered with blue; width 10 and zoom
        // 200% are then picked from the toolbar combo boxes.
        Ui.Answer(Item(editor, "Màu").PerformClick, form => Ui.ChooseColour(form, Color.Blue));
        Ui.Field<ToolStripComboBox>(editor, "_widthPicker").SelectedItem = "10";
        Ui.Field<ToolStripComboBox>(editor, "_zoomPicker").SelectedItem = "200%";
        // At 200% the 200 by 100 image becomes a 400 by 200 canvas.
        Assert.Equal(new Size(400, 200), Canvas(editor).Size);

        // At 200% canvas (40, 40) is image (20, 20).
        Ui.Drag(Canvas(editor), new Point(40, 40), new Point(200, 40));

        // The stroke runs from image x 20 to 100 at y 20; a width of 10 reaches y 24 but not y 40.
        Assert.Equal(Color.Blue.ToArgb(), Image(editor).GetPixel(60, 24).ToArgb());
        Assert.Equal(White, Image(editor).GetPixel(60, 40).ToArgb());
    }

    [Fact]
    public void UndoAndRedoByButtonAndKeyAndANewEditClearsRedo()
    {
        using var editor = Open(White);
        var blank = Pixels(Image(editor));
        Ui.Drag(Canvas(editor), new Point(20, 20), new Point(180, 20));
        var drawn = Pixels(Image(editor));

        // The toolbar buttons Hoàn tác and Làm lại and the keys Ctrl+Z and Ctrl+Y must each step
        // one edit back or forward.
        Item(editor, "Hoàn tác").PerformClick();
        Assert.Equal(blank, Pixels(Image(editor)));
        Item(editor, "Làm lại").PerformClick();
        Assert.Equal(drawn, Pixels(Image(editor)));
        Key(editor, Keys.Control | Keys.Z);
        Assert.Equal(blank, Pixels(Image(editor)));
        Key(editor, Keys.Control | Keys.Y);
        Assert.Equal(drawn, Pixels(Image(editor)));

        // After an undo, a new stroke must drop the redo step, so Ctrl+Y leaves the new branch
        // unchanged.
        Key(editor, Keys.Control | Keys.Z);
        Ui.Drag(Canvas(editor), new Point(20, 60), new Point(180, 60));
        var branch = Pixels(Image(editor));
        Key(editor, Keys.Control | Keys.Y);
        Assert.Equal(branch, Pixels(Image(editor)));
    }

    [Fact]
    public void OnlyTheThirtyNewestSnapshotsAreKept()
    {
        using var editor = Open(White);
        var afterFirst = new int[0];
        // The 31 strokes, 6 pixels apart so that none overlap, make 31 snapshots. With 30 kept, 31
        // undos must stop at the image after the first stroke rather than the blank one.
        for (var stroke = 0; stroke < 31; stroke++)
        {
            Ui.Drag(Canvas(editor), new Point(5 + stroke * 6, 10), new Point(5 + stroke * 6, 90));
            if (stroke == 0)
            {
                afterFirst = Pixels(Image(editor));
            }
        }

        for (var undo = 0; undo < 31; undo++)
        {
            Key(editor, Keys.Control | Keys.Z);
        }

        Assert.Equal(afterFirst, Pixels(Image(editor)));
    }

    [Fact]
    public void CopyPutsTheImageOnTheClipboardByButtonAndKey()
    {
        using var editor = Open(White);
        var before = ClipboardImage();
        Item(editor, "Sao chép").PerformClick();
        var copied = ClipboardImage();
        Key(editor, Keys.Control | Keys.C);

        // Each copy must store a new object, so NotSame compares references rather than pixels.
        Assert.NotNull(copied);
        Assert.NotSame(before, copied);
        Assert.NotSame(copied, ClipboardImage());
    }

    [Fact]
    public void SaveReturnsOkWithTheImageAndCancelReturnsNoImage()
    {
        // Both the Lưu & sao chép button and Ctrl+S must close with OK and return the edited
        // pixels in ResultImage.
        foreach (var save in new Action<ImageEditorForm>[] { e => Item(e, "Lưu & sao chép").PerformClick(), e => Key(e, Keys.Control | Keys.S) })
        {
            using var editor = Open(White);
            Ui.Drag(Canvas(editor), new Point(20, 20), new Point(180, 20));
            var drawn = Pixels(Image(editor));
            save(editor);
            Assert.Equal(DialogResult.OK, editor.DialogResult);
            Assert.Equal(drawn, Pixels(editor.ResultImage!));
        }

        // Both Hủy and Escape must close with Cancel and leave ResultImage null.
        foreach (var cancel in new Action<ImageEditorForm>[] { e => Item(e, "Hủy").PerformClick(), e => Key(e, Keys.Escape) })
        {
            using var editor = Open(White);
            cancel(editor);
            Assert.Equal(DialogResult.Cancel, editor.DialogResult);
            Assert.Null(editor.ResultImage);
        }
    }

    private static ImageEditorForm Open(int colour, int width = 200, int height = 100)
    {
        // The source is disposed as soon as Open returns, so the editor must not keep using it.
        using var source = new Bitmap(width, height);
        using (var graphics = Graphics.FromImage(source))
        {
            graphics.Clear(Color.FromArgb(colour));
        }

        return Open(source);
    }

    private static ImageEditorForm Open(Bitmap source)
    {
        var editor = new ImageEditorForm(source);
        // Show is used instead of ShowDialog, so the test keeps control and the form stays open
        // until it is disposed.
        editor.Show();
        return editor;
    }

    /// <summary>A 400 by 300 picture of random colours.</summary>
    private static Bitmap Noise()
    {
        // Seed 7 makes the noise the same on every run.
        var random = new Random(7);
        var bitmap = new Bitmap(400, 300, PixelFormat.Format32bppArgb);
        for (var y = 0; y < bitmap.Height; y++)
        {
            for (var x = 0; x < bitmap.Width; x++)
            {
                bitmap.SetPixel(x, y, Color.FromArgb(255, random.Next(256), random.Next(256), random.Next(256)));
            }
        }

        return bitmap;
    }

    private static string SavePicture(Color colour)
    {
        // A GUID in the name keeps the pictures of repeated or parallel runs apart.
        var path = Path.Combine(Path.GetTempPath(), $"MacKeyBridge.Tests-{Guid.NewGuid()}.png");
        using var picture = new Bitmap(10, 10);
        using (var graphics = Graphics.FromImage(picture))
        {
            graphics.Clear(colour);
        }

        picture.Save(path, ImageFormat.Png);
        return path;
    }

    private static void ChoosePicture(ImageEditorForm editor, string path) =>
        Ui.Answer(() => Select(editor, EditorTool.InsertImage), form => Ui.ChooseFile(form, path));

    /// <summary>
    /// The image that Mono's clipboard holds. Mono cannot hand it back to the process that set it,
    /// so the tests look at what it keeps.
    /// </summary>
    private static object? ClipboardImage()
    {
        // The ! operators make a missing type or field throw NullReferenceException on the next
        // call here rather than later.
        var store = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11")!
            .GetField("Clipboard", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        return Ui.Field<object?>(store, "image_source");
    }

    private static Bitmap Image(ImageEditorForm editor) => Ui.Field<Bitmap>(editor, "_image");

    private static PictureBox Canvas(ImageEditorForm editor) => Ui.Field<PictureBox>(editor, "_canvas");

    private static void Select(ImageEditorForm editor, EditorTool tool) =>
        Ui.Field<Dictionary<EditorTool, ToolStripButton>>(editor, "_toolButtons")[tool].PerformClick();

    private static ToolStripItem Item(ImageEditorForm editor, string text) =>
        Ui.Field<ToolStrip>(editor, "_toolbar").Items.Cast<ToolStripItem>().First(item => item.Text == text);

    private static void Key(ImageEditorForm editor, Keys keys) => Ui.Raise(editor, "OnKeyDown", new KeyEventArgs(keys));

    private static MouseEventArgs Mouse(int x, int y) => new(MouseButtons.Left, 1, x, y, 0);

    /// <summary>
    /// Pixels are flattened row by row, so index i is pixel (i % width, i / width); for example, i
    /// 205 on a 200-wide image is (5, 1).
    /// </summary>
    private static int[] Pixels(Bitmap bitmap) =>
        Enumerable.Range(0, bitmap.Width * bitmap.Height).Select(i => bitmap.GetPixel(i % bitmap.Width, i / bitmap.Width).ToArgb()).ToArray();

    private static List<Point> RedPoints(Bitmap bitmap, Rectangle area) =>
        Enumerable.Range(area.Top, area.Height).SelectMany(y => Enumerable.Range(area.Left, area.Width).Select(x => new Point(x, y)))
            .Where(p => bitmap.GetPixel(p.X, p.Y).ToArgb() == Red).ToList();

    /// <summary>
    /// Pixels read from a bitmap carry no names, so Distinct compares them by ARGB and counts
    /// colours.
    /// </summary>
    private static int Colours(Bitmap bitmap, Rectangle area) =>
        Enumerable.Range(area.Top, area.Height).SelectMany(y => Enumerable.Range(area.Left, area.Width).Select(x => bitmap.GetPixel(x, y))).Distinct().Count();
}
