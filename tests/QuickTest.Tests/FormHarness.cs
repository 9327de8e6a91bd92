/*
 * Helpers for the tests that open windows: every form shown on one long-lived STA thread with its
 * message loop, answers to the dialogs a form opens (found in Application.OpenForms, where Mono
 * also lists its MessageBox), controls found by their text, clicks raised through the control's own
 * OnClick, the form's private members reached by reflection, and a snapshot of the settings file
 * and the Run value for the tests that write them.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;

// The tests share QuickTest's Data/ folder beside the test host, the Run value and the static
// Theme, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorvimex.QuickTest.Tests
{
    internal static class FormHarness
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly object Gate = new();
        private static Control? _invoker;
        private static Exception? _startFailure;

        /// <summary>
        /// The first failure of the running window's steps, of a dialog's answer or of the program on
        /// the window thread.
        /// </summary>
        private static Exception? _failure;

        /// <summary>
        /// Starts the one thread that shows every window of the tests, before any test runs. Mono's
        /// WindowsFormsSynchronizationContext posts every await's continuation to a control made by
        /// the first thread that uses it, so that thread must be this one and must live on.
        /// </summary>
#pragma warning disable CS0436 // the attribute below, not the projects' copies
        [System.Runtime.CompilerServices.ModuleInitializer]
#pragma warning restore CS0436
        internal static void StartWindowThread()
        {
            using var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                try
                {
                    _ = new WindowsFormsSynchronizationContext();
                    _invoker = new Control();
                    _invoker.CreateControl();
                    Application.ThreadException += (_, e) => _failure ??= e.Exception;
                }
                catch (Exception exception) { _startFailure = exception; }
                ready.Set();
                if (_startFailure is null) Application.Run();
            }) { IsBackground = true, Name = "Windows" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait(TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// Shows the form that create builds on the window thread, runs the steps there once it is
        /// shown, then closes it, or, with closesItself, waits for the program to close it; a failure
        /// in the steps, in an answer or on the window thread fails the test.
        /// </summary>
        public static void Run<TForm>(Func<TForm> create, Action<TForm> steps, bool closesItself = false) where TForm : Form
        {
            if (_invoker is null) throw new InvalidOperationException("No window thread (is there a display?)", _startFailure);
            lock (Gate)
            {
                _failure = null;
                using var closed = new ManualResetEventSlim();
                _invoker.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        var form = create();
                        form.FormClosed += (_, _) => closed.Set();
                        form.Shown += (_, _) => form.BeginInvoke(new Action(() =>
                        {
                            try { steps(form); }
                            catch (Exception exception) { _failure ??= exception; }
                            finally { if (!form.IsDisposed && (!closesItself || _failure is not null)) form.Close(); }
                        }));
                        form.Show();
                    }
                    catch (Exception exception) { _failure ??= exception; closed.Set(); }
                }));
                if (!closed.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("The window did not close.", _failure);
                if (_failure is not null) ExceptionDispatchInfo.Capture(_failure).Throw();
            }
        }

        /// <summary>
        /// Answers the next visible dialog of the type (and kind, when given), from a timer of the
        /// window thread, so also inside the modal loop of the step that opened it; a failing answer
        /// closes the dialog and fails the test.
        /// </summary>
        public static void Answer<TDialog>(Action<TDialog> answer, Func<TDialog, bool>? kind = null) where TDialog : Form
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                if (Application.OpenForms.OfType<TDialog>().FirstOrDefault(dialog => dialog.Visible && (kind?.Invoke(dialog) ?? true)) is not { } open) return;
                timer.Dispose();
                try { answer(open); }
                catch (Exception exception) { _failure ??= exception; open.Close(); }
            };
            timer.Start();
        }

        /// <summary>
        /// Closes the next message box; Mono shows it as a form of its own.
        /// </summary>
        public static void CloseMessageBox() => Answer<Form>(box => box.Close(), box => box.GetType().Name == "MessageBoxForm");

        /// <summary>
        /// Lets the window thread run, so that the window's awaits resume, until the condition holds
        /// or 30 s pass; the caller asserts what it waited for.
        /// </summary>
        public static void Until(Func<bool> condition)
        {
            for (var deadline = DateTime.UtcNow.AddSeconds(30); !condition() && DateTime.UtcNow < deadline;)
                Application.DoEvents();
        }

        public static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

        public static T Find<T>(Control root, string text) where T : Control => All(root).OfType<T>().Single(control => control.Text == text);

        /// <summary>
        /// The card (GlowCardPanel) whose title label reads title.
        /// </summary>
        public static Control Card(Control root, string title) =>
            All(root).OfType<GlowCardPanel>().Single(card => card.Controls.OfType<Label>().Any(label => label.Text == title));

        public static void Click(Control control) => Call(control, "OnClick", EventArgs.Empty);

        public static void Click(Control root, string text) => Click(Find<Control>(root, text));

        public static T Get<T>(object target, string field) => (T)FieldOf(target.GetType(), field).GetValue(target)!;

        public static void Set(object target, string field, object? value) => FieldOf(target.GetType(), field).SetValue(target, value);

        public static object? Call(object target, string method, params object[] arguments)
        {
            for (var type = target.GetType(); type is not null; type = type.BaseType)
                if (type.GetMethod(method, Members | BindingFlags.DeclaredOnly) is { } found)
                    return found.Invoke(target, arguments);
            throw new MissingMethodException(target.GetType().Name, method);
        }

        public static Dictionary<string, TestResult> Results(QuickTestForm form) => Get<Dictionary<string, TestResult>>(form, "_results");

        public static DiagnosticState State(QuickTestForm form, string id) => Results(form)[id].State;

        private static FieldInfo FieldOf(Type type, string name) =>
            type.GetField(name, Members) ?? FieldOf(type.BaseType ?? throw new MissingFieldException(name), name);
    }

    /// <summary>
    /// The settings file and the Run value as they are now; Restore puts both back.
    /// </summary>
    internal static class SettingsSnapshot
    {
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", RunValueName = "LORVIMEX-QuickTest";

        public static string SettingsPath => Path.Combine(QuickTestSettingsStore.DataDirectory, "quicktest-settings.json");

        public static (string? File, string? RunValue) Take()
        {
            using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
            return (File.Exists(SettingsPath) ? File.ReadAllText(SettingsPath) : null, run?.GetValue(RunValueName) as string);
        }

        public static void Restore((string? File, string? RunValue) snapshot)
        {
            if (snapshot.File is null) File.Delete(SettingsPath);
            else File.WriteAllText(SettingsPath, snapshot.File);
            using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
            if (snapshot.RunValue is null) run.DeleteValue(RunValueName, false);
            else run.SetValue(RunValueName, snapshot.RunValue);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The test assembly's own copy: the two projects it sees both carry one from Polyfill.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute;
}
