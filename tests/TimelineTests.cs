using PhotoDriveViewer.Localization;
using PhotoDriveViewer.Models;

namespace PhotoDriveViewer.Tests;

[Collection("AppData")]
public class TimelineTests
{
    [Fact]
    public void ItemsGiveDaySectionsAndYearMonthDayMarks()
    {
        var days = new[]
        {
            new DateTime(2025, 3, 9, 18, 0, 0), new DateTime(2025, 3, 9, 8, 0, 0),
            new DateTime(2025, 3, 2, 12, 0, 0), new DateTime(2025, 1, 20, 12, 0, 0),
            new DateTime(2024, 12, 31, 23, 0, 0),
        };
        var items = days.Select(d => new MediaItem { Path = d.Ticks + ".jpg", CaptureDate = d }).ToList();

        var sections = PhotoTimelineBuilder.Sections(items);
        Assert.Equal(new[] { 2, 1, 1, 1 }, sections.Select(s => s.Items.Count));
        Assert.Equal(new DateTime(2025, 3, 9), sections[0].Day);
        Assert.Equal(sections.Count, sections.Select(s => s.Id).Distinct().Count());
        Assert.Equal(PhotoTimelineFormatting.DayId(new DateTime(2025, 3, 9, 23, 59, 0)), sections[0].Id);

        var marks = PhotoTimelineBuilder.Marks(sections);
        Assert.Equal(
            new[] { TimelineMarkKind.Year, TimelineMarkKind.Day, TimelineMarkKind.Month, TimelineMarkKind.Year },
            marks.Select(m => m.Kind));
        Assert.Equal("2025", marks[0].YearLabel);
        Assert.Equal("2024", marks[3].YearLabel);
        Assert.Equal(sections[2].Id, marks[2].ScrollId);
        Assert.Equal(new[] { 0, 1 / 3.0, 2 / 3.0, 1 }, marks.Select(m => m.Position));
    }

    [Fact]
    public void EnglishStringsAreEmbedded()
    {
        Loc.Initialize();
        Assert.Equal("PhotoDriveViewer", Loc.Text("app.name"));
        Assert.Equal("About 5 minutes left", Loc.Format("eta.about_minutes", 5));
    }
}
