/*
 * Checks each RetryPolicies policy's number of attempts and sequence of waits without real delays.
 * The constructor replaces Polly's static SystemClock hooks: sleeps are appended to _waits, and
 * the timeout hook records its value in _timeout instead of arming a cancellation. Dispose
 * restores the clock. FailUntil throws on the first N calls counted in _calls, so a test reads how
 * many attempts ran. Because the clock is static, the assembly-wide switch-off of parallelism
 * keeps these swaps from reaching other tests.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Authentication;
using Ellera.FieldComponentLibrary.Polly.Interfaces;
using Ellera.FieldComponentLibrary.Polly.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Polly.Timeout;
using Polly.Utilities;

namespace Ellera.FieldComponentLibrary.Polly.Tests;

/// <summary>
///     Polly's waits are recorded rather than slept.
/// </summary>
public sealed class RetryPoliciesTests : IDisposable
{
    private readonly IRetryPolicies _policies = new RetryPolicies(NullLogger<IRetryPolicies>.Instance);
    private readonly List<TimeSpan> _waits = [];
    private TimeSpan? _timeout;
    private int _calls;

    public RetryPoliciesTests()
    {
        SystemClock.Sleep = (wait, _) => _waits.Add(wait);
        SystemClock.SleepAsync = (wait, _) =>
        {
            _waits.Add(wait);
            return Task.CompletedTask;
        };
        SystemClock.CancelTokenAfter = (_, timeout) => _timeout = timeout;
    }

    public void Dispose() => SystemClock.Reset();

    private void FailUntil<TException>(int failures)
        where TException : Exception, new()
    {
        // The count is incremented before the comparison, so calls are numbered from 1. With 9
        // failures and three retries, calls 1 to 4 all throw, and the fourth exception escapes
        // with _calls at 4.
        if (++_calls <= failures)
        {
            throw new TException();
        }
    }

    private Task FailUntilAsync<TException>(int failures)
        where TException : Exception, new()
    {
        FailUntil<TException>(failures);
        return Task.CompletedTask;
    }

    /// <summary>
    ///     Runs the 429 policy over a 429 with the supplied Retry-After, then a 200 when
    ///     <paramref name="secondIsOk" />, else another 429.
    /// </summary>
    private Task<HttpResponseMessage> TooManyThen(RetryConditionHeaderValue? retryAfter, bool secondIsOk = true)
    {
        // Reset because one test runs this several times. The first call returns a 429 carrying
        // the given Retry-After, and later calls return 200 unless secondIsOk is false.
        _calls = 0;
        return _policies.TooManyRequestsRetryPolicy.ExecuteAsync(() => Task.FromResult(
            ++_calls == 1 || !secondIsOk
                ? new HttpResponseMessage(HttpStatusCode.TooManyRequests) { Headers = { RetryAfter = retryAfter } }
                : new HttpResponseMessage()));
    }

    [Fact]
    public async Task AuthenticationRetriesThreeTimesWithJitteredBackOff()
    {
        await Assert.ThrowsAsync<AuthenticationException>(() =>
            _policies.AuthenticationRetryPolicy.ExecuteAsync(() => FailUntilAsync<AuthenticationException>(9)));

        Assert.Equal(4, _calls);
        Assert.Equal(3, _waits.Count);
        for (var i = 0; i < 3; i++)
        {
            // 2 << i gives 2, 4 and 8 minutes, and jitter may add up to 30 seconds to each wait.
            var minimum = TimeSpan.FromMinutes(2 << i);
            Assert.InRange(_waits[i], minimum, minimum + TimeSpan.FromSeconds(30));
        }
    }

    [Fact]
    public async Task BlobUploadRetriesLinearlyUpToCapInsideDayTimeout()
    {
        // Eight failures then success on the ninth call. The waits grow by 5 minutes and stop at
        // 30, and the one-day timeout is recorded but never armed.
        await _policies.BlobUploadPolicy.ExecuteAsync(_ => FailUntilAsync<InvalidOperationException>(8), CancellationToken.None);

        Assert.Equal([5, 10, 15, 20, 25, 30, 30, 30], _waits.Select(w => w.TotalMinutes));
        Assert.Equal(TimeSpan.FromDays(1), _timeout);
    }

    [Fact]
    public async Task BlobUploadGivesUpWhenTimeoutElapses()
    {
        // Cancels the token as soon as the timeout is set up, so the infinite delay ends at once
        // and the timeout policy reports it as TimeoutRejectedException.
        SystemClock.CancelTokenAfter = (source, _) => source.Cancel();

        await Assert.ThrowsAsync<TimeoutRejectedException>(() =>
            _policies.BlobUploadPolicy.ExecuteAsync(token => Task.Delay(Timeout.Infinite, token), CancellationToken.None));
    }

    [Fact]
    public async Task FileAccessRetriesIoErrorsThreeTimes()
    {
        await Assert.ThrowsAsync<IOException>(() => _policies.FileAccessRetryPolicy.ExecuteAsync(() => FailUntilAsync<IOException>(9)));

        Assert.Equal(4, _calls);
        Assert.Equal([500, 1000, 1500], _waits.Select(w => w.TotalMilliseconds));
    }

    [Fact]
    public void FileDeleteRetriesUnauthorisedAccessThreeTimes()
    {
        Assert.Throws<UnauthorizedAccessException>(() =>
            _policies.FileSystemDeleteRetryPolicy.Execute(() => FailUntil<UnauthorizedAccessException>(9)));

        Assert.Equal(4, _calls);
        Assert.Equal([500, 1000, 1500], _waits.Select(w => w.TotalMilliseconds));
    }

    [Fact]
    public async Task RemediationLockRetriesWhileFalse()
    {
        // true only from the tenth call, so after one try and four retries the false result is
        // returned instead of thrown. The waits are powers of three: 3, 9, 27 and 81 seconds.
        var result = await _policies.RemediationLockRetryPolicy.ExecuteAsync(() => Task.FromResult(++_calls > 9));

        Assert.False(result);
        Assert.Equal(5, _calls);
        Assert.Equal([3, 9, 27, 81], _waits.Select(w => w.TotalSeconds));
    }

    [Fact]
    public async Task TooManyRequestsRetriesOnceAfterRetryAfterDelta()
    {
        var response = await TooManyThen(new RetryConditionHeaderValue(TimeSpan.FromSeconds(7)));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal([TimeSpan.FromSeconds(7)], _waits);
    }

    [Fact]
    public async Task TooManyRequestsRetryAfterDateRules()
    {
        Assert.Equal(HttpStatusCode.OK, (await TooManyThen(new RetryConditionHeaderValue(DateTimeOffset.UtcNow.AddMinutes(1)))).StatusCode);
        // The wait is the time left until the date, a little under one minute once the elapsed
        // test time is taken off.
        Assert.InRange(Assert.Single(_waits), TimeSpan.FromSeconds(50), TimeSpan.FromMinutes(1));

        // A date already past still gets one retry.
        Assert.Equal(HttpStatusCode.OK, (await TooManyThen(new RetryConditionHeaderValue(DateTimeOffset.UtcNow.AddMinutes(-1)))).StatusCode);
        Assert.Equal(2, _calls);

        // With no Retry-After there is no retry, and the 429 is returned as is.
        Assert.Equal(HttpStatusCode.TooManyRequests, (await TooManyThen(null)).StatusCode);
        Assert.Equal(1, _calls);

        Assert.Equal(HttpStatusCode.TooManyRequests, (await TooManyThen(new RetryConditionHeaderValue(TimeSpan.Zero), false)).StatusCode);
        Assert.Equal(2, _calls);
        // _waits is never cleared across these four runs, so a single entry means only the first
        // run recorded a wait.
        Assert.Single(_waits);
    }
}
