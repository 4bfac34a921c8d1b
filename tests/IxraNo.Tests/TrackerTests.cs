/*
 * Tests for GameEventTracker and Assistant fed with built snapshots, each one second of game time
 * after the last. Feed runs the tracker over several snapshots and collects every PostItem it
 * returns, so a test can count how often something is sent while a flag stays set. The tests cover
 * delivery, cancellation and dropped jobs, the clean-driving percentage, events that fire once per
 * rising flag, and the assistant's speed, rest, fuel and navigation notices.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace IxraNo.Tests
{
    public class TrackerTests
    {
        /// <summary>
        /// Advances by 1,000,000 per snapshot, the same one-second step that FakeGame.Tick uses.
        /// </summary>
        ulong time;

        /// <summary>
        /// The defaults describe an active job driven exactly at the limit, with a full rest timer
        /// and a large fuel range.
        /// </summary>
        TelemetrySnapshot Snap(float kmh = 80, float limit = 80, bool onJob = true)
        {
            time += 1000000;
            return new TelemetrySnapshot
            {
                Game = 1, Active = true, Time = time, SpeedKmh = kmh, SpeedLimitKmh = limit, OnJob = onJob,
                Cargo = "Baustahl", Source = "Berlin", SourceCompany = "Stahlwerk", Destination = "Hamburg", DestCompany = "Hafen",
                JobIncome = 4200, PlannedKm = 290, RestStopMin = 300, Fuel = 900, FuelCapacity = 1400, FuelRangeKm = 2000
            };
        }

        List<PostItem> Feed(GameEventTracker tr, int n, System.Func<TelemetrySnapshot> make, bool convoy = false)
        {
            var all = new List<PostItem>();
            // The same convoy value is passed to every update of the run.
            for (int i = 0; i < n; i++) all.AddRange(tr.Update(make(), convoy));
            return all;
        }

        [Fact]
        public void Delivery_HeldForSeconds_IsQueuedOnceWithItsBody()
        {
            var tr = new GameEventTracker();
            // Three normal snapshots make the tracker take up the job.
            Feed(tr, 3, () => Snap());
            Assert.Equal("Baustahl", tr.Job.Cargo);
            // The finished and delivered flags stay set for five snapshots, yet exactly one item
            // is expected.
            var items = Feed(tr, 5, () => { var s = Snap(); s.JobFinished = s.JobDelivered = true; s.Revenue = 4350; s.JobDistanceKm = 291.5f; return s; }, true);

            var p = Assert.Single(items);
            Assert.Equal("jobs.php", p.Endpoint);
            Assert.Equal("delivered", p.Body["type"]);
            Assert.Equal("Hamburg", p.Body["to"]);
            Assert.Equal("Stahlwerk", p.Body["fromCompany"]);
            Assert.Equal(4350L, p.Body["revenue"]);
            Assert.Equal(291.5, p.Body["km"]);
            Assert.Equal(true, p.Body["convoy"]);
            Assert.Null(p.Body["cleanPercent"]);      // under a minute driven
            // The job is cleared once the delivery has been queued.
            Assert.Null(tr.Job);

            var q = new PostQueue();
            items.ForEach(q.Add);
            // Peek returns the first added item without removing it.
            Assert.Same(p, q.Peek());
        }

        [Fact]
        public void CleanPercent_CountsDrivingTimeWithinLimitPlusFive()
        {
            var tr = new GameEventTracker();
            // After 31 snapshots less than a minute has been measured, so the percentage is still
            // -1.
            Feed(tr, 31, () => Snap(85));          // 85 in 80 is within the tolerance
            Assert.Equal(-1, tr.Job.CleanPercent);
            // About 30 s within the tolerance and 30 s above it give 50; the standing and no-limit
            // snapshots that follow leave it unchanged.
            Feed(tr, 30, () => Snap(95));
            Feed(tr, 20, () => Snap(0));           // standing is not measured
            Feed(tr, 20, () => Snap(60, 0));       // nor driving without a known limit
            Assert.Equal(50, tr.Job.CleanPercent);
        }

        [Fact]
        public void CancelAndDroppedJob_EndTheJob_OnlyCancelIsSent()
        {
            var tr = new GameEventTracker();
            Feed(tr, 2, () => Snap());
            // The cancel flag is held for four snapshots, but one item is sent, carrying the
            // penalty.
            var p = Assert.Single(Feed(tr, 4, () => { var s = Snap(); s.JobCancelled = true; s.CancelPenalty = 900; return s; }));
            Assert.Equal("cancelled", p.Body["type"]);
            Assert.Equal(900L, p.Body["penalty"]);
            Assert.Null(tr.Job);

            // Leaving the job and then showing one again starts a new job.
            Feed(tr, 2, () => Snap(onJob: false));
            Feed(tr, 2, () => Snap());
            Assert.NotNull(tr.Job);
            // A job that just disappears ends without sending anything.
            Assert.Empty(Feed(tr, 2, () => Snap(onJob: false)));
            Assert.Null(tr.Job);
        }

        [Fact]
        public void Events_EachFlagCountsOnceOnItsRisingEdge()
        {
            var tr = new GameEventTracker();
            var items = new List<PostItem>();
            // Each case holds one flag for three snapshots, then one clear snapshot, so the next
            // case starts from a fresh rising edge. The six cases give five events, because an
            // unpaid refuel sends none.
            foreach (System.Action<TelemetrySnapshot> set in new System.Action<TelemetrySnapshot>[]
            {
                s => { s.Fined = true; s.FineOffence = "speeding"; s.FineAmount = 350; },
                s => { s.Tollgate = true; s.TollAmount = 45; },
                s => { s.Ferry = true; s.FerryFrom = "Calais"; s.FerryTo = "Dover"; s.FerryAmount = 260; },
                s => { s.Train = true; s.TrainFrom = "Calais"; s.TrainTo = "Folkestone"; s.TrainAmount = 410; },
                s => { s.Refuel = true; },                       // not paid: no event
                s => { s.Refuel = s.RefuelPayed = true; s.RefuelLiters = 600; }
            })
            {
                items.AddRange(Feed(tr, 3, () => { var s = Snap(); set(s); return s; }));
                items.AddRange(Feed(tr, 1, () => Snap()));
            }
            Assert.All(items, p => Assert.Equal("events.php", p.Endpoint));
            Assert.Equal(new[] { "fine", "toll", "ferry", "train", "refuel" }, items.Select(p => p.Body["type"]).ToArray());
            Assert.Equal("speeding", items[0].Body["offence"]);
            Assert.Equal("Dover", items[2].Body["to"]);
            // RefuelLiters arrives in the body as the double 600.0.
            Assert.Equal(600.0, items[4].Body["litres"]);
        }

        [Fact]
        public void Assistant_WarnsOverTheLimit_WithOneBalloon()
        {
            var a = new Assistant();
            // 100 in an 80 limit gives level 2 and a balloon.
            var first = a.Update(Snap(100));
            Assert.Equal(2, first.Level);
            Assert.NotNull(first.Notify);
            // Still over the limit at 98, but no second balloon.
            Assert.Null(a.Update(Snap(98)).Notify);
            // 85 is within limit plus five, so the warning clears and the next excess shows a
            // balloon again.
            Assert.Equal(0, a.Update(Snap(85)).Level);
            Assert.NotNull(a.Update(Snap(100)).Notify);
        }

        [Fact]
        public void Assistant_RestFuelAndNavi()
        {
            var a = new Assistant();
            var s = Snap(); s.RestStopMin = 0;
            // No rest time left gives level 2; 30 minutes left gives level 1.
            Assert.Equal(2, a.Update(s).Level);
            s = Snap(); s.RestStopMin = 30;
            Assert.Equal(1, a.Update(s).Level);
            // 100 of 1400 fuel triggers the low-tank notice.
            s = Snap(); s.Fuel = 100;
            Assert.StartsWith("Tank fast leer", a.Update(s).Text);
            // A fuel range of 200 km is shorter than the 250 km route.
            s = Snap(); s.NavKm = 250; s.FuelRangeKm = 200;
            Assert.StartsWith("Tanken vor dem Ziel", a.Update(s).Text);
            // 90 navigation minutes are shown as 1 Std 30 Min, with no warning.
            s = Snap(); s.NavKm = 120; s.NavMin = 90;
            var ok = a.Update(s);
            Assert.Equal(0, ok.Level);
            Assert.Equal("Navi: 120 km · ca. 1 Std 30 Min", ok.Text);
        }
    }
}
