/*
 * Pairs a run with its file path; ToString shows completion time, server count, the largest sample
 * count and a cross for cancelled runs.
 */
namespace Timeserver.App;
public sealed record TestRunSummary(string Path, TestRunArchive Run)
{
    public override string ToString() => $"{Run.CompletedAt:yyyy-MM-dd HH:mm:ss} · {Run.Servers.Count} × {Run.Servers.Select(server => server.Samples.Count).DefaultIfEmpty(0).Max()}{(Run.Cancelled ? " · ✕" : "")}";
}
