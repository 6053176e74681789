using System.Windows;
using System.Windows.Threading;

namespace Provenance.Wpf.Services;

// This app's handoff to the UI thread.
//
// Post queues the work and returns; Run waits for it. Without a dispatcher nothing is run, except by RunAsync, which then runs the work where it is.
public sealed class UiThread
{
	// Null when there is no application.
	private readonly Dispatcher? _dispatcher = Application.Current?.Dispatcher;

	public bool Available => _dispatcher != null;

	public void Post(Action action) => _dispatcher?.InvokeAsync(action);
	public void Post(Func<Task> action) => _dispatcher?.InvokeAsync(action);

	public void Run(Action action) => _dispatcher?.Invoke(action);

	/// <summary>
	/// Without a dispatcher func isn't run and default(T) is returned.
	/// </summary>
	public T Run<T>(Func<T> func) => _dispatcher != null ? _dispatcher.Invoke(func) : default!;

	// Completes once everything queued before it has run.
	public Task Flush() => _dispatcher?.InvokeAsync(() => { }).Task ?? Task.CompletedTask;

	public async Task<T> RunAsync<T>(Func<Task<T>> func)
	{
		if (_dispatcher == null) return await func();
		// The outer await yields the Task that func returned on the UI thread; the inner await
		// yields its result.
		return await await _dispatcher.InvokeAsync(func);
	}
}
