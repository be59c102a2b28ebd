using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Authentication;
using Ellera.FieldComponentLibrary.Polly.Interfaces;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;
using Polly.Timeout;
using Polly.Wrap;
using SmartAssembly.Attributes;

namespace Ellera.FieldComponentLibrary.Polly.Services;

/// <summary>
///     Manages the policies that will be used to handle known issues when communicating with web services or accessing
///     system resources.
/// </summary>
[ObfuscateTo("RetryPolicies")]
public class RetryPolicies : IRetryPolicies
{
    /// <summary>
    /// Shared by every policy this instance builds, so jitter varies across calls rather than
    /// repeating; thread-safe, as those policies may run at the same time.
    /// </summary>
    private readonly Random _jitterer = Random.Shared;
    private readonly ILogger<IRetryPolicies> _logger;

    /// <summary>
    ///     Manages the policies that will be used to handle known issues when communicating with web services.
    /// </summary>
    public RetryPolicies(ILogger<IRetryPolicies> logger)
    {
        _logger = logger.MustNotBeNull();
    }

    /// <summary>
    ///     Exponential back-off with jitter retry policy when an authentication exception is encountered.
    /// </summary>
    public AsyncRetryPolicy AuthenticationRetryPolicy => Policy
        .Handle<AuthenticationException>()
        .WaitAndRetryAsync(3, retryCount =>
                TimeSpan.FromMinutes(Math.Pow(2, retryCount)) + TimeSpan.FromSeconds(_jitterer.Next(0, 30)),
            (exception, sleepDuration, attemptNumber, context) =>
            {
                _logger.LogDebug(exception,
                    "An auth token request failed. Attempt {attemptNumber} {correlationId:B}, retrying in {sleepDuration}.",
                    attemptNumber, context.CorrelationId, sleepDuration);
            });

    /// <inheritdoc />
    public TimeSpan BlobUploadMaxTimeout => TimeSpan.FromDays(1);

    /// <inheritdoc />
    public TimeSpan BlobUploadMaxRetryInterval => TimeSpan.FromMinutes(30);

    /// <inheritdoc />
    public AsyncTimeoutPolicy BlobUploadTimeoutPolicy => Policy.TimeoutAsync(BlobUploadMaxTimeout);

    /// <inheritdoc />
    public AsyncRetryPolicy BlobUploadRetryPolicy => Policy
        .Handle<Exception>()
        .WaitAndRetryForeverAsync(
            attemptCount =>
            {
                // Linear growth with a cap: attempt 1 waits 5 minutes, attempt 6 reaches 30, and
                // later attempts stay at 30.
                var sleepDuration = TimeSpan.FromMinutes(attemptCount * 5);
                return sleepDuration > BlobUploadMaxRetryInterval ? BlobUploadMaxRetryInterval : sleepDuration;
            }, (ex, attemptNumber, sleepDuration) =>
            {
                _logger.LogInformation(ex,
                    "Unable to upload error log to blob storage. Attempt {attemptNumber}, retrying in {sleepDuration}.",
                    attemptNumber, sleepDuration);
            });

    /// <inheritdoc />
    public AsyncPolicyWrap BlobUploadPolicy => BlobUploadTimeoutPolicy.WrapAsync(BlobUploadRetryPolicy);

    /// <summary>
    ///     Gets a linear back-off retry policy when unable to access a file due to IO exception. This could
    ///     be due to a temporary file hub.
    /// </summary>
    public AsyncRetryPolicy FileAccessRetryPolicy => Policy
        .Handle<IOException>()
        .WaitAndRetryAsync(3
            , attemptCount => TimeSpan.FromMilliseconds(attemptCount * 500),
            (exception, sleepDuration, attemptNumber, context) =>
            {
                _logger.LogDebug(exception,
                    "A transient file access error occurred. Attempt {attemptNumber} {correlationId:B}, retrying in {sleepDuration}.",
                    attemptNumber, context.CorrelationId, sleepDuration);
            });

    /// <summary>
    ///     Gets a linear back-off retry policy when attempting to delete a file and you encounter an
    ///     unauthorised exception.
    /// </summary>
    public RetryPolicy FileSystemDeleteRetryPolicy => Policy
        .Handle<UnauthorizedAccessException>()
        .WaitAndRetry(3
            , attemptCount => TimeSpan.FromMilliseconds(attemptCount * 500),
            (exception, sleepDuration, attemptNumber, context) =>
            {
                _logger.LogDebug(exception,
                    "An unauthorised access error occurred. Attempt {attemptNumber} {correlationId:B}, retrying in {sleepDuration}.",
                    attemptNumber, context.CorrelationId, sleepDuration);
            });

    /// <summary>
    ///     Manages the policy for obtaining an exclusive remediation lock.
    /// </summary>
    public AsyncRetryPolicy<bool> RemediationLockRetryPolicy =>
        Policy.HandleResult<bool>(result => !result)
            .WaitAndRetryAsync(4,
                retryCount => TimeSpan.FromSeconds(Math.Pow(3, retryCount)),
                (result, sleepDuration, attemptNumber, context) =>
                {
                    _logger.LogDebug(
                        "An attempt by the remediation process to obtain an exclusive lock failed. Attempt {attemptNumber} {correlationId:B}, retrying in {sleepDuration}.",
                        attemptNumber, context.CorrelationId, sleepDuration);
                });

    /// <summary>
    ///     Manages the policy for attempting to recover from an HTTP 429 Too Many Requests response.
    /// </summary>
    public AsyncRetryPolicy<HttpResponseMessage> TooManyRequestsRetryPolicy =>
        Policy.HandleResult<HttpResponseMessage>(r =>
                r.StatusCode == HttpStatusCode.TooManyRequests && r.Headers.RetryAfter != null)
            .WaitAndRetryAsync(1,
                (_, result, _) =>
                {
                    // Safe to dereference: the handle predicate only lets a 429 through when
                    // RetryAfter is non-null.
                    var retryAfter = result.Result.Headers.RetryAfter!;
                    // Delta wins over Date; a Date already past gives a negative span, and a
                    // header with neither falls through to zero.
                    var delay = retryAfter.Delta ?? retryAfter.Date - DateTimeOffset.UtcNow ?? TimeSpan.Zero;
                    // A past Retry-After date would give a negative delay, so it is clamped to
                    // zero and retries at once.
                    return delay > TimeSpan.Zero ? delay : TimeSpan.Zero;
                },
                (outcome, sleepDuration, attemptNumber, context) =>
                {
                    _logger.LogDebug(outcome.Exception,
                        "Too many requests have been sent to the API. Attempt {attemptNumber} {correlationId:B}, retrying in {sleepDuration}.",
                        attemptNumber, context.CorrelationId, sleepDuration);

                    return Task.CompletedTask;
                });
}
