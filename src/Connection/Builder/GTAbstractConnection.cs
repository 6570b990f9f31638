/*
 * Builds a SignalR hub connection to the configured base URL plus an endpoint, using the custom
 * retry policy. It starts the connection in the background without blocking the constructor. The
 * most recent invoke is remembered until it succeeds, so it can be replayed after a reconnect or
 * after a first start that only succeeded on a retry. CloseConnection cancels the start loop and
 * stops the link.
 */
using Microsoft.AspNetCore.SignalR.Client;
using NLog;
using service.Config;

namespace service.Connection.Builder;

public class GTAbstractConnection
{
    private const int StartRetrySeconds = 5;

    /// <summary>
    /// Cancelled by CloseConnection; this ends the start retry loop and interrupts its delay.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();

    /// <summary>
    /// Set before each invoke and cleared only when the invoke succeeds, so a failed call stays
    /// pending for replay. Only the latest call is kept.
    /// </summary>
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
        
        // Not awaited. Start failures are retried inside StartAsync every five seconds.
        _ = StartAsync();
    }

    public void CloseConnection()
    {
        // Cancelled before stopping, so a pending start attempt or retry delay ends instead of
        // connecting again.
        _closing.Cancel();
        Connection.StopAsync().ConfigureAwait(true);
    }

    public async void DoInvoke(string method)
    {
        try
        {
            // The replay re-enters DoInvoke, which records itself again, so a replay that fails
            // stays pending.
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
            // Same pattern as the single-argument overload, with the two arguments captured for
            // replay.
            _lastInvokeAction = () => DoInvoke(method, args1, args2);
            await Connection.InvokeAsync(method, args1, args2);
            _lastInvokeAction = null;
        }
        catch (Exception e)
        {
            Logger.Debug(e);
        }
    }
    
    /// <summary>
    /// Automatic reconnect only covers a link that was up, so a first start that fails is retried
    /// until the hub server answers or the connection is closed; then the invoke that failed
    /// meanwhile is repeated, as after a reconnect.
    /// </summary>
    private async Task StartAsync()
    {
        var retried = false;
        while (true)
        {
            try
            {
                await Connection.StartAsync(_closing.Token);
                if (retried)
                {
                    _lastInvokeAction?.Invoke();
                }

                return;
            }
            catch (Exception e) when (!_closing.IsCancellationRequested)
            {
                Logger.Debug(e);
                retried = true;
                // If the connection is closed during this delay, Task.Delay throws a cancellation.
                // Because it is thrown inside the catch block, it leaves StartAsync and ends the
                // loop.
                await Task.Delay(TimeSpan.FromSeconds(StartRetrySeconds), _closing.Token);
            }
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
        // Repeats the call that failed while the link was down, if there is one.
        _lastInvokeAction?.Invoke();
        return Task.CompletedTask;
    }

    private Task Connection_Reconnecting(Exception? arg)
    {
        Logger.Debug("trying to reconnect");
        return Task.CompletedTask;
    }
}
