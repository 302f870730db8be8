using Carbon.Core;
using Carbon.Core.Collections;

namespace Carbon.Network
{
    /// <summary>
    /// Control interface to handle player group over Session level.
    /// </summary>
    public interface ISessionProxy : IPlayerGroupProxy
    {
        #region Properties

        /// <summary>
        /// The highest round-trip latency across the session's members, in milliseconds.
        /// </summary>
        int WorstCaseLatencyMS { get; }

        #endregion

        #region Methods

        bool OpenConnection(NetworkPlayerID playerID);

        bool CloseConnection(NetworkPlayerID playerID);

        #endregion
    }
}
