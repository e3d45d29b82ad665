using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The tests share one X display, one clipboard and one history database.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MacKeyBridge.Tests;

/// <summary>
/// Reaches the forms' private parts by reflection and answers their modal dialogs.
/// </summary>
internal static class Ui
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    public static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, Private)!.GetValue(target)!;

    public static void Raise(Control control, string method, EventArgs e) =>
        typeof(Control).GetMethod(method, Private, null, [e.GetType()], null)!.Invoke(control, [e]);

    public static void Drag(Control control, Point from, Point to)
    {
        Raise(control, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, from.X, from.Y, 0));
        Raise(control, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, to.X, to.Y, 0));
        Raise(control, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, to.X, to.Y, 0));
    }

    /// <summary>
    /// Runs <paramref name="open"/>, which shows modal dialogs, while a timer hands each visible
    /// modal form to <paramref name="answer"/> once.
    /// </summary>
    public static void Answer(Action open, Action<Form> answer)
    {
        var answered = new HashSet<Form>();
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal).ToList())
            {
                if (answered.Add(form))
                {
                    answer(form);
                }
            }
        };
        timer.Start();
        open();
    }

    // Mono's file and colour dialogs are forms of its own, and their field "owner" is the dialog.

    public static void ChooseFile(Form form, string path)
    {
        var dialog = Field<CommonDialog>(form, "owner");
        ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Private)!.GetValue(dialog)!).Text = path;
        ((Button)typeof(FileDialog).GetField("openSaveButton", Private)!.GetValue(dialog)!).PerformClick();
    }

    public static void ChooseColour(Form form, Color colour)
    {
        Field<ColorDialog>(form, "owner").Color = colour;
        form.DialogResult = DialogResult.OK;
    }

    /// <summary>Pumps messages until the condition holds, for at most 20 seconds.</summary>
    public static void WaitFor(Func<bool> condition)
    {
        var end = DateTime.Now.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "timed out");
            Application.DoEvents();
            Thread.Sleep(50);
        }
    }
}
