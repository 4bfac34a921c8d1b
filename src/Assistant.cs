using System;

namespace IxraNo
{
    /// <summary>What the driver assistant shows: text, level 0 (fine) / 1 (note) / 2 (warning), balloon text or null.</summary>
    public class Advice
    {
        public string Text;
        public int Level;
        public string Notify;
    }

    /// <summary>Driver assistant in the header: Tempo, Pausen, Navi, Sicherheit.</summary>
    public class Assistant
    {
        string shown;   // the warning whose balloon was last shown

        public Advice Update(TelemetrySnapshot t)
        {
            var a = Check(t);
            // a balloon only when a warning first appears, not every second
            string key = a.Level > 0 ? a.Text.Split(':')[0] : null;
            if (key != null && key != shown) a.Notify = a.Text;
            shown = key;
            return a;
        }

        static Advice Check(TelemetrySnapshot t)
        {
            // Tempo: the same tolerance as the live panel
            if (t.SpeedLimitKmh > 1 && t.SpeedKmh > t.SpeedLimitKmh + 5)
                return new Advice { Level = 2, Text = "Zu schnell: " + Math.Round(t.SpeedKmh) + " bei Limit " + Math.Round(t.SpeedLimitKmh) };
            // Pausen
            if (t.RestStopMin <= 0) return new Advice { Level = 2, Text = "Pause fällig: nächsten Rastplatz anfahren" };
            if (t.RestStopMin <= 60) return new Advice { Level = 1, Text = "Pause bald: in " + UI.Dur(t.RestStopMin) };
            // Sicherheit: Tank
            if (t.FuelCapacity > 0 && t.Fuel < t.FuelCapacity * 0.15f)
                return new Advice { Level = 1, Text = "Tank fast leer: noch " + UI.Km(t.FuelRangeKm) };
            if (t.NavKm > 0.05 && t.FuelRangeKm > 0 && t.FuelRangeKm < t.NavKm)
                return new Advice { Level = 1, Text = "Tanken vor dem Ziel: Reichweite " + UI.Km(t.FuelRangeKm) + ", Ziel " + UI.Km(t.NavKm) };
            // Navi
            if (t.NavKm > 0.05)
                return new Advice { Level = 0, Text = "Navi: " + UI.Km(t.NavKm) + (t.NavMin > 0 ? " · ca. " + UI.Dur(t.NavMin) : string.Empty) };
            return new Advice { Level = 0, Text = "Alles im grünen Bereich – gute Fahrt" };
        }
    }
}
