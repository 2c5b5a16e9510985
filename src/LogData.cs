/*
 * Represents engine logs as columns of doubles and merges two recordings onto one shared
 * elapsed-time axis so they can be compared. Load picks a reader by file extension. AutoAlign and
 * AlignTraceShapes each propose a new shift for the second log: the first from RPM peaks near an
 * anchor, the second from correlating varying channel shapes over a grid of shifts. Combine
 * applies both logs' shifts and gives every original sample its own row, leaving NaN where a log
 * has no sample. GetValue then reads the nearest original sample, and ChannelKey normalises names
 * so trace lookup and channel pairing agree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AutomotiveLogViewer {
  /// <summary>
  /// One channel of a log. In a combined log, SourceSamples and SampleTimes are also set, and
  /// GetValue fills the NaN rows between real samples.
  /// </summary>
  public sealed class LogColumn {
    public string Name { get; internal set; }
    internal bool IsKtunerNative { get; set; }
    internal bool IsHondataFpdl { get; set; }
    internal string DisplayQualifier { get; set; }
    /// <summary>
    /// The Hondata flag is checked first, so it wins if both flags are set. For example, a KTuner
    /// column named "Second log: Native candidate: TPS" shows as "KTuner (second) | TPS
    /// [candidate]", followed by " [DisplayQualifier]" when a qualifier is present.
    /// </summary>
    public string DisplayName {
      get {
        if(IsHondataFpdl) {
          string name = Name;
          string prefix = "Hondata FPDL | ";
          if(name.StartsWith("Second log: ", StringComparison.Ordinal)) { name = name.Substring("Second log: ".Length); prefix = "Hondata FPDL (second) | "; }
          return prefix + name;
        }
        if(!IsKtunerNative) return Name;
        string source = Name; string output = "KTuner | ";
        if(source.StartsWith("Second log: ", StringComparison.Ordinal)) { source = source.Substring("Second log: ".Length); output = "KTuner (second) | "; }
        if(source.StartsWith("Native candidate: ", StringComparison.Ordinal)) {
          source = source.Substring("Native candidate: ".Length);
          // Appends the marker only when the remaining name does not already mention "candidate",
          // so it never appears twice.
          if(source.IndexOf("candidate", StringComparison.OrdinalIgnoreCase) < 0) source += " [candidate]";
        }
        return output + source + (string.IsNullOrEmpty(DisplayQualifier) ? "" : " [" + DisplayQualifier + "]");
      }
    }
    public double[] Values { get; internal set; }
    public bool IsClock { get; internal set; }
    public bool UseFixedDisplayRange { get; internal set; }
    public double Minimum { get; internal set; }
    public double Maximum { get; internal set; }
    /// <summary>
    /// Combine sets this to the ascending row indices that hold this column's real samples.
    /// Array.BinarySearch in GetValue depends on that order.
    /// </summary>
    internal int[] SourceSamples { get; set; }
    /// <summary>
    /// The shared time value of every combined row, indexed by row.
    /// </summary>
    internal double[] SampleTimes { get; set; }
    /// <summary>
    /// Rows that hold a real sample return it directly. Other rows return the value from the nearer
    /// neighbouring sample by time, and ties go to the earlier one. Times outside this column's
    /// first and last sample return NaN. For example, with samples at rows 2 (1.0 s) and 5 (2.0 s),
    /// a row at 1.4 s returns row 2's value.
    /// </summary>
    public double GetValue(int index) {
      if(SourceSamples == null) return Values[index];
      int found = Array.BinarySearch(SourceSamples, index);
      if(found >= 0) return Values[index];
      // The complement of a negative BinarySearch result is the index of the first sample row
      // after this one.
      found = ~found; double time = SampleTimes[index];
      if(time < SampleTimes[SourceSamples[0]] || time > SampleTimes[SourceSamples[SourceSamples.Length - 1]]) return double.NaN;
      // Math.Min keeps the "after" index inside the array.
      int before = SourceSamples[found - 1], after = SourceSamples[Math.Min(found, SourceSamples.Length - 1)];
      return Values[time - SampleTimes[before] <= SampleTimes[after] - time ? before : after];
    }
  }

  public sealed class LogData {
    public string FileName { get; internal set; }
    public List<LogColumn> Columns { get; internal set; }
    public List<string> Warnings { get; internal set; }
    public int RowCount { get; internal set; }
    /// <summary>
    /// Index of the column used as time. GetAxis treats a negative index as "use the sample index".
    /// </summary>
    public int SuggestedTimeColumn { get; internal set; }
    public char Delimiter { get; internal set; }
    public bool IsNativeTimeline { get; internal set; }
    public string ReferenceFileName { get; internal set; }
    /// <summary>
    /// Number of leading columns that belong to the primary log, counting the shared time column at
    /// index 0.
    /// </summary>
    internal int PrimaryColumnCount { get; set; }
    /// <summary>
    /// Each entry is {primary column index, second-log column index} for channels that Combine
    /// matched by ChannelKey.
    /// </summary>
    internal List<int[]> ComparisonPairs { get; set; }
    /// <summary>
    /// Returns a new array, so callers may change it without touching the column's Values. Combine
    /// relies on this when it adds shifts in place. The checks require no NaN, a non-decreasing
    /// order and a last value different from the first. Because the order is non-decreasing, first
    /// equal to last means every value is equal.
    /// </summary>
    public double[] GetAxis(int column) {
      if(column < 0) return Enumerable.Range(0, RowCount).Select(i => (double)i).ToArray();
      double[] values = Columns[column].Values;
      for(int i = 0; i < values.Length; i++) {
        if(double.IsNaN(values[i])) throw new InvalidDataException("The selected X channel has missing values. Choose Sample index or another time channel.");
        if(i > 0 && values[i] < values[i - 1]) throw new InvalidDataException("The selected X channel runs backwards. Choose Sample index to inspect the log without sorting or changing its data.");
      }
      if(values.Length > 1 && values[values.Length - 1] == values[0]) throw new InvalidDataException("The selected X channel is constant. Choose Sample index or another time channel.");
      // Converts the raw values to seconds with a factor that CsvLog.TimeUnitSeconds derives from
      // the column name.
      double scale = CsvLog.TimeUnitSeconds(Columns[column].Name);
      return values.Select(value => value * scale).ToArray();
    }
  }

  internal static class LogComparison {
    internal sealed class PeakAlignment { internal double SecondShift; internal string Description; }
    /// <summary>
    /// Holds one channel key together with the value arrays from both logs, indexed by each log's
    /// own samples.
    /// </summary>
    private sealed class AlignmentTrace { internal string Name; internal double[] First, Second; }

    /// <summary>
    /// Passes rpmOnly as true, so only RPM peaks are used. MAP and the trace-shape method are never
    /// tried here.
    /// </summary>
    internal static PeakAlignment AutoAlign(LogData primary, LogData second, double primaryShift, double secondShift, double anchor) {
      return AlignPeaks(primary, second, primaryShift, secondShift, anchor, true);
    }

    /// <summary>
    /// Tries every second-log shift from -30.00 to +30.00 s in 0.01 s steps. Each primary sample is
    /// paired with the nearest second-log sample in time, and a Pearson correlation is computed per
    /// shared channel. A shift is accepted only if every channel has enough matched samples and a
    /// correlation of at least 0.9. The best accepted average must reach 0.95 and be clearly ahead
    /// of any shift 0.5 s or more away.
    /// </summary>
    internal static PeakAlignment AlignTraceShapes(LogData primary, LogData second, double primaryShift) {
      if(primary.SuggestedTimeColumn < 0 || second.SuggestedTimeColumn < 0)
        throw new InvalidDataException("Trace-based alignment requires a valid time channel in each recording.");
      double[] firstTime = primary.GetAxis(primary.SuggestedTimeColumn), secondTime = second.GetAxis(second.SuggestedTimeColumn);
      double firstStart = firstTime[0], secondStart = secondTime[0];
      List<AlignmentTrace> traces = new List<AlignmentTrace>();
      // Columns are found by ChannelKey, so native candidate names count as these channels.
      foreach(string name in new[] { "TC.Press", "TPS", "MAF.Hz" }) {
        LogColumn first = primary.Columns.FirstOrDefault(c => string.Equals(ChannelKey(c.Name), name, StringComparison.OrdinalIgnoreCase));
        LogColumn fellow = second.Columns.FirstOrDefault(c => string.Equals(ChannelKey(c.Name), name, StringComparison.OrdinalIgnoreCase));
        if(first != null && fellow != null && HasVariation(first.Values) && HasVariation(fellow.Values))
          traces.Add(new AlignmentTrace { Name = name, First = first.Values, Second = fellow.Values });
      }
      if(traces.Count == 0) throw new InvalidDataException("No shared MAP/RPM peaks or varying TC.Press, TPS or MAF.Hz traces are available for automatic alignment. Raw bytes and constant channels are not used.");
      // The shorter of the two recording durations. Both the overlap requirement and the maxShift
      // > 0 check are based on it.
      double maxShift = Math.Min(firstTime[firstTime.Length - 1] - firstStart, secondTime[secondTime.Length - 1] - secondStart);
      // At least 60% of the shorter log's sample count, and never fewer than 20. For example, 100
      // and 250 samples give ceil(60) = 60.
      int minimumOverlap = Math.Max(20, (int)Math.Ceiling(Math.Min(firstTime.Length, secondTime.Length) * 0.6));
      // A primary sample is skipped when no second-log sample lies within three typical intervals.
      // For example, a 0.1 s median interval gives a 0.3 s tolerance.
      double matchTolerance = TypicalInterval(secondTime) * 3;
      // Index 3000 is a shift of zero, and each index step is 0.01 s.
      double[] scores = new double[6001];
      double best = double.NegativeInfinity;
      int bestIndex = -1;
      for(int candidateIndex = 0; candidateIndex < scores.Length; candidateIndex++) {
        double candidateShift = (candidateIndex - 3000) / 100.0;
        double lower = Math.Max(firstStart + primaryShift, secondStart + candidateShift);
        double upper = Math.Min(firstTime[firstTime.Length - 1] + primaryShift, secondTime[secondTime.Length - 1] + candidateShift);
        double score = 0;
        // The shifted time spans must overlap by at least 60% of maxShift. Otherwise the candidate
        // scores negative infinity without any correlation work.
        bool accepted = upper - lower >= maxShift * 0.6 && maxShift > 0;
        foreach(AlignmentTrace trace in traces) {
          if(!accepted) break;
          int count = 0;
          double firstSum = 0, secondSum = 0, firstSquared = 0, secondSquared = 0, product = 0;
          for(int i = 0; i < firstTime.Length; i++) {
            // Maps the primary sample's shifted time onto the second log's unshifted time axis.
            double other = firstTime[i] + primaryShift - candidateShift;
            if(other < secondTime[0] || other > secondTime[secondTime.Length - 1]) continue;
            int otherIndex = Array.BinarySearch(secondTime, other);
            // Converts a missed BinarySearch into the nearest index, clamped to the last sample.
            // Ties go to the earlier sample.
            if(otherIndex < 0) { otherIndex = ~otherIndex; if(otherIndex == secondTime.Length) otherIndex--; else if(otherIndex > 0 && other - secondTime[otherIndex - 1] <= secondTime[otherIndex] - other) otherIndex--; }
            if(Math.Abs(secondTime[otherIndex] - other) > matchTolerance) continue;
            double x = trace.First[i], y = trace.Second[otherIndex];
            if(double.IsNaN(x) || double.IsNaN(y) || double.IsInfinity(x) || double.IsInfinity(y)) continue;
            count++; firstSum += x; secondSum += y; firstSquared += x * x; secondSquared += y * y; product += x * y;
          }
          // These are sums of squared deviations (the variance multiplied by count), computed from
          // running sums. The scale cancels in the correlation.
          double firstVariance = count == 0 ? 0 : firstSquared - firstSum * firstSum / count;
          double secondVariance = count == 0 ? 0 : secondSquared - secondSum * secondSum / count;
          // A near-constant overlap gives -1, which fails the 0.9 check.
          double correlation = firstVariance > 1e-12 && secondVariance > 1e-12 ? (product - firstSum * secondSum / count) / Math.Sqrt(firstVariance * secondVariance) : -1;
          if(count < minimumOverlap || correlation < 0.9) accepted = false;
          score += correlation;
        }
        scores[candidateIndex] = accepted ? score / traces.Count : double.NegativeInfinity;
        if(scores[candidateIndex] > best) { best = scores[candidateIndex]; bestIndex = candidateIndex; }
      }
      // bestIndex stays -1 when no candidate was accepted.
      if(bestIndex < 0 || best < 0.95) throw new InvalidDataException("Trace-based alignment found no strong match (correlation >=0.95 with at least 60% overlap and 20 samples). Shifts remain unchanged.");
      // 50 index steps equal 0.50 s. Any such shift scoring within 0.002 of the best makes the
      // result ambiguous.
      for(int i = 0; i < scores.Length; i++)
        if(Math.Abs(i - bestIndex) >= 50 && scores[i] >= best - 0.002) throw new InvalidDataException("Trace-based alignment is ambiguous: another shift at least 0.50 seconds away matches almost as well. Shifts remain unchanged; align manually.");
      return new PeakAlignment { SecondShift = (bestIndex - 3000) / 100.0, Description = "Auto alignment estimate: trace correlation using " + string.Join(", ", traces.Select(t => t.Name).ToArray()) + "; score " + best.ToString("0.0000", CultureInfo.InvariantCulture) + "; second shift " + ((bestIndex - 3000) / 100.0).ToString("0.00", CultureInfo.InvariantCulture) + " s. MAP/RPM unavailable; available-channel shapes used instead. Verify visually." };
    }

    /// <summary>
    /// Requires at least 20 finite samples and a range above 1e-9.
    /// </summary>
    private static bool HasVariation(double[] values) {
      double[] finite = values.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray();
      return finite.Length >= 20 && finite.Max() - finite.Min() > 1e-9;
    }

    /// <summary>
    /// Returns the median of the strictly positive gaps, taking the upper middle when the count is
    /// even. It returns 0 when no gap is positive, and then only exact time matches pass the
    /// tolerance.
    /// </summary>
    private static double TypicalInterval(double[] times) {
      double[] intervals = Enumerable.Range(1, times.Length - 1).Select(i => times[i] - times[i - 1]).Where(v => v > 0).OrderBy(v => v).ToArray();
      return intervals.Length == 0 ? 0 : intervals[intervals.Length / 2];
    }

    /// <summary>
    /// The MAP key is the first of the three names present in both logs under an exact,
    /// case-insensitive name. ChannelKey aliases are not used here. Each key yields a correction,
    /// the corrections are averaged into the current second shift, and the result is rounded to
    /// 0.01 s with midpoints rounded away from zero.
    /// </summary>
    internal static PeakAlignment AlignPeaks(LogData primary, LogData second, double primaryShift, double secondShift, double anchor, bool rpmOnly = false) {
      string[] mapKeys = new[] { "MAP(mBar)", "MAP(Conv)", "MAP" };
      string mapKey = mapKeys.FirstOrDefault(name => primary.Columns.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) && second.Columns.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)));
      List<string> keys = new List<string>();
      if(!rpmOnly && mapKey != null) keys.Add(mapKey);
      if(primary.Columns.Any(c => string.Equals(c.Name, "RPM", StringComparison.OrdinalIgnoreCase)) && second.Columns.Any(c => string.Equals(c.Name, "RPM", StringComparison.OrdinalIgnoreCase))) keys.Add("RPM");
      if(keys.Count == 0) throw new InvalidDataException(rpmOnly ? "Auto align requires RPM in both logs. MAP and trace-shape fallback are not used. Manual alignment remains available." : "Auto align needs a matching MAP-pressure or RPM channel shared by both logs. Manual alignment remains available.");
      double[] corrections = new double[keys.Count];
      for(int k = 0; k < keys.Count; k++) {
        // First finds the primary peak nearest the anchor, then searches the second log around the
        // same moment. For example, with a first peak at 12.0, primaryShift 0 and secondShift 1.0,
        // the search is around 13.0. A second peak found at 12.6 gives a correction of -0.6 and a
        // new shift of 0.4.
        double firstPeak = NearestPeak(primary, keys[k], primaryShift, anchor);
        corrections[k] = firstPeak - NearestPeak(second, keys[k], secondShift, firstPeak - primaryShift + secondShift);
      }
      double newSecondShift = Math.Round(secondShift + corrections.Average(), 2, MidpointRounding.AwayFromZero);
      return new PeakAlignment {
        SecondShift = newSecondShift,
        Description = "Auto alignment estimate: " + string.Join(" and ", keys.ToArray()) + " peaks; second shift " + newSecondShift.ToString("0.00", CultureInfo.InvariantCulture) + (corrections.Length == 2 ? " s. Peak correction difference " + Math.Abs(corrections[0] - corrections[1]).ToString("0.00", CultureInfo.InvariantCulture) + " s; averaged without a disagreement cutoff." : " s. Single-channel estimate; no second-channel cross-check.") + " Verify the traces; manual adjustment remains available."
      };
    }

    /// <summary>
    /// Returns the shifted time of the peak nearest the anchor. A peak is a run of equal values at
    /// or above 75% of the finite range, with a lower sample on each side. For example, a range of
    /// 800 to 6800 gives a threshold of 5300. Runs touching either end of the log are skipped, and
    /// a flat top is placed at the midpoint of its run.
    /// </summary>
    private static double NearestPeak(LogData log, string name, double shift, double anchor) {
      double[] times = log.GetAxis(log.SuggestedTimeColumn);
      LogColumn column = log.Columns.First(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
      double[] values = column.Values;
      double[] finite = values.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray();
      if(finite.Length < 3 || finite.Max() <= finite.Min()) throw new InvalidDataException("No usable " + name + " peaks found in " + log.FileName + ".");
      double threshold = finite.Min() + (finite.Max() - finite.Min()) * 0.75;
      double best = double.NaN, bestDistance = double.PositiveInfinity;
      // The loop jumps past each plateau, so every run of equal values is tested once.
      for(int i = 1, plateauEnd = 1; i < values.Length - 1; i = plateauEnd + 1) {
        plateauEnd = i;
        while(plateauEnd + 1 < values.Length && values[plateauEnd + 1] == values[i]) plateauEnd++;
        if(plateauEnd >= values.Length - 1 || !(values[i] >= threshold && values[i] > values[i - 1] && values[plateauEnd] > values[plateauEnd + 1])) continue;
        double candidate = (times[i] + times[plateauEnd]) / 2 + shift;
        if(Math.Abs(candidate - anchor) < bestDistance) { best = candidate; bestDistance = Math.Abs(candidate - anchor); }
      }
      if(double.IsNaN(best)) throw new InvalidDataException("No interior high " + name + " peak found in " + log.FileName + ". Constant readings, missing neighbors and endpoint maxima are not used.");
      return best;
    }

    /// <summary>
    /// The extension check ignores case. Any extension other than .fpdl or .kdlg is read as CSV.
    /// </summary>
    internal static LogData Load(string path) {
      if(string.Equals(Path.GetExtension(path), ".fpdl", StringComparison.OrdinalIgnoreCase)) return HondataLog.Load(path);
      if(string.Equals(Path.GetExtension(path), ".kdlg", StringComparison.OrdinalIgnoreCase)) return NativeLogInspector.LoadTimeline(path);
      return CsvLog.Load(path);
    }
    // Only alias names whose semantics are known. Other names must still match exactly.
    internal static string ChannelKey(string name) {
      // Native candidate names ending in the fixed-point suffix are reduced to the text between
      // the prefix and the suffix. This test runs before the more specific prefixes below. Names
      // that match nothing are returned unchanged.
      if(name.StartsWith("Native candidate: ", StringComparison.Ordinal) && name.EndsWith(NativeLogInspector.FixedPointSuffix, StringComparison.Ordinal))
        return name.Substring("Native candidate: ".Length, name.Length - "Native candidate: ".Length - NativeLogInspector.FixedPointSuffix.Length);
      if(name.StartsWith("Native candidate: TC.Target ", StringComparison.Ordinal)) return "TC.Target";
      if(name == "Native candidate: AIGN [single-log validated]") return "AIGN";
      if(name.StartsWith(NativeLogInspector.TurboPressurePrefix, StringComparison.Ordinal)) return "TC.Press";
      if(name.StartsWith(NativeLogInspector.TpsPrefix, StringComparison.Ordinal)) return "TPS";
      if(name.StartsWith(NativeLogInspector.KnockControlPrefix, StringComparison.Ordinal)) return "KNK.CTRL";
      if(name.StartsWith("Native candidate: MAF frequency (Hz) ", StringComparison.Ordinal)) return "MAF.Hz";
      if(name.StartsWith("Native candidate: Fuel status (code) ", StringComparison.Ordinal)) return "FUEL.STAT";
      if(name.StartsWith("Native candidate: Gear ", StringComparison.Ordinal)) return "GEAR";
      if(name.StartsWith("Native candidate: Battery voltage (V) ", StringComparison.Ordinal)) return "BAT";
      if(name.StartsWith("Native candidate: VTEC (code) ", StringComparison.Ordinal)) return "VTEC";
      if(name.StartsWith("RAW offset 302 ", StringComparison.Ordinal)) return "RAW302";
      if(name.StartsWith("RAW offset 133 ", StringComparison.Ordinal)) return "RAW133";
      if(name.StartsWith("RAW offset 362 ", StringComparison.Ordinal)) return "RAW362";
      if(name.StartsWith("RAW offset 281 ", StringComparison.Ordinal)) return "RAW281";
      return name;
    }

    internal static LogData Combine(LogData primary, LogData second, double primaryShift = 0, double secondShift = 0) {
      if(double.IsNaN(primaryShift) || double.IsInfinity(primaryShift) || double.IsNaN(secondShift) || double.IsInfinity(secondShift)) throw new InvalidDataException("Each log's alignment must be finite.");
      if(primary.SuggestedTimeColumn < 0 || second.SuggestedTimeColumn < 0) throw new InvalidDataException("Both logs need a valid time channel to align their starts. Sample index cannot be compared as elapsed time.");
      // These are new arrays from GetAxis, so adding the shifts below does not change either
      // source log.
      double[][] axes = new[] { primary.GetAxis(primary.SuggestedTimeColumn), second.GetAxis(second.SuggestedTimeColumn) };
      var counts = new SortedDictionary<double, int>();
      foreach(double[] axis in axes) {
        var local = new Dictionary<double, int>();
        // For each time value, counts keeps the largest number of times it occurs in either log.
        // Equal times in the two logs share rows, and duplicates within one log get separate rows.
        // For example, shifted times [0,0,1] and [0,1,1] give {0:2, 1:2}, which is 4 rows.
        for(int i = 0; i < axis.Length; i++) { axis[i] += object.ReferenceEquals(axis, axes[0]) ? primaryShift : secondShift; local.TryGetValue(axis[i], out int count); local[axis[i]] = ++count; counts.TryGetValue(axis[i], out int best); counts[axis[i]] = Math.Max(count, best); }
      }
      int rows = counts.Values.Sum();
      if(rows > 2000000) throw new InvalidDataException("Combined comparison exceeds the two-million-sample limit.");
      double[] time = new double[rows];
      var firstStart = new Dictionary<double, int>();
      int next = 0;
      // SortedDictionary yields the times in ascending order, so the combined time column is
      // non-decreasing. firstStart records the first row of each time.
      foreach(var item in counts) { firstStart.Add(item.Key, next); for(int i = 0; i < item.Value; i++) time[next++] = item.Key; }
      var columns = new List<LogColumn> { new LogColumn { Name = "Elapsed time (s)", Values = time, Minimum = time[0], Maximum = time[rows - 1] } };
      LogData[] sources = { primary, second };
      int firstCount = 0;
      for(int which = 0; which < 2; which++) {
        int[] targets = new int[axes[which].Length];
        var seen = new Dictionary<double, int>();
        // The k-th occurrence of a time goes to firstStart plus k. In the example above, primary
        // rows are [0,1,2] and second rows are [0,2,3]. Targets come out ascending because each
        // axis is non-decreasing.
        for(int i = 0; i < targets.Length; i++) { seen.TryGetValue(axes[which][i], out int ordinal); targets[i] = firstStart[axes[which][i]] + ordinal; seen[axes[which][i]] = ordinal + 1; }
        for(int column = 0; column < sources[which].Columns.Count; column++) {
          if(column == sources[which].SuggestedTimeColumn) continue;
          LogColumn source = sources[which].Columns[column];
          double[] values = Enumerable.Repeat(double.NaN, rows).ToArray();
          // Rows without a sample from this log stay NaN. GetValue fills them at read time.
          for(int i = 0; i < targets.Length; i++) values[targets[i]] = source.Values[i];
          columns.Add(new LogColumn { Name = (which == 0 ? "" : "Second log: ") + source.Name, Values = values, SourceSamples = targets, SampleTimes = time, Minimum = source.Minimum, Maximum = source.Maximum, UseFixedDisplayRange = source.UseFixedDisplayRange, IsKtunerNative = source.IsKtunerNative, IsHondataFpdl = source.IsHondataFpdl, DisplayQualifier = source.DisplayQualifier });
        }
        // Recorded after the primary pass, so it counts the shared time column plus the primary's
        // channels.
        if(which == 0) firstCount = columns.Count;
      }
      var pairs = new List<int[]>();
      // Compares every primary channel with every second-log channel by ChannelKey once the
      // "Second log: " prefix is removed. A column can appear in more than one pair.
      for(int left = 1; left < firstCount; left++)
        for(int right = firstCount; right < columns.Count; right++)
          if(string.Equals(ChannelKey(columns[left].Name), ChannelKey(columns[right].Name.Substring("Second log: ".Length)), StringComparison.OrdinalIgnoreCase))
            pairs.Add(new[] { left, right });
      string[] preferred = { "TC.Press", "TPS", "KNK.CTRL", "MAF.Hz" };
      // OrderBy is stable, so the preferred keys come first in list order, and the remaining pairs
      // keep their original order.
      pairs = pairs.OrderBy(p => { int order = Array.IndexOf(preferred, ChannelKey(columns[p[0]].Name)); return order >= 0 ? order : preferred.Length; }).ToList();
      var warnings = new List<string> { "Recording starts use manual shifts: primary " + primaryShift.ToString("0.00", CultureInfo.InvariantCulture) + " s; second " + secondShift.ToString("0.00", CultureInfo.InvariantCulture) + " s. Original samples and values are preserved without interpolation or resampling. Cursor readings use each channel's nearest original sample; outside its recording, readings are blank.", "Channel pairing uses matching names or known single-log candidate aliases, not inferred units. RAW pairs remain unverified byte comparisons." };
      if(pairs.Count == 0) warnings.Add("No matching channel names found. Select channels for each graph in Overlay before switching to Side by side.");
      warnings.AddRange(primary.Warnings.Select(w => "Primary log: " + w));
      warnings.AddRange(second.Warnings.Select(w => "Second log: " + w));
      // The result uses column 0 as its time column and keeps the primary log's file name and
      // native-timeline flag.
      return new LogData { FileName = primary.FileName, ReferenceFileName = second.FileName, RowCount = rows, SuggestedTimeColumn = 0, IsNativeTimeline = primary.IsNativeTimeline, Columns = columns, Warnings = warnings, PrimaryColumnCount = firstCount, ComparisonPairs = pairs };
    }
  }
}
