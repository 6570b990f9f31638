/*
 * Shared names for the service: its display name, the executable, the latest-update directory,
 * file-name prefixes and the sync lock file. The file-tree and caddepot structure names each come
 * as a stem plus .json and .zip variants, so changing one stem means changing its variants too.
 */
namespace service;

/// <summary>
///     GENIUS TOOLS Starter Service Constants including global strings and app relevant values
/// </summary>
public static class GTAppConsts
{
    public const string ServiceName = "GENIUS TOOLS Starter Service";
    public const string Exe = "gts_service.exe";
    public const string ServiceLatestDir = "gts-service-latest";
    public const string SatShareFilePrefix = "gt_service_share_";
    public const string FileTreeStructure = "gts_filetree_structure";
    public const string FileTreeStructureZip = "gts_filetree_structure.zip";
    public const string FileTreeStructureJson = "gts_filetree_structure.json";
    public const string CadDepotStructure = "gts_caddepot_structure";
    public const string CadDepotStructureJson = "gts_caddepot_structure.json";
    public const string CadDepotStructureZip = "gts_caddepot_structure.zip";
    public const string SyncLockFileName = ".syncLock";
    public const string ResultFilePrefix = "gts_satellite_info_";
}
