/*
 * Groups media items into per-day sections, then derives one timeline mark per section. Sections
 * walks the items in the order given and starts a new section whenever the calendar date changes.
 * It therefore expects items already sorted by capture date, and unsorted input splits one day
 * into several sections. Marks tags each section as a year, month or day mark and gives it a
 * relative position along the timeline.
 */
namespace PhotoDriveViewer.Models;

/// <summary>照片总览按日分段，并生成年/月/日时间轴标记。</summary>
public static class PhotoTimelineBuilder
{
    /// <summary>progress 上报 (已处理条数, 总条数)。</summary>
    public static IReadOnlyList<DaySection> Sections(
        IReadOnlyList<MediaItem> items,
        IProgress<(int Done, int Total)>? progress = null)
    {
        if (items.Count == 0)
        {
            return Array.Empty<DaySection>();
        }

        var sections = new List<DaySection>();
        DateTime? currentDay = null;
        var currentItems = new List<MediaItem>();

        var total = items.Count;
        // Progress is reported about every 1% of items, but no more often than every 64. With
        // 10,000 items it reports every 100; with 1,000 it reports every 64.
        var reportEvery = Math.Max(64, total / 100);
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            var day = item.CaptureDate.Date;
            if (currentDay == day)
            {
                currentItems.Add(item);
            }
            else
            {
                // A day change flushes the section collected so far. On the first item currentDay
                // is still null, so nothing is flushed.
                if (currentDay is { } flushed && currentItems.Count > 0)
                {
                    sections.Add(new DaySection
                    {
                        Id = PhotoTimelineFormatting.DayId(flushed),
                        Day = flushed,
                        Items = currentItems.ToList()
                    });
                }

                currentDay = day;
                currentItems = new List<MediaItem> { item };
            }

            // Index 0 always reports, and the last item always reports through index + 1 == total,
            // so the caller ends on total of total.
            if (progress is not null && (index % reportEvery == 0 || index + 1 == total))
            {
                progress.Report((index + 1, total));
            }
        }

        // The last day never meets a day change inside the loop, so it is flushed here.
        if (currentDay is { } last && currentItems.Count > 0)
        {
            sections.Add(new DaySection
            {
                Id = PhotoTimelineFormatting.DayId(last),
                Day = last,
                Items = currentItems.ToList()
            });
        }

        return sections;
    }

    /// <summary>每个分段一个标记：新年份为年标记，新月份为月标记，其余为日标记。</summary>
    public static IReadOnlyList<TimelineMark> Marks(IReadOnlyList<DaySection> sections)
    {
        if (sections.Count == 0)
        {
            return Array.Empty<TimelineMark>();
        }

        var count = sections.Count;
        var marks = new List<TimelineMark>(count);
        int? lastYear = null;
        int? lastMonth = null;

        for (var i = 0; i < count; i++)
        {
            var section = sections[i];
            // Positions spread evenly from 0 to 1 by section index, not by date. With 5 sections
            // the third gets 2/4 = 0.5, and a lone section sits at 0.5.
            var position = count == 1 ? 0.5 : i / (double)(count - 1);
            var y = section.Day.Year;
            var m = section.Day.Month;
            // Year times 100 plus month gives a distinct key per month, e.g. March 2024 becomes
            // 202403.
            var monthKey = y * 100 + m;

            // The first section always gets a year mark because lastYear starts null.
            if (lastYear != y)
            {
                marks.Add(new TimelineMark
                {
                    Id = "year-" + section.Id,
                    Kind = TimelineMarkKind.Year,
                    Day = section.Day,
                    ScrollId = section.Id,
                    Position = position,
                    YearLabel = y.ToString()
                });
                lastYear = y;
                // A year mark also records its month, so the first section of a new year never
                // gets a separate month mark.
                lastMonth = monthKey;
            }
            else if (lastMonth != monthKey)
            {
                marks.Add(new TimelineMark
                {
                    Id = "month-" + section.Id,
                    Kind = TimelineMarkKind.Month,
                    Day = section.Day,
                    ScrollId = section.Id,
                    Position = position,
                    YearLabel = null
                });
                lastMonth = monthKey;
            }
            else
            {
                marks.Add(new TimelineMark
                {
                    Id = "day-" + section.Id,
                    Kind = TimelineMarkKind.Day,
                    Day = section.Day,
                    ScrollId = section.Id,
                    Position = position,
                    YearLabel = null
                });
            }
        }

        return marks;
    }
}
