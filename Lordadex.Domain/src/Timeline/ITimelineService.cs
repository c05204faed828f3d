/*
 * take defaults to 200 and applicationId to null, so GetAsync() with no arguments is a valid call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lordadex.Data.Entities;

namespace Lordadex.Domain.Timeline
{
    public interface ITimelineService
    {
        Task<IReadOnlyList<TimelineItem>> GetAsync(Guid? applicationId = null, int take = 200);
    }
}
