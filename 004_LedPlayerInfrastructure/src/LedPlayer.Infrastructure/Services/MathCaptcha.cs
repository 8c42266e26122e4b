using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Tiny arithmetic captcha for the register form. Two single-digit operands
/// and a "+" or "-" operator; the form posts the numeric answer.
///
/// <para>Uses RandomNumberGenerator; Validate removes the stored challenge
/// whatever the answer, so every challenge is single-use; challenges expire
/// in 10 minutes. No external captcha provider is called.</para>
///
/// <para>The challenge store is in-process, so Issue and Validate must land
/// on the same process instance.</para>
/// </summary>
public class MathCaptcha
{
    // Single-use, short-lived challenge so a scraped token can't be replayed.
    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Lives only in this instance, so challenges are lost on restart.
    /// </summary>
    private readonly ConcurrentDictionary<string, Challenge> _store = new();

    /// <summary>Issues a challenge; returns the token + the question string
    /// shown to the user (e.g. "4 + 7").</summary>
    public (string Token, string Question) Issue()
    {
        Cleanup();
        // The upper bound is exclusive: operands are 1–9.
        var a = RandomNumberGenerator.GetInt32(1, 10);
        var b = RandomNumberGenerator.GetInt32(1, 10);
        // 0 or 1, a fair choice between the two operators.
        var op = RandomNumberGenerator.GetInt32(0, 2) == 0 ? '+' : '-';
        // Make subtraction stay non-negative so the answer is unambiguous.
        if (op == '-' && b > a) (a, b) = (b, a);
        // Range 0–18. Example: 3 - 8 is swapped to 8 - 3 = 5.
        var answer = op == '+' ? a + b : a - b;

        // 16 random bytes give a 32-character hex token.
        var bytes = RandomNumberGenerator.GetBytes(16);
        var token = Convert.ToHexString(bytes);
        // Expired entries are purged only when Issue runs. Validate removes only the token it
        // checks.
        _store[token] = new Challenge(answer, DateTimeOffset.UtcNow.Add(Ttl));
        return (token, $"{a} {op} {b}");
    }

    public bool Validate(string? token, string? userAnswer)
    {
        if (string.IsNullOrWhiteSpace(token)) return false;
        // Removed before any other check, so an expired or wrong answer still consumes the
        // challenge.
        if (!_store.TryRemove(token, out var c)) return false;
        // Expiry is judged against the stored absolute UTC time, fixed at Issue.
        if (c.Expires < DateTimeOffset.UtcNow) return false;
        // Non-numeric or missing answers fail.
        if (!int.TryParse((userAnswer ?? "").Trim(), out var n)) return false;
        return n == c.Answer;
    }

    private void Cleanup()
    {
        var now = DateTimeOffset.UtcNow;
        // Removing while enumerating is allowed on ConcurrentDictionary.
        foreach (var kv in _store)
            if (kv.Value.Expires < now)
                _store.TryRemove(kv.Key, out _);
    }

    private record Challenge(int Answer, DateTimeOffset Expires);
}
