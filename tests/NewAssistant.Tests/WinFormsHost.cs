namespace NewAssistant.Tests;

/// <summary>
/// One STA thread with a message loop for every form the tests open (Mono's WinForms keeps one
/// desktop connection), driving each form with a script and closing it afterwards.
/// </summary>
internal static class WinFormsHost
{
    private static readonly Lazy<Control> Pump = new(() =>
    {
        Control? pump = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            pump = new Control();
            pump.CreateControl();
            _ = pump.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return pump!;
    });

    internal static void Run(Func<Form> create, Func<Form, Task> script, int timeoutMs = 30000)
    {
        var done = new TaskCompletionSource<bool>();
        Pump.Value.BeginInvoke(new Action(async () =>
        {
            Form? form = null;
            try
            {
                form = create();
                form.Show();
                await Task.Delay(200);
                await script(form);
                done.TrySetResult(true);
            }
            catch (Exception ex) { done.TrySetException(ex); }
            finally { form?.Close(); form?.Dispose(); }
        }));
        Assert.True(done.Task.Wait(timeoutMs), "the form did not finish in time");
    }

    /// <summary>Waits on the UI thread, letting the message loop run, until the condition holds.</summary>
    internal static async Task Until(Func<bool> condition, int timeoutMs = 20000)
    {
        var end = Environment.TickCount + timeoutMs;
        while (!condition())
        {
            if (Environment.TickCount > end) throw new TimeoutException("condition not met");
            await Task.Delay(50);
        }
    }

    internal static IEnumerable<Control> All(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (var nested in All(child)) yield return nested;
        }
    }

    internal static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control
        => All(root).OfType<T>().First(control => match?.Invoke(control) ?? true);
}
