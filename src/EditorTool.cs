namespace MacKeyBridge;

/// <summary>
/// The tools of ImageEditorForm's toolbar.
/// </summary>
internal enum EditorTool
{
    Pen,
    Highlighter,
    Arrow,
    Rectangle,
    Ellipse,
    Text,
    InsertImage,
    Crop,
    Pixelate
}
