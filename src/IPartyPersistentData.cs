/*
 * Party data holder whose only operation is Reset.
 */
namespace Carbon.Network
{
	public interface IPartyPersistentData
	{
		void Reset();
	}
}
