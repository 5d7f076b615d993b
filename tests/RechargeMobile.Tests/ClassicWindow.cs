namespace FlexyUSSDWindows.Tests;

using System.Reflection;

/// <summary>
/// The classic window (MainForm, created as Program.Main creates it once the licence check has
/// passed) running on its own UI thread after its startup, against the modem stand-in (SIM PINs
/// set to the PINs this build sends) or against no modem at all. Every dialog it opens is given to
/// the first queued answer whose title it contains, or noted in Seen and closed.
/// </summary>
public sealed class ClassicWindow : IDisposable
{
    private const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    private readonly List<(string Title, Action<Form> Answer)> answers = new();
    private readonly HashSet<Form> handled = new();
    private readonly Thread thread;
    private MainForm? form;
    private Exception? failure;
    private int running;

    public ClassicWindow() : this(true)
    {
    }

    internal ClassicWindow(bool withModem, Action? beforeStart = null)
    {
        DataFolder.Fresh();
        if (withModem)
        {
            Modem = new ModemStandIn();
            foreach (var name in new[] { "MOBILIS", "OOREDOO", "DJEZZY" })
            {
                Modem.Change(name, sim => sim["pin"] = $"<{name.ToLowerInvariant()}-pin>");
            }
        }

        beforeStart?.Invoke();
        thread = new Thread(() =>
        {
            // Mono's WindowsFormsSynchronizationContext posts through one control of the first
            // thread that made it: the window's awaits resume through a control of this thread.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            using var marshal = new Control();
            marshal.CreateControl();
            SynchronizationContext.SetSynchronizationContext(new UiThread.ControlContext(marshal));
            var created = new MainForm();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) => AnswerDialogs(created);
            timer.Start();
            form = created;
            Application.Run(created);
            timer.Dispose();
            WindowsFormsSynchronizationContext.AutoInstall = true;
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        try
        {
            WaitFor(() => form?.IsHandleCreated == true && Get<bool>("startupBalanceInitializationComplete"), 90, "startup");
        }
        catch
        {
            Dispose();
            throw;
        }

        // The startup has started the three timers; they are stopped so that no tick talks to a
        // modem during a test (the tests raise their ticks).
        TimersStarted = Ui(() => Timers.All(timer => Get<System.Windows.Forms.Timer>(timer).Enabled));
        Ui(() => Timers.ToList().ForEach(timer => Get<System.Windows.Forms.Timer>(timer).Stop()));
    }

    public static string[] Timers { get; } = { "smsArchiveMonitorTimer", "automaticBackupTimer", "automaticCreditTimer" };

    public bool TimersStarted { get; }

    /// <summary>Raises a timer's Tick as the timer itself does.</summary>
    public void Tick(string timer) => Ui(() => typeof(System.Windows.Forms.Timer).GetMethod("OnTick", Members)!.Invoke(Get<System.Windows.Forms.Timer>(timer), new object[] { EventArgs.Empty }));

    public MainForm Form => form!;

    /// <summary>True once the window has closed and its UI thread has ended.</summary>
    public bool Closed => !thread.IsAlive;

    internal ModemStandIn? Modem { get; }

    /// <summary>"title: text" of every dialog shown, in order.</summary>
    public List<string> Seen { get; } = new();

    public void Answer(string title, Action<Form> answer)
    {
        lock (answers)
        {
            answers.Add((title, answer));
        }
    }

    /// <summary>Drops the answers a failed test left and closes the dialogs it left open.</summary>
    public void Reset()
    {
        lock (answers)
        {
            answers.Clear();
        }

        failure = null;
        CloseLeftDialogs();
    }

    /// <summary>
    /// Closes the window's dialogs that are still shown and waits until their modal loops are over:
    /// a dialog left open by a failed test would keep its loop running under every later one.
    /// </summary>
    private void CloseLeftDialogs()
    {
        var left = Ui(() => Application.OpenForms.Cast<Form>().Where(open => open != form && !open.InvokeRequired && open.Visible).ToList());
        Ui(() => left.ForEach(dialog => dialog.Close()));
        WaitFor(() => left.All(dialog => !dialog.Modal), 40, "the dialogs left open");
    }

    /// <summary>Waits until every queued answer has been given, then throws what an answer threw.</summary>
    public void Answered(int seconds = 40)
    {
        // A dialog's modal loop can still run messages after its answer has closed it: Modal turns
        // false only once that loop is over and the code that opened the dialog goes on.
        WaitFor(() => { lock (answers) { return answers.Count == 0 && running == 0 && handled.All(dialog => !dialog.Modal || (dialog.Visible && dialog.DialogResult == DialogResult.None)); } }, seconds, "the dialogs " + string.Join(", ", answers.Select(a => a.Title)));
        Sync();
        if (Interlocked.Exchange(ref failure, null) is { } failed)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failed).Throw();
        }
    }

    /// <summary>Returns once the UI thread has handled every message posted before.</summary>
    public void Sync() => Ui(() => { });

    public string Last(string title)
    {
        lock (Seen)
        {
            return Seen.LastOrDefault(line => line.StartsWith(title, StringComparison.Ordinal)) ?? string.Empty;
        }
    }

    public void Ui(Action action) => Form.Invoke(action);

    /// <summary>Runs an action on the UI thread without waiting, for controls that open dialogs.</summary>
    public void Post(Action action) => Form.BeginInvoke(action);

    public T Ui<T>(Func<T> function) => (T)Form.Invoke(function);

    public T Get<T>(string field) => Ui(() => (T)typeof(MainForm).GetField(field, Members)!.GetValue(form)!);

    /// <summary>Calls a method of MainForm that takes no argument, on the UI thread.</summary>
    public void Call(string method) => Ui(() => typeof(MainForm).GetMethod(method, Members, null, Type.EmptyTypes, null)!.Invoke(form, null));

    /// <summary>Polls the condition on the UI thread.</summary>
    public void WaitFor(Func<bool> condition, int seconds = 40, string what = "the condition")
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!(form is { IsHandleCreated: true } && Ui(condition)))
        {
            if (DateTime.Now > end || !thread.IsAlive)
            {
                string state = form is not { IsHandleCreated: true } || !thread.IsAlive ? "no window" : Ui(() => $"{Get<ComboBox>("operatorComboBox").Text}, {Get<Label>("soldCreditsLabel").Text}, bars "
                    + string.Join(" ", new[] { "mobilisSignalBars", "ooredooSignalBars", "operatorCSignalBars" }.Select(bars => Get<SignalBarsControl>(bars).ActiveSegments)));
                throw new TimeoutException($"Waited in vain for {what} ({state}). Dialogs: {string.Join(" / ", Seen)}");
            }

            Thread.Sleep(100);
        }
    }

    /// <summary>Waits until the refreshes an operator change starts are over.</summary>
    public void Settle() => WaitFor(() => Get<SemaphoreSlim>("mobilisSoldCheckGate").CurrentCount == 1
        && new[] { "soldCreditsLabel", "ooredooSoldButton", "djezzySoldButton" }.All(control => !Get<Control>(control).Text.Contains("checking"))
        && new[] { "mobilisSignalBars", "ooredooSignalBars", "operatorCSignalBars" }.All(bars => Get<SignalBarsControl>(bars).ActiveSegments > 0), 40, "the refreshes");

    public static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control
        => All<T>(root).FirstOrDefault(control => match?.Invoke(control) ?? true) ?? throw new InvalidOperationException($"No {typeof(T).Name} in {root.Text}");

    public static IEnumerable<T> All<T>(Control root) where T : Control
        => root.Controls.Cast<Control>().SelectMany(child => (child is T found ? new[] { found } : Enumerable.Empty<T>()).Concat(All<T>(child)));

    public static void Click(Control root, string text)
        => (All<Button>(root).FirstOrDefault(button => button.Text == text) ?? throw new InvalidOperationException($"No button {text} in {root.Text}: {string.Join(", ", All<Button>(root).Select(button => button.Text))}")).PerformClick();

    /// <summary>Types text into a box key by key, as the keyboard does (WM_CHAR).</summary>
    public static void TypeInto(TextBox box, string text)
    {
        box.Text = string.Empty;
        var wndProc = box.GetType().GetMethod("WndProc", Members)!;
        foreach (char key in text)
        {
            wndProc.Invoke(box, new object[] { Message.Create(box.Handle, 0x0102, (IntPtr)key, IntPtr.Zero) });
        }
    }

    /// <summary>Answers Yes to a message box.</summary>
    public static void Yes(Form box) => box.DialogResult = DialogResult.Yes;

    /// <summary>The text of a message box (Mono keeps it in msgbox_text); empty for other forms.</summary>
    public static string TextOf(Form dialog)
        => dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialog) as string ?? string.Empty;

    /// <summary>Answers a file dialog (Mono shows it as a form) with a path.</summary>
    public static void ChooseFile(Form dialog, string path)
    {
        Find<ComboBox>(dialog, box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        Find<Button>(dialog, button => button.DialogResult == DialogResult.OK || button.Text is "Open" or "Save" or "&Open" or "&Save").PerformClick();
    }

    private void AnswerDialogs(MainForm owner)
    {
        // Mono lists the forms of every UI thread here: only this window's own are answered.
        foreach (var dialog in Application.OpenForms.Cast<Form>().Where(open => open != owner && !handled.Contains(open) && open.IsHandleCreated && !open.InvokeRequired).ToList())
        {
            handled.Add(dialog);
            lock (Seen)
            {
                Seen.Add(dialog.Text + ": " + TextOf(dialog));
            }

            Action<Form>? answer = null;
            lock (answers)
            {
                int index = answers.FindIndex(queued => dialog.Text.Contains(queued.Title));
                if (index >= 0)
                {
                    answer = answers[index].Answer;
                    answers.RemoveAt(index);
                    running++;
                }
            }

            owner.BeginInvoke(new Action(() =>
            {
                try
                {
                    (answer ?? (open => open.Close()))(dialog);
                }
                catch (Exception exception)
                {
                    lock (Seen)
                    {
                        Seen.Add("answer failed: " + exception.Message);
                    }

                    failure ??= exception;
                    dialog.Close();
                }
                finally
                {
                    lock (answers)
                    {
                        running -= answer is null ? 0 : 1;
                    }
                }
            }));
        }
    }

    public void Dispose()
    {
        if (thread.IsAlive && form is { IsHandleCreated: true })
        {
            CloseLeftDialogs();
            Ui(() => Form.Close());
            thread.Join(TimeSpan.FromSeconds(30));
        }

        Modem?.Dispose();
    }
}
