using System.Collections.ObjectModel;
namespace Provenance.Wpf.ViewModels.Shared;

public static class CollectionPatch
{
	/// <summary>
	/// Makes <paramref name="list"/> match <paramref name="next"/>, editing it in place. A
	/// collection bound to a live surface (a map selector, a list) must not be rebuilt—
	/// replacing the instance under a bound selector strands rows already on screen, whose
	/// handlers still answer for the collection they came from. Existing rows are matched
	/// to new ones from the top of the unmatched remainder: a row for the same object is
	/// kept, moved to where it belongs, and re-set only when its value changed; an unmatched
	/// new row is inserted at its place; leftover rows are removed.
	/// </summary>
	public static void Patch<T>(
		this ObservableCollection<T> list, IReadOnlyList<T> next,
		Func<T, T, bool> sameRow, Func<T, T, bool> equal, Action<int, T>? replace = null)
	{
		for (var i = 0; i < next.Count; i++)
		{
			var found = -1;
			// Rows before i already match next, so the search starts at i. The first matching row
			// wins.
			for (var j = i; j < list.Count && found < 0; j++)
				if (sameRow(list[j], next[i]))
					found = j;
			if (found < 0)
			{
				list.Insert(i, next[i]);
				continue;
			}
			if (found != i)
				list.Move(found, i);
			if (!equal(list[i], next[i]))
			{
				// When replace is given, it updates the row in place instead of setting the
				// element.
				if (replace == null)
					list[i] = next[i];
				else
					replace(i, next[i]);
			}
		}
		// After the loop, the first next.Count rows equal next, so only unmatched rows remain past
		// them.
		while (list.Count > next.Count)
			list.RemoveAt(list.Count - 1);
	}
}
