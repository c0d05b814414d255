/*
 * Exercises the event and cron-job history repositories against data that xUnit's IClassFixture
 * shares across every test in a class. EventTests can see rows from its own other tests, so it
 * checks count deltas, uses per-run type strings and uses far-apart years rather than absolute
 * contents. EventDeleteTests works on its own fixture instance, so its exact counts after bulk
 * deletes hold. The asserts fix the ordering as newest first by TimeStamp, Update as writing only
 * the Sent flag, and deletes by age, sent state, id and everything.
 */
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Repositories;

namespace RallaTro.IO.Data.Tests;

public class EventTests(DataFixture fixture) : IClassFixture<DataFixture>
{
    /// <summary>
    /// Comes from the class fixture, so every test in this class reads and writes the same event
    /// rows.
    /// </summary>
    private readonly EventRepository _events = fixture.Get<EventRepository>();

    /// <summary>
    /// Each event gets fresh random NodeId and UserId values, so only Type, TimeStamp and Sent tell
    /// test events apart. EventDeleteTests reuses this helper through its internal static access.
    /// </summary>
    internal static EventDataModel NewEvent(string type, DateTime at, bool sent = false) =>
        new() { Type = type, TimeStamp = at, Sent = sent, NodeId = Guid.NewGuid(), UserId = Guid.NewGuid(), Data = "{}" };

    [Fact]
    public void EventsComeNewestFirstAndPaged()
    {
        // Year 2099 keeps these the newest events of the class; even days are sent.
        var before = _events.Count();
        // Days 1 to 5 give 1 to 5 January 2099, held oldest first. The even days are sent, so
        // events[1] (Jan 2) and events[3] (Jan 4) have Sent true.
        var events = Enumerable.Range(1, 5).Select(d => NewEvent("publish", new DateTime(2099, 1, d, 12, 0, 0), d % 2 == 0)).ToList();
        // Inserting out of date order means any ordering seen later must come from TimeStamp, not
        // from insertion order.
        foreach (var i in new[] { 2, 0, 4, 1, 3 })
        {
            Assert.True(_events.Create(events[i]));
        }

        Assert.Equal(before + 5, _events.Count());
        // The list is oldest first, so reversing its ids gives the expected newest-first order:
        // Jan 5, 4, 3, 2, 1.
        var newestFirst = events.Select(e => e.Id).Reverse().ToList();
        // Here the first GetPaged argument is a zero-based page index. Page 0 of size 2 is Jan 5
        // and 4, and page 1 is Jan 3 and 2.
        Assert.Equal(newestFirst.Take(2), _events.GetPaged(0, 2).Select(e => e.Id));
        Assert.Equal(newestFirst.Skip(2).Take(2), _events.GetPaged(1, 2).Select(e => e.Id));
        // Only the first item of page 2 is pinned to Jan 1, because older events from the other
        // test in this class (year 2001) may follow it.
        Assert.Equal(newestFirst[4], _events.GetPaged(2, 2).First().Id);
        // With isSent false, the two newest unsent events are Jan 5 (events[4]) and Jan 3
        // (events[2]), skipping the sent Jan 4.
        Assert.Equal([events[4].Id, events[2].Id], _events.GetLatest(2, isSent: false).Select(e => e.Id));
        // The default call returns Jan 4 (sent) rather than the newer unsent Jan 5, so GetLatest's
        // default filter selects sent events.
        Assert.Equal([events[3].Id], _events.GetLatest(1).Select(e => e.Id));
    }

    [Fact]
    public void Events_UpdateOneAndManyWriteOnlyTheSentFlag()
    {
        // A unique type string per run keeps GetLatestByType from seeing any other rows in the
        // shared data.
        var type = "update-" + Guid.NewGuid();
        // Three unsent events on 1 to 3 January 2001. They sort before the 2099 events of the
        // other test.
        var events = Enumerable.Range(1, 3).Select(d => NewEvent(type, new DateTime(2001, 1, d, 8, 0, 0))).ToList();
        events.ForEach(e => Assert.True(_events.Create(e)));
        // GetLatestByType returns newest first, so the expected ids are events in reverse.
        Assert.Equal(events.Select(e => e.Id).Reverse(), _events.GetLatestByType(type).Select(e => e.Id));

        // The update model carries only Id and Sent. The later GetById check shows Type,
        // TimeStamp, NodeId and Data survive, so only Sent is written.
        Assert.True(_events.Update(new EventDataModel { Id = events[0].Id, Sent = true }));
        // events[0] is the oldest, so its flag appears last in the newest-first list.
        Assert.Equal([false, false, true], _events.GetLatestByType(type).Select(e => e.Sent));
        Assert.True(_events.Update(events.Skip(1).Select(e => new EventDataModel { Id = e.Id, Sent = true }).ToList()));
        Assert.All(_events.GetLatestByType(type), e => Assert.True(e.Sent));

        // The first item has no stored row to match, so the call returns false. The second item
        // still flips events[1] back to unsent, so one failing item does not stop the others.
        Assert.False(_events.Update([new EventDataModel { Sent = true }, new EventDataModel { Id = events[1].Id, Sent = false }]));
        // Newest first this reads events[2] sent, events[1] unsent, events[0] sent.
        Assert.Equal([true, false, true], _events.GetLatestByType(type).Select(e => e.Sent));

        var stored = _events.GetById(events[0].Id);
        Assert.Equal((type, events[0].TimeStamp, events[0].NodeId, "{}"), (stored.Type, stored.TimeStamp, stored.NodeId, stored.Data));
    }

    [Fact]
    public void RunsAreListedPerJobKey()
    {
        var history = fixture.Get<CronJobHistoryRepository>();
        var key = "publish-" + Guid.NewGuid();
        var ok = new CronJobHistoryDataModel { JobKey = key, Success = true, Message = "done", TimeStamp = new DateTime(2025, 1, 1, 3, 0, 0) };
        // Success is never set here, so it keeps its default. The later read asserts it as false.
        var failed = new CronJobHistoryDataModel { JobKey = key, Message = "timeout", StackTrace = "at Run()", TimeStamp = new DateTime(2025, 1, 2, 3, 0, 0) };
        var other = new CronJobHistoryDataModel { JobKey = "cleanup-" + Guid.NewGuid(), Success = true, TimeStamp = new DateTime(2025, 1, 1) };
        foreach (var run in new[] { ok, failed, other })
        {
            Assert.True(history.Create(run));
        }

        // GetByJobKey's order is not pinned, so both sides are sorted before comparing.
        Assert.Equal(new[] { ok.Id, failed.Id }.Order(), history.GetByJobKey(key).Select(r => r.Id).Order());
        // A different job key sees only its own run, even though all three runs were created
        // together.
        Assert.Equal([other.Id], history.GetByJobKey(other.JobKey).Select(r => r.Id));
        var stored = history.GetById(failed.Id);
        Assert.Equal((false, "timeout", "at Run()", failed.TimeStamp), (stored.Success, stored.Message, stored.StackTrace, stored.TimeStamp));

        // Deleting one run by id leaves the other run of the same job key in place.
        Assert.True(history.Delete(ok.Id));
        Assert.Equal([failed.Id], history.GetByJobKey(key).Select(r => r.Id));
    }
}

// Bulk deletes touch every event, so they get a database of their own.
public class EventDeleteTests(DataFixture fixture) : IClassFixture<DataFixture>
{
    [Fact]
    public void Events_DeleteByAgeBySentStateByIdAndAll()
    {
        var events = fixture.Get<EventRepository>();
        // Five events sit two and one day before the cutoff, exactly on it, and one and two days
        // after it.
        var cutoff = new DateTime(2024, 6, 1);
        var oldSent = EventTests.NewEvent("a", cutoff.AddDays(-2), true);
        var oldUnsent = EventTests.NewEvent("a", cutoff.AddDays(-1));
        var atCutoff = EventTests.NewEvent("a", cutoff);
        var newSent = EventTests.NewEvent("a", cutoff.AddDays(1), true);
        var newUnsent = EventTests.NewEvent("a", cutoff.AddDays(2));
        foreach (var e in new[] { oldSent, oldUnsent, atCutoff, newSent, newUnsent })
        {
            Assert.True(events.Create(e));
        }
        // An exact count of 5 holds only because this class's fixture starts without events.
        Assert.Equal(5, events.Count());
        Assert.Equal(5, events.GetPaged(0, 10).Count());

        // DeleteOutdated removes only events strictly older than the cutoff. The event stamped
        // exactly at the cutoff survives.
        Assert.True(events.DeleteOutdated(cutoff));
        Assert.Equal([newUnsent.Id, newSent.Id, atCutoff.Id], events.GetPaged(0, 10).Select(e => e.Id));
        Assert.Equal(3, events.Count());

        // DeleteSent removes newSent regardless of its date, leaving the two unsent events in
        // newest-first order.
        Assert.True(events.DeleteSent());
        Assert.Equal([newUnsent.Id, atCutoff.Id], events.GetPaged(0, 10).Select(e => e.Id));

        Assert.True(events.Delete(atCutoff.Id));
        // Deleting an id that is already gone returns false instead of throwing.
        Assert.False(events.Delete(atCutoff.Id));
        Assert.Equal([newUnsent.Id], events.GetPaged(0, 10).Select(e => e.Id));

        // DeleteAll returns true, and afterwards both Count and GetPaged see no rows.
        Assert.True(events.DeleteAll());
        Assert.Equal(0, events.Count());
        Assert.Empty(events.GetPaged(0, 10));
    }
}
