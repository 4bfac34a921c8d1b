/*
 * Turns the stream of telemetry snapshots into API posts. GameEventTracker keeps the previous
 * snapshot and the current JobInfo. On each Update it opens a job when one starts and adds
 * clean-driving time. On a delivery or cancellation it emits a jobs.php item and drops the job.
 * Raised flags for fines, tolls, ferries, trains and paid refuels become events.php items.
 * PostQueue is a plain in-memory list whose head Peek returns without removing it.
 */
using System;
using System.Collections.Generic;

namespace IxraNo
{
    /// <summary>One queued post: the API file and its body (without the credentials).</summary>
    public class PostItem
    {
        public string Endpoint;
        public Dictionary<string, object> Body;
    }

    /// <summary>Posts waiting to be sent, oldest first, in memory.</summary>
    public class PostQueue
    {
        readonly List<PostItem> items = new List<PostItem>();

        public int Count { get { return items.Count; } }
        public void Add(PostItem item) { items.Add(item); }
        /// <summary>
        /// Peek leaves the item in place. Remove deletes the first entry equal to the given one (by
        /// reference for PostItem), so an item stays queued until a caller removes it.
        /// </summary>
        public PostItem Peek() { return items.Count > 0 ? items[0] : null; }
        public void Remove(PostItem item) { items.Remove(item); }
    }

    /// <summary>The current job and how cleanly it is driven.</summary>
    public class JobInfo
    {
        public string Cargo = string.Empty, From = string.Empty, FromCompany = string.Empty, To = string.Empty, ToCompany = string.Empty;
        public ulong Income;
        public uint PlannedKm;
        public bool Convoy;
        /// <summary>
        /// Seconds of driving on a road with a known limit, and the part of them spent at or under
        /// the limit plus 5 km/h.
        /// </summary>
        internal double DrivenSeconds, CleanSeconds;

        /// <summary>Share of driving time within the limit + 5 km/h; -1 while under a minute was measured.</summary>
        public int CleanPercent { get { return DrivenSeconds < 60 ? -1 : (int)Math.Round(100 * CleanSeconds / DrivenSeconds); } }
    }

    /// <summary>Turns telemetry snapshots into jobs and the events the API stores.</summary>
    public class GameEventTracker
    {
        TelemetrySnapshot prev;
        public JobInfo Job { get; private set; }

        public List<PostItem> Update(TelemetrySnapshot t, bool inConvoy)
        {
            var items = new List<PostItem>();
            // the game holds its event flags for a few seconds: each counts on its rising edge
            Func<Func<TelemetrySnapshot, bool>, bool> rose = flag => flag(t) && (prev == null || !flag(prev));

            // A job opens only when none is open and no end flag is still raised. This way a
            // delivery flag the game still holds does not reopen the job that just finished.
            if (t.OnJob && Job == null && !t.JobFinished && !t.JobDelivered && !t.JobCancelled)
                Job = JobOf(t);
            if (Job != null)
            {
                // Once any update sees a convoy, the job stays marked as a convoy job.
                Job.Convoy |= inConvoy;
                // driving time from the game clock (µs), only with a known limit
                double dt = prev != null && t.Time > prev.Time ? (t.Time - prev.Time) / 1e6 : 0;
                // dt is 0 on the first snapshot and when game time stands still or goes back; gaps
                // of 5 s or more are skipped as well. For example, times 10,000,000 and 10,500,000
                // µs give 0.5 s. At 92 km/h under an 80 limit, that half second counts as driven
                // but not clean.
                if (dt < 5 && !t.Paused && t.SpeedKmh > 1 && t.SpeedLimitKmh > 1)
                {
                    Job.DrivenSeconds += dt;
                    if (t.SpeedKmh <= t.SpeedLimitKmh + 5) Job.CleanSeconds += dt;
                }
            }

            // Because of else-if, a delivery and a cancellation rising in the same update yield
            // only the delivery.
            if (rose(s => s.JobDelivered))
            {
                // If no job was opened before the delivery, the fields come from the current
                // snapshot instead.
                JobInfo j = Job ?? JobOf(t);
                items.Add(Post("jobs.php", "delivered",
                    "cargo", j.Cargo, "from", j.From, "fromCompany", j.FromCompany, "to", j.To, "toCompany", j.ToCompany,
                    "income", j.Income, "revenue", t.Revenue, "km", Math.Round(t.JobDistanceKm, 1), "damage", Math.Round(t.JobDamage, 3),
                    "cleanPercent", j.CleanPercent < 0 ? null : (object)j.CleanPercent, "convoy", j.Convoy || inConvoy, "plannedKm", j.PlannedKm));
                Job = null;
            }
            else if (rose(s => s.JobCancelled))
            {
                JobInfo j = Job ?? JobOf(t);
                items.Add(Post("jobs.php", "cancelled", "cargo", j.Cargo, "from", j.From, "to", j.To, "penalty", t.CancelPenalty));
                Job = null;
            }
            else if (!t.OnJob) Job = null;

            // These checks are independent of each other and of the job, so several events can be
            // posted from one update.
            if (rose(s => s.Fined)) items.Add(Post("events.php", "fine", "offence", t.FineOffence, "amount", t.FineAmount));
            if (rose(s => s.Tollgate)) items.Add(Post("events.php", "toll", "amount", t.TollAmount));
            if (rose(s => s.Ferry)) items.Add(Post("events.php", "ferry", "from", t.FerryFrom, "to", t.FerryTo, "amount", t.FerryAmount));
            if (rose(s => s.Train)) items.Add(Post("events.php", "train", "from", t.TrainFrom, "to", t.TrainTo, "amount", t.TrainAmount));
            // Only a paid refuel counts: the combined condition rises when payment is flagged
            // while refuelling.
            if (rose(s => s.Refuel && s.RefuelPayed)) items.Add(Post("events.php", "refuel", "litres", Math.Round(t.RefuelLiters, 1)));

            // Stored after all checks, so the next call compares against this snapshot.
            prev = t;
            return items;
        }

        static JobInfo JobOf(TelemetrySnapshot t)
        {
            return new JobInfo { Cargo = t.Cargo, From = t.Source, FromCompany = t.SourceCompany, To = t.Destination, ToCompany = t.DestCompany, Income = t.JobIncome, PlannedKm = t.PlannedKm };
        }

        static PostItem Post(string endpoint, string type, params object[] pairs)
        {
            var body = new Dictionary<string, object> { { "type", type } };
            // Arguments are read two at a time as key and value. A repeated key overwrites the
            // earlier value, including "type".
            for (int i = 0; i + 1 < pairs.Length; i += 2) body[(string)pairs[i]] = pairs[i + 1];
            return new PostItem { Endpoint = endpoint, Body = body };
        }
    }
}
