/*
 * Builds one dashboard snapshot from a caller-supplied UTC time, three day counts and a take
 * count, so results depend on the clock passed in.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lordadex.Domain.Dashboard
{
    public interface IDashboardService
    {
        Task<Lordadex.Contracts.dashboard.DashboardSnapshotDto> GetSnapshotAsync(
            DateTime nowUtc,
            int followUpDays,
            int upcomingDeadlineDays,
            int updatedDays,
            int take,
            CancellationToken ct = default);
    }
}
