namespace Provenance.Wpf;

/// <summary>
/// Writes a <see cref="ThreadStaticAttribute"/> field of 48 distinct generic types on the
/// calling thread at start-up.
/// </summary>
public static class ThreadStaticsFix
{
	/// <summary>How many types have their field written.</summary>
	private const int DirectAreaBytes = 48;

	public static void Apply()
	{
		// The chain starts at OneByte<Root>, then OneByte<OneByte<Root>>, and so on, for 48 field
		// writes.
		Fill<Root>(DirectAreaBytes);
	}

	/// <summary>
	/// Writes <c>OneByte&lt;T&gt;</c>'s field, then goes on with <c>OneByte&lt;T&gt;</c> as the
	/// next type until <paramref name="left"/> runs out.
	/// </summary>
	private static void Fill<T>(int left)
	{
		OneByte<T>.Touched = 1;

		// Left counts down from 48 to 1. A left of 1 or less still writes once, then stops.
		if (left > 1)
		{
			Fill<OneByte<T>>(left - 1);
		}
	}

	/// <remarks>The first type in the chain.</remarks>
	private sealed class Root { }

	/// <remarks>One type per field written.</remarks>
	private sealed class OneByte<T>
	{
		/// <summary>
		/// Each thread has its own copy, so only the calling thread's copies are written.
		/// </summary>
		[ThreadStatic]
		internal static byte Touched;
	}
}
