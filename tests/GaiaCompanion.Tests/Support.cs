using System.Runtime.ExceptionServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Scratch folders, a copy of the stand-in engine, and a UI thread for window tests.</summary>
internal static class Support
{
    internal static string Scratch()
    {
        var path = Path.Combine(Path.GetTempPath(), "gaia-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>A fresh copy of stubs/engine; returns its folder.</summary>
    internal static string Engine()
    {
        var source = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/engine"));
        var target = Path.Combine(Scratch(), "engine");
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(target, file.Substring(source.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        return target;
    }

    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Queue = StartUiThread();

    /// <summary>One single-threaded-apartment thread runs every window test: Mono posts the
    /// windows' async continuations to the first thread that made a window.</summary>
    private static System.Collections.Concurrent.BlockingCollection<Action> StartUiThread()
    {
        var queue = new System.Collections.Concurrent.BlockingCollection<Action>();
        var thread = new Thread(() => { foreach (var action in queue.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return queue;
    }

    internal static void Ui(Action test)
    {
        ExceptionDispatchInfo? failure = null;
        using var done = new ManualResetEventSlim();
        Queue.Add(() =>
        {
            try { test(); }
            catch (Exception error) { failure = ExceptionDispatchInfo.Capture(error); }
            finally { done.Set(); }
        });
        done.Wait();
        failure?.Throw();
    }

    /// <summary>Answers the next modal window of type T with what answer does to it.</summary>
    internal static void Answer<T>(Action<T> answer) where T : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<T>().FirstOrDefault() is not { } form) return;
            timer.Dispose();
            answer(form);
        };
        timer.Start();
    }

    internal static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();
}
