/*
 * Holds route paths such as "/status" and "/main" and method-name strings. Several method strings
 * equal the names of client interface methods, for example SyncNowMethod and
 * IGTSatelliteClient.SyncNow, or DeleteMethod and IGTSatelliteClient.Delete.
 */
namespace service.Connection;

/// <summary>
///     Includes Endpoints and methods names for gts_service communication.
/// </summary>
public static class GTConnectionConsts
{
    public const string StatusEndpoint = "/status";
    public const string SatInfoEndpoint = "/satInfo";
    public const string MainEndpoint = "/main";
    public const string SatelliteEndpoint = "/satellite";
    public const string SyncNowMethod = "SyncNow";
    public const string SyncSharesNowMethod = "SyncSharesNow";
    public const string RestartMethod = "Restart";
    public const string StopMethod = "Stop";
    public const string StartMethod = "Start";
    public const string SyncSatMethod = "SyncSat";
    public const string SyncSatShareMethod = "SyncSatShare";
    public const string SendStatusMethod = "SendStatus";
    public const string SendSyncStatusMethod = "SendSyncStatus";
    public const string UpdateStatusMethod = "UpdateStatus";
    public const string SendShutdownInfoMethod = "SendShutdownInfo";
    public const string DeleteMethod = "Delete";
}
