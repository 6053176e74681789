namespace Provenance.Common.Progress;

/// <summary>Reports straight away on the reporting thread, unlike <see cref="Progress{T}"/>,
/// which posts to a captured context.</summary>
public sealed class InlineProgress<T> : IProgress<T>
{
    readonly Action<T> _report;

    public InlineProgress(Action<T> report) { _report = report; }

    /// <summary>
    /// Runs on the reporting thread, so a callback fed from workers must handle concurrent calls.
    /// </summary>
    public void Report(T value) => _report(value);
}
