using System.Collections.ObjectModel;

namespace Provenance.Wpf.ViewModels.Social;

/// <summary>
/// A read-only list that keeps its own copy of the items it was given, so a later change to the
/// source doesn't reach a list a picker is bound to.
/// </summary>
public sealed class KeepList<T>(IEnumerable<T> items) : ReadOnlyCollection<T>(items.ToList());
