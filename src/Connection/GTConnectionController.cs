using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using service.Config;
using service.Connection.Hubs;

namespace service.Connection
{
	/// <summary>
	/// Starts a self-hosted SignalR server that serves the four hubs at BaseUrl; construction
	/// blocks until the host is listening.
	/// </summary>
	public class GTConnectionController
	{
        private readonly WebApplication _app;

		public GTConnectionController()
        {
            var builder = WebApplication.CreateBuilder();

            builder.Services.AddSignalR(hubOptions =>
            {
                hubOptions.EnableDetailedErrors = true;
                // No limit on the size of incoming hub messages.
                hubOptions.MaximumReceiveMessageSize = long.MaxValue;
                // The server never drops a client for not sending keep-alives.
                hubOptions.ClientTimeoutInterval = TimeSpan.MaxValue;
            });

            _app = builder.Build();
            // The hub paths must match the paths the clients connect to.
            _app.MapHub<GTSatelliteHub>("/satellite");
            _app.MapHub<GTSatInfoHub>("/satInfo");
            _app.MapHub<GTStatusHub>("/status");
            _app.MapHub<GTMainHub>("/main");

            // Started here and waited for, so a host that cannot start (e.g. its port is in use)
            // fails the service start instead of leaving it without hubs.
            _app.Urls.Add(GTServiceConfig.BaseUrl);
            _app.StartAsync().GetAwaiter().GetResult();
        }

        public void Stop()
        {
            _app.StopAsync();
        }
	}
}
