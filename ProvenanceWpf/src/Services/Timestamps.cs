/*
 * RaiseChanged calls every subscriber to the process-wide Changed event, and does nothing when
 * there are none.
 */
namespace Provenance.Wpf.Services;

public static class Timestamps
{
	public static event Action Changed;

	internal static void RaiseChanged()
	{
		Changed?.Invoke();
	}
}
