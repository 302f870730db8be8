/*
 * Offline session proxy in which OpenConnection adds a member and CloseConnection removes one,
 * with events raised only on change.
 */
namespace Carbon.Network
{
    public class NullSessionProxy : NullPlayerGroupProxy, ISessionProxy
    {
        #region Properties

        public int WorstCaseLatencyMS
        {
            // Fixed value, independent of the members.
            get { return 1; }
        }

        #endregion

        #region Methods

        public bool OpenConnection(NetworkPlayerID playerID)
        {
            AddPlayer(playerID);
            return true;
        }

        public bool CloseConnection(NetworkPlayerID playerID)
        {
            RemovePlayer(playerID);
            return true;
        }
        #endregion
    }
}
