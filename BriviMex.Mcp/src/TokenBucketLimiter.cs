using System;
using System.Diagnostics;
using System.Threading;

namespace BriviMex.Mcp;

/// <summary>
/// Token-bucket rate limiter for MCP mutation tool calls.
/// Allows a burst of <paramref name="capacity"/> requests, then enforces
/// a steady refill rate of <paramref name="perMinute"/> tokens per minute.
/// Thread-safe via lock and monotonic <see cref="Stopwatch"/> timing.
/// </summary>
internal sealed class TokenBucketLimiter
{
    private readonly int m_capacity;
    private readonly double m_refillPerSecond;
    private double m_tokens;
    private long m_lastTicks;
    private readonly object m_lock = new();

    /// <summary>
    /// Initializes a new token-bucket limiter with the specified burst capacity
    /// and steady refill rate.
    /// </summary>
    /// <param name="capacity">Maximum tokens available for immediate burst.</param>
    /// <param name="perMinute">Tokens refilled per minute (converted to per-second internally).</param>
    public TokenBucketLimiter(int capacity, int perMinute)
    {
        // Non-positive settings are clamped to 1 so the bucket can always hold and regain a token.
        m_capacity = Math.Max(1, capacity);
        m_refillPerSecond = Math.Max(1, perMinute) / 60.0;
        m_tokens = m_capacity;
        m_lastTicks = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Attempts to consume a single token from the bucket.
    /// Refills tokens based on elapsed monotonic time before the check.
    /// </summary>
    /// <returns><c>true</c> if a token was available and consumed; <c>false</c> if rate-limited.</returns>
    public bool TryConsume()
    {
        lock (m_lock)
        {
            var now = Stopwatch.GetTimestamp();
            // Elapsed ticks divided by Frequency give seconds; at 30 per minute, 4 seconds refill
            // 2 tokens.
            var elapsedSeconds = (now - m_lastTicks) / (double)Stopwatch.Frequency;
            // Advancing the mark even on rejection keeps partial tokens from being counted twice.
            m_lastTicks = now;

            // Timestamps come from a monotonic clock, so this guard only skips a zero interval;
            // wall-clock changes never move the bucket.
            if (elapsedSeconds > 0)
            {
                // Refill is capped at capacity, so a long idle period yields at most one burst,
                // never a backlog.
                m_tokens = Math.Min(m_capacity, m_tokens + (elapsedSeconds * m_refillPerSecond));
            }

            if (m_tokens < 1.0)
            {
                return false;
            }

            m_tokens -= 1.0;
            return true;
        }
    }
}
