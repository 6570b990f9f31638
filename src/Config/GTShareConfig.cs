/*
 * Holds per-share settings read from one config file: the share name, the satellite share and the
 * handler. The constructor reads the file, then SetShareWorker stores a sync worker matching
 * service.share.handler in ShareSyncWorker. GetShareWorker makes a new worker of the same kind on
 * each call.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using service.Sync.Handler;
using service.Sync.Worker;

namespace service.Config
{
    [Serializable]
    public class GTShareConfig : GTAbstractConfig
    {
        public const string ServiceShareName = "service.share.name";
        public const string ServiceSatShare = "service.satellite.share";
        public const string ServiceSyncHandler = "service.share.handler";

        /// <summary>
        /// Excluded from JSON; stays null when the handler is neither the file value nor the FTP
        /// value.
        /// </summary>
        [JsonIgnore] public IGTSyncWorker ShareSyncWorker { get; set; }

        protected GTShareConfig(SerializationInfo info,
            StreamingContext context) : base(info,
            context)
        {
        }

        public GTShareConfig(string cfgPath) : base(cfgPath)
        {
            ReadConfigFile(cfgPath);
            SetShareWorker();
        }

        protected override void SetDefaults(string cfgPath)
        {
            // The share name defaults to the last underscore-separated part of the file name, so
            // "gt_service_share_alpha.cfg" gives "alpha".
            this[ServiceShareName] = Path.GetFileNameWithoutExtension(cfgPath)
                .Split('_')
                .Last();
            this[ServiceSatShare] = string.Empty;
            this[ServiceEnvWhiteList] = string.Empty;
            this[ServiceSyncHandler] = FileSync;
        }

        public IGTSyncWorker GetShareWorker()
        {
            if (this[ServiceSyncHandler].Equals(FileSync,
                    StringComparison.OrdinalIgnoreCase))
                return
                    new
                        GTSyncWorker<GTFileSystemHandler,
                            GTFileSystemHandler>();
            // FTP pairs a file-system handler with GTFtpHandler as the second type argument.
            if (this[ServiceSyncHandler].Equals(FtpSync,
                    StringComparison.OrdinalIgnoreCase))
                return
                    new
                        GTSyncWorker<GTFileSystemHandler, GTFtpHandler>();
            // Any other handler value, including HttpSync, throws here, while SetShareWorker just
            // leaves the worker unset.
            throw new ArgumentException("service.share.handler is invalid");
        }

        private void SetShareWorker()
        {
            if (this[ServiceSyncHandler].Equals(FileSync,
                    StringComparison.OrdinalIgnoreCase))
                ShareSyncWorker = new
                    GTSyncWorker
                        <GTFileSystemHandler,
                            GTFileSystemHandler>();
            else if (this[ServiceSyncHandler].Equals(FtpSync,
                         StringComparison.OrdinalIgnoreCase))
                ShareSyncWorker = new
                    GTSyncWorker<GTFileSystemHandler, GTFtpHandler>();
        }
    }
}
