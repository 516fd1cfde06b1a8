using System.Net;

namespace Prisara.Core.Mail;

/// <summary>
/// The transient-failure policy of the Pinwheel calls: up to <see cref="MailClient.MaxAttempts"/>
/// tries, with a short doubling pause between them. Network errors, timeouts and 5xx, 408 or 429
/// answers are tried again; any other answer and the caller's cancellation end at once.
/// </summary>
public static class HttpRetry
{
    private static readonly TimeSpan FirstPause = TimeSpan.FromMilliseconds(250);

    public static async Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> operation, CancellationToken cancellationToken)
    {
        var pause = FirstPause;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await operation(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (attempt < MailClient.MaxAttempts && IsTransient(ex, cancellationToken))
            {
                await Task.Delay(pause, cancellationToken).ConfigureAwait(false);
                pause *= 2;
            }
        }
    }

    private static bool IsTransient(Exception ex, CancellationToken cancellationToken) => ex switch
    {
        HttpRequestException => true,
        // HttpClient reports its own timeout as a cancellation the caller did not ask for.
        OperationCanceledException => !cancellationToken.IsCancellationRequested,
        MailServiceException { Status: { } status } =>
            (int)status >= 500 || status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests,
        _ => false
    };
}
