namespace MdExplorer.Features.Agents;

/// <summary>
/// How long to wait before the Nth attempt at a send — 30s, 60s, 120s, 240s,
/// then 10 minutes flat.
/// </summary>
public static class AgentRetryBackoff
{
    public static readonly TimeSpan Base = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan Max = TimeSpan.FromMinutes(10);

    /// <summary>The gap waited before retrying the Nth attempt — exponential from Base, never above Max.</summary>
    public static TimeSpan DelayFor(int attempts)
    {
        // Zero or negative counts are treated as the first attempt, which waits 30s.
        if (attempts < 1)
        {
            attempts = 1;
        }

        // Capping the exponent at 20 stops Math.Pow from growing further. From attempt 6 on (30s ×
        // 32 = 960s) every delay is already clamped to Max.
        double multiplier = attempts >= 20 ? double.MaxValue : Math.Pow(2, attempts - 1);
        double seconds = Base.TotalSeconds * multiplier;
        return seconds >= Max.TotalSeconds ? Max : TimeSpan.FromSeconds(seconds);
    }
}
