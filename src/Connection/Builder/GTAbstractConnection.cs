using Microsoft.AspNetCore.SignalR.Client;
using NLog;
using service.Config;

namespace service.Connection.Builder;

public class GTAbstractConnection
{
    private Action? _lastInvokeAction;

    public readonly HubConnection Connection;

    protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    protected GTAbstractConnection(string endpoint)
    {
        Connection = new HubConnectionBuilder()
            .WithUrl(GTServiceConfig.BaseUrl + endpoint)
            .WithAutomaticReconnect(new GTRetryPolicy())
            .Build();

        Connection.Closed += Connection_Closed;
        Connection.Reconnecting += Connection_Reconnecting;
        Connection.Reconnected += Connection_Reconnected;
        
        Connection.StartAsync().ConfigureAwait(true);
    }

    public void CloseConnection()
    {
        Connection.StopAsync().ConfigureAwait(true);
    }

    public async void DoInvoke(string method)
    {
        try
        {
            _lastInvokeAction = () => DoInvoke(method);
            await Connection.InvokeAsync(method);
            _lastInvokeAction = null;
        }
        catch (Exception e)
        {
            Logger.Debug(e);
        }
    }
    
    public async void DoInvoke(string method, object? args1, object? args2)
    {
        try
        {
            _lastInvokeAction = () => DoInvoke(method, args1, args2);
            await Connection.InvokeAsync(method, args1, args2);
            _lastInvokeAction = null;
        }
        catch (Exception e)
        {
            Logger.Debug(e);
        }
    }
    
    private Task Connection_Closed(Exception? arg)
    {
        Logger.Debug("connection closed {0}", arg);
        return Task.CompletedTask;
    }

    private Task Connection_Reconnected(string? arg)
    {
        Logger.Debug("reconnected");
        _lastInvokeAction?.Invoke();
        return Task.CompletedTask;
    }

    private Task Connection_Reconnecting(Exception? arg)
    {
        Logger.Debug("trying to reconnect");
        return Task.CompletedTask;
    }
}
