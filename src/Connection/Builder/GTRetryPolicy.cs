/*
 * Makes automatic reconnect try forever, waiting five minutes before every attempt, because the
 * delay is never null.
 */
using Microsoft.AspNetCore.SignalR.Client;

namespace service.Connection.Builder;

public class GTRetryPolicy : IRetryPolicy
{
    private const int ReconnectTime = 5;
    
    public TimeSpan? NextRetryDelay(RetryContext retryContext)
    {
        return TimeSpan.FromMinutes(ReconnectTime);
    }
}
