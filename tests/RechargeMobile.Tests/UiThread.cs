namespace FlexyUSSDWindows.Tests;

/// <summary>
/// Runs a test's UI code on a new STA thread that pumps messages until the test's task ends.
/// Mono's WindowsFormsSynchronizationContext posts through a control of the first thread that
/// installed it, so awaits on any later UI thread would never resume: each run installs its own
/// context over a control of its own thread instead.
/// </summary>
internal static class UiThread
{
    public static void Run(Func<Task> test, int seconds = 90)
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            WindowsFormsSynchronizationContext.AutoInstall = false;
            using var marshal = new Control();
            marshal.CreateControl();
            SynchronizationContext.SetSynchronizationContext(new ControlContext(marshal));
            try
            {
                var task = test();
                while (!task.IsCompleted)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }

                failure = task.Exception?.InnerException;
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            finally
            {
                foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                {
                    form.Dispose();
                }

                WindowsFormsSynchronizationContext.AutoInstall = true;
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromSeconds(seconds)), "the UI thread did not finish");
        if (failure is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>Runs synchronous UI code the same way.</summary>
    public static void Run(Action test, int seconds = 90) => Run(() => { test(); return Task.CompletedTask; }, seconds);

    internal sealed class ControlContext(Control control) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state) => control.BeginInvoke(callback, state);

        public override void Send(SendOrPostCallback callback, object? state) => control.Invoke(callback, state);

        public override SynchronizationContext CreateCopy() => this;
    }
}
