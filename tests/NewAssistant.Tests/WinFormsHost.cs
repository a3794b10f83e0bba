namespace NewAssistant.Tests;

/// <summary>Runs a form on its own STA thread with a message loop, drives it with a script, then closes it.</summary>
internal static class WinFormsHost
{
    internal static void Run(Func<Form> create, Func<Form, Task> script, int timeoutMs = 30000)
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                using var form = create();
                form.Shown += async (_, _) =>
                {
                    try { await script(form); }
                    catch (Exception ex) { failure = ex; }
                    finally { form.DialogResult = DialogResult.Cancel; form.Close(); }
                };
                Application.Run(form);
            }
            catch (Exception ex) { failure ??= ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(timeoutMs), "the form did not finish in time");
        if (failure is not null) throw new AggregateException(failure);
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
