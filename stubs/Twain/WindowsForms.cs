// Stand-in for the few System.Windows.Forms types TwainBridge uses (Windows Forms exists on
// Windows only): an invisible form whose Application.Run loop runs the actions Invoke hands it.
using System.Collections.Concurrent;

namespace System.Windows.Forms
{
    public enum FormWindowState { Normal, Minimized, Maximized }

    public class Form
    {
        private readonly BlockingCollection<Action> _queue = new();
        private int _loopThreadId = -1;

        public string Text { get; set; } = "";
        public FormWindowState WindowState { get; set; }
        public bool ShowInTaskbar { get; set; } = true;
        public bool IsDisposed { get; private set; }
        /// <summary>
        /// Handle is a random nonzero number here, not a window handle created by Windows as in
        /// Windows Forms.
        /// </summary>
        public IntPtr Handle { get; } = new(Random.Shared.Next(1, int.MaxValue));

        public event EventHandler? Load;

        /// <summary>
        /// Hide does nothing in this stub, whereas Windows Forms makes the form invisible.
        /// </summary>
        public void Hide() { }

        public void Close()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            _queue.CompleteAdding();
        }

        public T Invoke<T>(Func<T> method)
        {
            if (Environment.CurrentManagedThreadId == _loopThreadId) return method();
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            _queue.Add(() =>
            {
                try { done.SetResult(method()); }
                catch (Exception ex) { done.SetException(ex); }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        public void Invoke(Action method) => Invoke<bool>(() => { method(); return true; });

        internal void RunLoop()
        {
            _loopThreadId = Environment.CurrentManagedThreadId;
            Load?.Invoke(this, EventArgs.Empty);
            foreach (var action in _queue.GetConsumingEnumerable())
                action();
        }
    }

    public static class Application
    {
        public static void Run(Form mainForm) => mainForm.RunLoop();
    }
}
