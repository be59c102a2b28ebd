using System.Net.Http.Headers;
using Polly;
using Polly.Retry;
using Polly.Timeout;
using Polly.Wrap;

namespace Ellera.FieldComponentLibrary.Polly.Interfaces;

/// <summary>
///     Manages the policies that will be used to handle known issues when communicating with web services and resources.
/// </summary>
public interface IRetryPolicies
{
    /// <summary>
    ///     Exponential back-off with jitter retry policy when an authentication exception is encountered.
    /// </summary>
    AsyncRetryPolicy AuthenticationRetryPolicy { get; }

    /// <summary>
    ///     Gets a policy that can be used to set a timeout for a blob storage upload
    /// </summary>
    AsyncTimeoutPolicy BlobUploadTimeoutPolicy { get; }

    /// <summary>
    ///     Gets a policy for retrying failed blob upload operations. There will be a linear increase to the retry
    ///     interval until a maximum interval is met.
    /// </summary>
    AsyncRetryPolicy BlobUploadRetryPolicy { get; }

    /// <summary>
    ///     Gets the policy to apply when uploading a log file to blob storage. Handles timeouts and retries for failed
    ///     upload attempts.
    /// </summary>
    AsyncPolicyWrap BlobUploadPolicy { get; }

    /// <summary>
    ///     The maximum amount of time to wait when attempting to upload a file to blob storage.
    /// </summary>
    TimeSpan BlobUploadMaxTimeout { get; }

    /// <summary>
    ///     The maximum amount time between retries for blob upload operations.
    /// </summary>
    TimeSpan BlobUploadMaxRetryInterval { get; }

    /// <summary>
    ///     Gets a linear back-off retry policy when unable to access a file due to IO exception. This could
    ///     be due to a temporary file hub.
    /// </summary>
    AsyncRetryPolicy FileAccessRetryPolicy { get; }

    /// <summary>
    ///     Gets a linear back-off retry policy when attempting to delete a file and you encounter an
    ///     unauthorised exception.
    /// </summary>
    RetryPolicy FileSystemDeleteRetryPolicy { get; }

    /// <summary>
    ///     Manages the policy for obtaining an exclusive remediation lock.
    /// </summary>
    AsyncRetryPolicy<bool> RemediationLockRetryPolicy { get; }

    /// <summary>
    ///     Manages the policy for attempting to recover from an HTTP 429 Too Many Requests response.
    /// </summary>
    AsyncRetryPolicy<HttpResponseMessage> TooManyRequestsRetryPolicy { get; }
}
