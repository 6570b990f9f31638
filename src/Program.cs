/*
 * Entry point that builds a generic host with Windows service support and GTStarterService as its
 * only hosted service.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace service
{
    public class Program
    {
        public Program()
        {
                
        }

        static void Main(string[] args)
        {
            var builder = Host.CreateDefaultBuilder(args)
                .UseWindowsService(options =>
                {
                    // This is the same name used for the firewall rule and the banner title.
                    options.ServiceName = "GENIUS TOOLS Starter Service";
                })
                .ConfigureServices(services =>
                {
                    services.AddHostedService<GTStarterService>();
                });
            var host = builder.Build();
            // Blocks until the host stops, which GTStarterService.StopAsync triggers through
            // StopApplication.
            host.Run();
        }
    }
}
