/*
 * Answers a request for satellite information by reading every .json file in the results folder
 * under the current working directory and sending their texts, as one JSON array of strings, to
 * the calling client only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using NLog;
using service.Connection.Hubs.Clients;

namespace service.Connection.Hubs
{
    public class GTSatInfoHub : Hub<IGTSatInfoClient>
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public void GetSatellitesInfo()
        {
            Logger.Info("get satellites information");

            try
            {
                List<string> list = [];
                // Before the first status arrives there is no results folder, and no records.
                var results = Path.Combine(Environment.CurrentDirectory, "results");
                foreach (var file in Directory.Exists(results) ? Directory.EnumerateFiles(results, "*.json") : [])
                {
                    var res = File.ReadAllText(file);
                    list.Add(res);
                }

                // Texts are added unparsed, so two files give ["{...}","{...}"] and the client
                // parses each entry itself; a missing folder gives [].
                var result = JsonConvert.SerializeObject(list);
                Clients.Caller.ReceiveSatellitesInfo(result);
            }
            catch (Exception ex)
            {
                // On any failure the caller gets no reply; only the log records it.
                Logger.Error("Could not get satellites information. Error: " + ex);
            }
        }
    }
}
