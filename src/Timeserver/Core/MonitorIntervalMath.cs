namespace Timeserver.Core;

public static class MonitorIntervalMath
{
    private static readonly int[] Primes = Enumerable.Range(200, 201)
        .Where(value => Enumerable.Range(2, (int)Math.Sqrt(value) - 1).All(divisor => value % divisor != 0))
        .ToArray();

    /// <summary>
    /// Seconds until the next monitoring round. Prime picks a prime from 200 to 400 other than the
    /// last delay; the random modes vary the base by ±10 % or ±25 % and never go below one second.
    /// </summary>
    public static int NextSeconds(MonitorIntervalMode mode, int baseSeconds, int lastSeconds)
    {
        var random = Random.Shared;
        return mode switch
        {
            MonitorIntervalMode.Prime => OtherPrime(lastSeconds, random),
            MonitorIntervalMode.Fixed => Math.Max(1, baseSeconds),
            MonitorIntervalMode.RandomTenPercent => Vary(baseSeconds, 0.10, random),
            MonitorIntervalMode.RandomTwentyFivePercent => Vary(baseSeconds, 0.25, random),
            _ => random.Next(200, 401)
        };
    }

    private static int OtherPrime(int lastSeconds, Random random)
    {
        var candidates = Primes.Where(prime => prime != lastSeconds).ToArray();
        return candidates[random.Next(candidates.Length)];
    }

    private static int Vary(int baseSeconds, double share, Random random)
        => Math.Max(1, (int)Math.Round(baseSeconds * (1 - share + random.NextDouble() * 2 * share)));
}
