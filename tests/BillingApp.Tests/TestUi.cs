using System.Diagnostics;
using System.Reflection;

namespace BillingApp.Tests;

/// <summary>Driving forms from tests: the message loop, private controls and message boxes.</summary>
internal static class TestUi
{
    private static readonly FieldInfo InvokeControl =
        typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static)!;

    /// <summary>
    /// Mono's WindowsFormsSynchronizationContext posts to one static control, owned by whichever
    /// thread first used the type (in tests, maybe a Task.Run thread); it is re-made on this one.
    /// </summary>
    public static void OwnUiContext()
    {
        if (InvokeControl.GetValue(null) is Control { InvokeRequired: false }) return;
        var control = new Control();
        control.CreateControl();
        InvokeControl.SetValue(null, control);
    }

    public static T Run<T>(Func<Task<T>> work) => Task.Run(work).GetAwaiter().GetResult();

    /// <summary>Shows the form with a WinForms context, so its async handlers resume on this thread.</summary>
    public static T Open<T>(T form) where T : Form
    {
        OwnUiContext();
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        form.Show();
        return form;
    }

    /// <summary>Pumps the message loop until the condition holds.</summary>
    public static void Until(Func<bool> done, int seconds = 15)
    {
        OwnUiContext();
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(seconds)) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Pumps the message loop for a while, so work already posted to it runs.</summary>
    public static void Pump(int milliseconds)
    {
        var clock = Stopwatch.StartNew();
        Until(() => clock.ElapsedMilliseconds > milliseconds);
    }

    /// <summary>Raises a control's Click as a user's click does, also where a collapsed section hides it.</summary>
    public static void Click(Control control) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [EventArgs.Empty]);

    public static T Get<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner);

    /// <summary>Runs act on the first dialog of type T once ready says so (modal dialogs block the caller).</summary>
    public static void WhenShown<T>(Func<T, bool> ready, Action<T> act) where T : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && ready(f)) is not { } dialog) return;
            timer.Dispose();
            act(dialog);
        };
        timer.Start();
    }

    /// <summary>
    /// Answers every message box as it appears (they block under Xvfb) by clicking the button whose
    /// text is given, or closing it; keeps each box's caption and message (Mono's msgbox_text).
    /// </summary>
    public static System.Windows.Forms.Timer AnswerMessageBoxes(List<string> seen, string? button = null)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                seen.Add(box.Text + ": " + Field<string>(box, "msgbox_text"));
                var answer = button is null ? null : box.Controls.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == button);
                if (answer is null) box.Close(); else Click(answer);
            }
        };
        timer.Start();
        return timer;
    }
}
