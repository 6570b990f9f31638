/*
 * Single-method client contract that receives satellite information as one string.
 */
using System.Threading.Tasks;

namespace service.Connection.Hubs.Clients;

public interface IGTSatInfoClient
{
    Task ReceiveSatellitesInfo(string satInfo);
}
