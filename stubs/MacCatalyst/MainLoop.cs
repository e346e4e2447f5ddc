// Stand-in for the Mac's main thread run loop: one thread runs every posted action in order. It is the
// dispatcher MAUI asks for, the SynchronizationContext of that thread, and it makes the timers that MAUI's
// IDispatcher hands out, each firing on that thread after its Interval.
using System.Threading.Channels;
using Microsoft.Maui.Dispatching;

namespace UIKit
{
	public class MainLoop : IDispatcher, IDispatcherProvider
	{
		readonly Channel<Action> _work = Channel.CreateUnbounded<Action>();
		readonly Thread _thread = Thread.CurrentThread;
		bool _stopped;

		public MainLoop() => SynchronizationContext.SetSynchronizationContext(new LoopContext(this));

		public bool IsDispatchRequired => Thread.CurrentThread != _thread;

		public bool Dispatch(Action action) => _work.Writer.TryWrite(action);

		public bool DispatchDelayed(TimeSpan delay, Action action)
		{
			Task.Delay(delay).ContinueWith(_ => Dispatch(action));
			return true;
		}

		public IDispatcherTimer CreateTimer() => new LoopTimer(this);

		public IDispatcher GetForCurrentThread() => this;

		/// <summary>Runs the posted actions until Stop; afterEach runs after every one of them.</summary>
		public void Run(Action afterEach)
		{
			while (!_stopped && _work.Reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult())
			{
				while (!_stopped && _work.Reader.TryRead(out var action))
				{
					action();
					afterEach();
				}
			}
		}

		public void Stop()
		{
			_stopped = true;
			_work.Writer.TryComplete();
		}

		/// <summary>Runs the action on the loop and waits until it has run.</summary>
		public void Send(Action action)
		{
			var done = new ManualResetEventSlim();
			if (!Dispatch(() => { try { action(); } finally { done.Set(); } }))
				return;
			done.Wait();
		}

		class LoopContext(MainLoop loop) : SynchronizationContext
		{
			public override void Post(SendOrPostCallback d, object state) => loop.Dispatch(() => d(state));

			public override void Send(SendOrPostCallback d, object state)
			{
				if (loop.IsDispatchRequired)
					loop.Send(() => d(state));
				else
					d(state);
			}
		}
	}

	public class LoopTimer(MainLoop loop) : IDispatcherTimer
	{
		Timer _timer;

		public TimeSpan Interval { get; set; }
		public bool IsRepeating { get; set; } = true;
		public bool IsRunning => _timer != null;
		public event EventHandler Tick;

		public void Start()
		{
			Stop();
			_timer = new Timer(_ => loop.Dispatch(Fire), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
		}

		public void Stop()
		{
			_timer?.Dispose();
			_timer = null;
		}

		/// <summary>One tick, as the loop runs it when the Interval has passed.</summary>
		public void Fire()
		{
			if (!IsRepeating)
				Stop();
			Tick?.Invoke(this, EventArgs.Empty);
		}
	}
}
