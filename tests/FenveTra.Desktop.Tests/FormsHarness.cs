// Test helper: runs the program's forms on their own STA thread with a Windows Forms message loop,
// as Program does, so that the forms' async handlers resume on the UI thread while a test waits.
using System.Diagnostics;

namespace FenveTra.Desktop.Tests;

public sealed class FormsHarness : IDisposable
{
    // One UI thread for the whole test run: Mono's WindowsFormsSynchronizationContext posts to the
    // first thread that ran a message loop, so a second UI thread would never see its continuations.
    private static readonly Lazy<Control> UiThread = new(() =>
    {
        Control? marshal = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            marshal = new Control();
            _ = marshal.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return marshal!;
    });

    private readonly Control _marshal = UiThread.Value;

    public T Run<T>(Func<T> action) => (T)_marshal.Invoke(action);

    public void Run(Action action) => _marshal.Invoke(action);

    /// <summary>Runs without waiting, for clicks whose handler may open a modal dialog.</summary>
    public void Post(Action action) => _marshal.BeginInvoke(action);

    public void Click(Control button) => Post(() => ((Button)button).PerformClick());

    /// <summary>Waits until the condition, read on the UI thread, holds; fails after the timeout.</summary>
    public void WaitUntil(Func<bool> condition, string what, int seconds = 30)
    {
        var watch = Stopwatch.StartNew();
        while (!Run(condition))
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(seconds))
                throw new TimeoutException("Timed out waiting for: " + what);
            Thread.Sleep(100);
        }
    }

    /// <summary>Waits for a control of type T under any open form that matches the predicate.</summary>
    public T Find<T>(Func<T, bool> match, string what, int seconds = 30) where T : Control
    {
        T? found = null;
        WaitUntil(() => (found = All<T>().FirstOrDefault(c => c.Visible && match(c))) is not null, what, seconds);
        return found!;
    }

    public T FindText<T>(string text, int seconds = 30) where T : Control
        => Find<T>(c => c.Text.Contains(text), $"{typeof(T).Name} « {text} »", seconds);

    public bool Shows(string text) => Run(() => All<Control>().Any(c => c.Visible && c.Text.Contains(text)));

    /// <summary>
    /// Answers the dialog (message box or prompt) whose title or text contains the given words with
    /// its button captioned with one of the given texts (message boxes speak the system's language).
    /// </summary>
    public void Answer(string dialogText, params string[] buttonTexts)
    {
        Button? button = null;
        WaitUntil(() => (button = OpenForms().Where(f => Texts(f).Any(t => t.Contains(dialogText)))
            .SelectMany(Controls).OfType<Button>().LastOrDefault(b => buttonTexts.Contains(b.Text.Replace("&", "")))) is not null,
            $"dialog « {dialogText} »");
        Post(() => button!.PerformClick());
    }

    /// <summary>Answers the open or save file dialog (Mono's own form: a name box and Open/Save) with a full path.</summary>
    public void ChooseFile(string path)
    {
        Form? dialog = null;
        WaitUntil(() => (dialog = OpenForms().FirstOrDefault(f => Controls(f).OfType<ComboBox>().Any()
            && Controls(f).OfType<Button>().Any(b => b.Text.Replace("&", "") is "Open" or "Save"))) is not null, "file dialog");
        Post(() =>
        {
            Controls(dialog!).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            Controls(dialog!).OfType<Button>().First(b => b.Text.Replace("&", "") is "Open" or "Save").PerformClick();
        });
    }

    /// <summary>Opens the dashboard for a signed-in client, as LoginForm does, on its first page.</summary>
    public DashboardForm OpenDashboard(ApiClient api)
    {
        var logger = new DesktopLogger(Path.Combine(Path.GetTempPath(), "fenvetra-tests"));
        var dashboard = Run(() => { var form = new DashboardForm(api, logger); form.Show(); return form; });
        FindText<Label>("Approbations en attente");
        return dashboard;
    }

    /// <summary>Opens a page from the sidebar, as a user does.</summary>
    public void Navigate(string label) => Click(Find<NavigationButton>(b => b.Text == label, "sidebar « " + label + " »"));

    public IReadOnlyList<T> All<T>() where T : Control => Run(() => OpenForms().SelectMany(Controls).OfType<T>().ToList());

    public void Dispose() => Run(() =>
    {
        foreach (var form in OpenForms().ToList()) form.Dispose();
    });

    private static IEnumerable<Form> OpenForms() => Application.OpenForms.Cast<Form>().ToList();

    private static IEnumerable<string> Texts(Control root) => Controls(root).Select(c => c.Text).Prepend(root.Text).Prepend(MessageText(root));

    /// <summary>The text of a message box: Mono's message box form draws it and holds no label.</summary>
    private static string MessageText(Control root) =>
        root.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(root) as string ?? "";

    private static IEnumerable<Control> Controls(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (var nested in Controls(child)) yield return nested;
        }
    }
}
