// Stand-in for the Windows UI thread: a queue that Run() drains on the calling thread. It is the
// dispatcher of every thread and the synchronization context of its own.
namespace Microsoft.Maui.Dispatching;

using System.Collections.Concurrent;

public sealed class UiLoop : SynchronizationContext, IDispatcherProvider, IDispatcher
{
    private readonly BlockingCollection<Action> _queue = new();
    private Thread? _thread;

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public IDispatcher? GetForCurrentThread() => this;

    public bool Dispatch(Action action)
    {
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new LoopTimer(this);

    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));

    public void Run()
    {
        _thread = Thread.CurrentThread;
        SetSynchronizationContext(this);
        foreach (var action in _queue.GetConsumingEnumerable())
            action();
    }

    private sealed class LoopTimer(UiLoop loop) : IDispatcherTimer
    {
        private Timer? _timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        /// <summary>Each tick runs on the loop, unless this timer was stopped or restarted since.</summary>
        public void Start()
        {
            Stop();
            Timer? timer = null;
            timer = _timer = new Timer(_ => loop.Dispatch(() =>
            {
                if (_timer == timer) Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
