/*
 * Modal dialog that gathers the text, pixel size and bold flag for one annotation. AddText reads
 * the three properties after ShowDialog, which pass the controls' current values straight through.
 * The OK and Cancel buttons set DialogResult, so closing with either one ends the modal loop.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MacKeyBridge;

internal sealed class TextInputDialog : Form
{
    private readonly TextBox _text = new() { Multiline = true, ScrollBars = ScrollBars.Vertical };
    /// <summary>
    /// Size limits run from 10 to 160 with a default of 32; AddText uses the value as a font size
    /// in pixels.
    /// </summary>
    private readonly NumericUpDown _fontSize = new() { Minimum = 10, Maximum = 160, Value = 32 };
    private readonly CheckBox _bold = new() { Text = "Đậm", AutoSize = true };

    public string EnteredText => _text.Text;
    public float FontSize => (float)_fontSize.Value;
    public bool Bold => _bold.Checked;

    public TextInputDialog(Color color)
    {
        Text = "Thêm chữ";
        ClientSize = new Size(430, 230);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        _text.Location = new Point(16, 16);
        _text.Size = new Size(398, 130);
        // Previews the text in the colour that will be drawn.
        _text.ForeColor = color;
        var label = new Label { Text = "Cỡ chữ:", AutoSize = true, Location = new Point(16, 164) };
        _fontSize.Location = new Point(75, 160);
        _fontSize.Width = 65;
        _bold.Location = new Point(155, 163);
        var ok = new Button { Text = "Thêm", DialogResult = DialogResult.OK, Location = new Point(258, 185), Size = new Size(75, 30) };
        var cancel = new Button { Text = "Hủy", DialogResult = DialogResult.Cancel, Location = new Point(339, 185), Size = new Size(75, 30) };
        // AcceptsReturn is left false, so Enter in the multiline box presses OK instead of
        // starting a new line.
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.AddRange([_text, label, _fontSize, _bold, ok, cancel]);
    }
}
