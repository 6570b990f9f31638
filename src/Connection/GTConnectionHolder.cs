/*
 * Keeps one main, one satellite and one status connection, all built with the same isMain flag, as
 * settable properties for shared use; CloseConnections closes them in that order and logs once
 * after the third returns.
 */
using NLog;
using service.Connection.Builder;

namespace service.Connection
{
    public class GTConnectionHolder
    {
       private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public GTMainConnection MainConnection { get; set; }
        public GTSatelliteConnection SatelliteConnection { get; set; }
        public GTStatusConnection StatusConnection { get; set; }

        /// <summary>
        /// All three connections are created here, so each exists once the constructor returns.
        /// </summary>
        public GTConnectionHolder(bool isMain)
        {
            MainConnection = new GTMainConnection(isMain);
            SatelliteConnection = new GTSatelliteConnection(isMain);
            StatusConnection = new GTStatusConnection(isMain);
        }

        public void CloseConnections()
        {
            MainConnection.CloseConnection();
            SatelliteConnection.CloseConnection();
            StatusConnection.CloseConnection();
            Logger.Debug("Closed all connections");
        }
    }
}
