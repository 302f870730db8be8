/*
 * Two-state flag for whether a timeout is enabled or disabled.
 */
namespace Carbon.Network
{
	public enum TimeoutStatus
	{
		Enabled,
		Disabled
	}
}
