/*
 * Hosted background service that runs the program either as a main node or as a satellite, chosen
 * by configuration. StartAsync sets the working directory, configures logging and extracts a
 * native DLL. ExecuteAsync then loads the configuration, logs a banner, manages a firewall rule,
 * creates the licence manager and locates caddepot, storing this state in GTGlobals. A main node
 * registers satellite shares, prunes their environments and starts the file watcher. A satellite
 * checks out a licence, reports its status and starts syncing. StopAsync tears these parts down
 * and ends the host application.
 */
using NLog;
using service.Config;
using service.Connection;
using service.Extensions;
using service.FileWatcher;
using service.Info;
using service.Lics;
using service.Sync;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;

namespace service
{
    public class GTStarterService : BackgroundService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The line text plus its padding always totals 66 characters, so with the trailing " *"
        /// every banner row is 68 wide, like the "*...*" rows.
        /// </summary>
        private const string HeaderFormat = "{0}{1} *";
        private readonly IHostApplicationLifetime _hostApplicationLifetime;
        /// <summary>
        /// Only the controllers for the active role are created. The others stay null and are
        /// skipped by the null-conditional calls in StopAsync.
        /// </summary>
        private GTConnectionController? _apiController;
        private GTFileWatcherController? _fileWatcherController;
        private GTSyncInitializer? _syncInitializer;

        public GTStarterService(IHostApplicationLifetime lifetime)
        {
            _hostApplicationLifetime = lifetime;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // This is called by the BackgroundService once the service starts.
            // We'll kick off the long-running work here.
            AppDomain.CurrentDomain.UnhandledException += Logging.GTLogConfiguration.CurrentDomain_UnhandledException;
            // Published before Prepare so that any component can stop the service with a code from
            // then on.
            GTGlobals.DoStop = this.DoStop;
            try
            {
                await this.Prepare();
                // Prepare has already stopped the service when the configuration is invalid or the
                // licence manager could not be created, so neither role is started then.
                if (!GTGlobals.Config.ConfRight || GTGlobals.LicenseManager == null)
                {
                    return;
                }

                if (GTGlobals.Config.IsMain)
                {
                    this._apiController = new GTConnectionController();
                    GTGlobals.ConnectionHolder = new GTConnectionHolder(true);

                    this.StartMain();
                }
                else
                {
                    // A satellite checks out a single licence here. The main node instead checks
                    // one out per share file in ReadShareConfigs.
                    GTGlobals.LicenseManager.CheckOutLicense();
                    GTGlobals.ConnectionHolder = new GTConnectionHolder(false);
                    this.StartSatellite();
                }
            }
            catch (Exception er)
            {
                Logger.Error(er);
                Logger.Error(er.Message);
                // Any exception during startup stops the service with code -1.
                this.DoStop(-1);
            }

            // Keeps ExecuteAsync alive until the host cancels, while the controllers created above
            // do the work. Cancellation makes Task.Delay throw, which ends the method.
            while (!stoppingToken.IsCancellationRequested)
                await Task.Delay(1000, stoppingToken);
        }

        public override async Task StartAsync(CancellationToken cancellationToken)
        {
            // Set the current working directory
            try
            {
                // Relative paths such as the "conf" folder in ReadShareConfigs resolve against the
                // executable's folder.
                Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            }
            catch
            {
                throw new IOException("Can not get location of executable.");
            }

            // Logging is set up first so the extraction below can report failures. The DLL goes to
            // Directory.GetParent of BaseDirectory, which is the executable folder itself because
            // BaseDirectory ends with a separator. A write failure is only logged, and startup
            // continues.
            Logging.GTLogConfiguration.ConfigureLogging();
            //Initializes the native dll with the embedded gt_user dll

            try
            {
                // ReSharper disable once StringLiteralTypo
                Lics.GTResourceExtractor.Extract(Properties.Resources.gt_user_x86e_win64, Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).FullName, "gt_user_x86e_win64.dll");
            }
            catch (Exception e)
            {
                // ReSharper disable once StringLiteralTypo
                Logger.Error("Can not write {0}. \nError: {1}", "gt_user_x86e_win64.dll", e);
            }

            Logger.Info("Started");

            // The base call schedules ExecuteAsync, so all of the above runs before the
            // configuration is loaded.
            await base.StartAsync(cancellationToken);
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            try
            {
                Logger.Info("Stopping service.");
                // Licence resources are released first, for both roles.
                GTLicenseManager.UnLoad();
                // A main node closes its connections directly. A satellite first sends shutdown
                // info and waits for the acknowledgement.
                if (GTGlobals.Config.IsMain)
                {
                    GTGlobals.ConnectionHolder?.CloseConnections();
                }
                else
                {
                    var conClosed = false;
                    // The handler for the acknowledgement closes the connections and sets the flag
                    // that the loop below polls.
                    GTGlobals.ConnectionHolder?.StatusConnection.Connection.On("ReceivedShutdownInfo", () =>
                                                                                                        {
                                                                                                            GTGlobals.ConnectionHolder?.CloseConnections();
                                                                                                            conClosed = true;
                                                                                                        });
                    var stats = new GTShutdownInfo { ErrorMessage = "Stopping caddepot watcher", ShutDownTime = DateTime.UtcNow.ToString() };
                    stats.SendShutdownInfo();
                    var i = 0;
                    // Polls once per second for at most 15 seconds, after which shutdown continues
                    // without the acknowledgement.
                    while (!conClosed && i < 15)
                    {
                        await Task.Delay(1000);
                        i++;
                    }
                }

                Logger.Info("Stopping caddepot watcher");
                // Each controller is stopped only if its role created it.
                this._fileWatcherController?.Stop();
                this._syncInitializer?.Stop();
                this._apiController?.Stop();
            }
            catch
            {
                // ignored
            }
            finally
            {
                // Runs even if teardown threw. The base call cancels ExecuteAsync, and
                // StopApplication then lets Host.Run return. With an already cancelled token, as
                // DoStop passes, the base call does not wait for ExecuteAsync.
                await base.StopAsync(cancellationToken);
                this._hostApplicationLifetime.StopApplication();
            }
        }

        /// <summary>
        /// Registers a share only when its target folder exists or can be created, then starts
        /// pruning without waiting for it to finish.
        /// </summary>
        private static void AddShare(GTShareConfig share,
                                     System.Collections.Generic.List<string>? allEnvironments)
        {
            if (!CheckSatSharePath(share))
            {
                return;
            }

            GTGlobals.SatelliteShares.Add(share);
            DeleteFalseSharesAsync(share, allEnvironments).ConfigureAwait(false);
        }

        private static void CheckFirewallSetting()
        {
            // The firewall rule is only managed when this value is exactly "1".
            if (GTGlobals.Config["service.add.firewall"] != "1")
            {
                return;
            }

            // The old rule is deleted first so repeated starts do not pile up duplicate rules. Its
            // exit code is not checked, so deleting a rule that does not exist is harmless.
            using var removeProcess = new Process();
            removeProcess.StartInfo.FileName = Path.Combine(Environment.SystemDirectory, "netsh.exe");
            removeProcess.StartInfo.Arguments = "advfirewall firewall delete rule name=\"GENIUS TOOLS Starter Service\"";
            removeProcess.StartInfo.CreateNoWindow = true;
            removeProcess.StartInfo.UseShellExecute = false;
            removeProcess.Start();
            removeProcess.WaitForExit();
            // ushort parsing limits the port to 0–65535. A bad value leaves no rule at all,
            // because the old one has already been deleted.
            if (!ushort.TryParse(GTGlobals.Config["service.rest.port"], out var port))
            {
                Logger.Error("Invalid value for service.rest.port, firewall rule not added.");
                return;
            }
            using var process = new Process();
            process.StartInfo.FileName = Path.Combine(Environment.SystemDirectory, "netsh.exe");
            process.StartInfo.Arguments = $"advfirewall firewall add rule name=\"GENIUS TOOLS Starter Service\" protocol=TCP dir=in localport={port} security=notrequired action=allow profile=any enable=yes";
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.Start();
            process.WaitForExit();
        }

        private static bool CheckSatSharePath(GTShareConfig share)
        {
            // The check goes through the share's own destination handler, so it applies to
            // whatever storage that handler addresses.
            if (share.ShareSyncWorker.DestinationHandler.DirExists(share["service.satellite.share"]))
            {
                return true;
            }

            try
            {
                share.ShareSyncWorker.DestinationHandler.CreateDirectory(share["service.satellite.share"]);

                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Share directory {0} does not exist and could not be created. \nError: {1}", share["service.satellite.share"], e);

                return false;
            }
        }

        /// <summary>
        /// Deletes environment folders on the share that do not belong there. These are
        /// environments present on the share but not in local caddepot, plus local environments
        /// missing from a non-empty whitelist. For example, share {A,B,X}, local {A,B} and
        /// whitelist "A" delete X and B.
        /// </summary>
        private static async Task DeleteFalseSharesAsync(GTShareConfig share,
                                                         System.Collections.Generic.List<string>? allEnvironments)
        {
            await Task.Run(() =>
                           {
                               var remEnv = share.ShareSyncWorker.DestinationHandler.GetShareEnvs(share["service.satellite.share"]);
                               var deleteEnvironments = remEnv.Except(allEnvironments).ToList();

                               // TrimEntries allows spaces after commas. The split result is only
                               // used when the whitelist is not empty.
                               var whitelist = share["service.environment.whitelist"].Split(',', StringSplitOptions.TrimEntries);
                               if (!share["service.environment.whitelist"].IsEmpty())
                               {
                                   deleteEnvironments.AddRange(allEnvironments.Except(whitelist));
                               }
                               // Only folders that actually exist on the share are deleted, so an
                               // excluded environment that was never copied there is skipped.
                               foreach (var del in deleteEnvironments.Where(del => share.ShareSyncWorker.DestinationHandler.DirExists(share.ShareSyncWorker.DestinationHandler.Combine(share["service.satellite.share"], del))))
                               {
                                   share.ShareSyncWorker.DestinationHandler.DeleteFolder(share.ShareSyncWorker.DestinationHandler.Combine(share["service.satellite.share"], del), true);
                               }
                           }
                          );
        }

        /// <summary>
        /// async void so that it fits the Action&lt;int&gt; in GTGlobals.DoStop. Callers cannot
        /// await it, and the stop code is only written to the log.
        /// </summary>
        private async void DoStop(int stopCode)
        {
            try
            {
                Logger.Info("Stopping service with code {0}", stopCode);
                await this.StopAsync(new CancellationToken(true));
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Status without a share, sent by a satellite node at startup.
        /// </summary>
        private static void SendSatelliteStatus()
        {
            var s = new GTSatelliteInformation()
                    {
                        Status = "Running"
                    };
            // Not awaited, so the status is sent in the background.
            s.SendStatusAsync();
        }

        /// <summary>
        /// Status for one share, sent by the main node for each registered share.
        /// </summary>
        private static void SendSatelliteStatus(GTShareConfig share)
        {
            var s = new GTSatelliteInformation(share)
                    {
                        Status = "Running"
                    };
            s.SendStatusAsync();
        }

        private async Task Prepare()
        {
            // Everything later reads configuration through GTGlobals.Config, so it is assigned
            // first.
            GTGlobals.Config = new service.Config.GTServiceConfig();
            // The banner reads service.type, so it must follow the config creation.
            PrintLogHeader();

            // Runs before the validity check, so the firewall rule is handled even with an invalid
            // configuration.
            CheckFirewallSetting();

            if (GTGlobals.Config.ConfRight)
            {
                try
                {
                    GTGlobals.LicenseManager = new GTLicenseManager(false);
                }
                catch (Exception e)
                {
                    Logger.Error("Problems with license server. \nError: {0}", e);
                    // On failure LicenseManager stays null and the service is stopped with code
                    // -9. The caddepot lookup below still runs, and ExecuteAsync then returns
                    // because the manager is null.
                    this.DoStop(-9);
                }

                // For a base directory C:\x\y\z\bin\, the first GetParent gives bin itself, then
                // z, then y, so CadDepot becomes C:\x\y\caddepot. A null at any level throws, and
                // ExecuteAsync logs that and stops with -1.
                var folder = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory)?.Parent?.Parent?.FullName.TrimEnd('\\');
                if (folder == null)
                {
                    throw new InvalidOperationException("Can not find caddepot");
                }
                GTGlobals.CadDepot = Path.Combine(folder, "caddepot");
            }
            else
            {
                Logger.Error("The configuration file is not filled properly.");
                // A bad config stops the service; ExecuteAsync then starts neither role.
                await this.StopAsync(new CancellationToken(true));
            }
        }

        private static void PrintLogHeader()
        {
            // Draws a boxed banner 68 characters wide. Each text row is centred by giving half of
            // 64 minus its length to each side.
            Logger.Info("*{0}*", new string('*', 66));
            Logger.Info("*{0}*", new string(' ', 66));
            Logger.Info("*{0}*", new string(' ', 66));
            var title = "GENIUS TOOLS Starter Service";
            // Integer halving drops an odd leftover space, which the HeaderFormat padding
            // restores. The 28-character title gets 18 spaces per side and fills 66 exactly. A
            // 27-character text would get 18 per side plus one padding space.
            var titleLine = "* " + new string(' ', (64 - title.Length) / 2) + title + new string(' ', (64 - title.Length) / 2);
            Logger.Info(HeaderFormat, titleLine, new string(' ', 66 - titleLine.Length));
            var version = $"Version: {typeof(GTStarterService).Assembly.GetName().Version}";
            // The build string is the file version of gts_service.exe in the executable folder,
            // which is separate from the assembly version above.
            var buildInfo = FileVersionInfo.GetVersionInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"gts_service.exe"));
            var build = $"Build: {buildInfo.FileVersion}";
            var versionLine = "* " + new string(' ', (64 - version.Length) / 2) + version + new string(' ', (64 - version.Length) / 2);
            var buildLine = "* " + new string(' ', (64 - build.Length) / 2) + build + new string(' ', (64 - build.Length) / 2);
            Logger.Info(HeaderFormat, versionLine, new string(' ', 66 - versionLine.Length));
            Logger.Info(HeaderFormat, buildLine, new string(' ', 66 - buildLine.Length));
            Logger.Info("*{0}*", new string(' ', 66));
            var mode = "Mode: " + GTGlobals.Config["service.type"] + " ";
            var modeLine = "* " + new string(' ', (64 - mode.Length) / 2) + mode + new string(' ', (64 - mode.Length) / 2);
            Logger.Info(HeaderFormat, modeLine, new string(' ', 66 - modeLine.Length));
            Logger.Info("*{0}*", new string(' ', 66));
            // The G format follows the current culture, so the date layout depends on the machine
            // settings.
            var time = $"{DateTime.Now:G}";
            var timeLine = "* " + new string(' ', (64 - time.Length) / 2) + time + new string(' ', (64 - time.Length) / 2);
            Logger.Info(HeaderFormat, timeLine, new string(' ', 66 - timeLine.Length));
            var proc = $"Processor count: {Environment.ProcessorCount}";
            var procline = "* " + new string(' ', (64 - proc.Length) / 2) + proc + new string(' ', (64 - proc.Length) / 2);
            Logger.Info(HeaderFormat, procline, new string(' ', 66 - procline.Length));
            Logger.Info("*{0}*", new string(' ', 66));
            Logger.Info("*{0}*", new string('*', 66));
            Logger.Info("Computername: {0}", Environment.MachineName);
        }

        private void ReadShareConfigs()
        {
            // Environment names are the top-level folder names in caddepot. This list decides what
            // DeleteFalseSharesAsync prunes.
            var allEnvironments = new DirectoryInfo(GTGlobals.CadDepot).EnumerateDirectories().Select(x => x.Name).ToList();
            // The "conf" path is relative, so it relies on the working directory set in
            // StartAsync.
            foreach (var conf in Directory.EnumerateFiles("conf", "gt_service_share_*.cfg"))
            {
                // One licence is checked out per share file found, including files rejected below.
                GTGlobals.LicenseManager.CheckOutLicense();
                var share = new GTShareConfig(conf);
                if (!share["service.satellite.share"].IsEmpty())
                {
                    AddShare(share, allEnvironments);
                }
                else
                {
                    Logger.Error("{0} isn't filled properly. The path for service.satellite.share is missing.", conf);
                }
            }

            // Shares whose folder could not be created were never added in AddShare, so they do
            // not count here.
            if (GTGlobals.SatelliteShares.Count == 0)
            {
                Logger.Info("No satellite shares");

                return;
            }

            foreach (var share in GTGlobals.SatelliteShares)
            {
                Logger.Info("Found satellite share {0}, path: {1}, handled via {2}", share["service.share.name"], share["service.satellite.share"], share["service.share.handler"]);
                SendSatelliteStatus(share);

                if (!share["service.environment.whitelist"].IsEmpty())
                {
                    Logger.Info("Following Environments will be shared: {0}", share["service.environment.whitelist"]);
                }
            }
        }

        private void StartMain()
        {
            this.ReadShareConfigs();
            // Created only after ReadShareConfigs has filled GTGlobals.SatelliteShares.
            this._fileWatcherController = new GTFileWatcherController();
        }

        private void StartSatellite()
        {
            SendSatelliteStatus();
            // The satellite reports Running before its sync initializer is created.
            this._syncInitializer = new GTSyncInitializer();
        }
    }
}
