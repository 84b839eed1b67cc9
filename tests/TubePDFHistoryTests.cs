/*
 * Records a short roll in PdfRollDefectHistory through RecordRoll and checks what is read back
 * from it: counters, disabled intervals, image flags, a copy that outlives Clear, a chart, a
 * complete report and the remote stream. The PDFs are opened again with PdfSharp, and their
 * content operators are counted: c for curves, l for lines and Tj for text. Each test records its
 * own roll, so no history is shared between tests.
 */
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using TubeContracts.Structs;
using TubePDFHistory;
using TubeRollHistory;
using Xunit;

namespace Tests
{
  public class TubePDFHistoryTests
  {
    private static LANEstruc[] Lanes(params bool[] enabled)
    {
      return enabled.Select(e => new LANEstruc { enabled = e }).ToArray();
    }

    // Three lanes, two labels per lane and repeat, inspection-off labels count as bad:
    // repeat 0 has a defect on lane 1 and lane 2 disabled, repeat 1 is good, repeat 2 passes
    // with the inspection off, repeat 3 while the stepper motor runs.
    private static PdfRollDefectHistory RecordRoll(int measurementZones = 0)
    {
      // The fourth argument is the repeat limit of five that the counter test runs into.
      var history = new PdfRollDefectHistory(10, 2, 3, 5, measurementZones);
      var laneResults = new uint[3];
      var laneMasks = new uint[3];
      var lineDefects = new bool[2];
      var results = new int[2, 4];
      results[0, 2] = 1;
      LANEstruc[] lanes = Lanes(true, true, false);
      // SetResults returns true when it finds a defect; the all-zero results of the next repeat
      // return false.
      Assert.True(history.SetResults(results, lanes.Select(l => l.enabled), 2, 3, laneResults, laneMasks, lineDefects, false, true, true));
      Assert.Equal(new[] { true, false }, lineDefects);
      Assert.Equal(new uint[] { 0, 1, 0 }, laneResults);
      if (measurementZones > 0)
        history.SetMeasurementDefect(1, 0.5, 3);
      Assert.True(history.IncrementRepeatAndLabelCounters(2, 3, lanes, true));

      LANEstruc[] allLanes = Lanes(true, true, true);
      Assert.False(history.SetResults(new int[2, 4], allLanes.Select(l => l.enabled), 2, 3, laneResults, laneMasks, new bool[2], false, true, true));
      Assert.True(history.IncrementRepeatAndLabelCounters(2, 3, allLanes, true));

      // The false argument makes this repeat the one that passes with inspection off.
      Assert.True(history.IncrementRepeatAndLabelCounters(2, 3, allLanes, false));

      history.FillNoInspectionResults(lanes.Select(l => l.enabled), 2, 3, laneResults, laneMasks, true);
      Assert.True(history.IncrementRepeatAndLabelCounters(2, 3, lanes, true));
      return history;
    }

    [Fact]
    public void RecordedRollGivesCountersAndIntervals()
    {
      PdfRollDefectHistory history = RecordRoll();

      // Four repeats of two label lines give 8 label lines, and with three lanes 24 labels.
      Assert.Equal(4, history.RepeatCounterTotal);
      Assert.Equal(24, history.LabelCounterTotal);
      Assert.Equal(8, history.LabelLineCounter);
      // Labels: one defect and two of the disabled lane, plus six of the repeat with inspection off.
      Assert.Equal(3, history.GetDefectiveLabelCounterTotal(false));
      // Counting inspection-off labels as bad gives 3 + 6 = 9 bad labels, which leaves 24 - 9 = 15
      // good ones.
      Assert.Equal(15, history.GetGoodLabelCounterTotal(true));
      // Repeat 0 counts once although it has a defect and a disabled lane.
      Assert.Equal(1, history.GetDefectiveRepeatCounterTotal(false));
      // Only repeats 1 and 3 are good when inspection-off repeats count as bad.
      Assert.Equal(2, history.GetGoodRepeatCounterTotal(true));
      Assert.Equal(8, history.GetLabelCounterOfLane(1));
      // Lane 0 has the two labels of the inspection-off repeat, and lane 1 has those two plus its
      // defect.
      Assert.Equal(new[] { 2, 3, 4 }, Enumerable.Range(0, 3).Select(lane => history.GetDefectiveLabelCounterOfLane(lane, true)));
      Assert.Equal(new[] { 0, 1, 0 }, Enumerable.Range(0, 3).Select(lane => history.GetDefectiveLabelCounterOfLane(lane)));
      Assert.Equal(6, history.GetGoodLabelCounterOfLane(0, true));

      nqRollInterval off = Assert.Single(history.GetInspectionDisabledIntervals());
      Assert.Equal((4, 7, 4), (off.Start, off.Stop, off.Length));
      nqRollInterval laneOff = Assert.Single(history.GetLaneDisabledIntervals(2));
      Assert.Equal((0, 1), (laneOff.Start, laneOff.Stop));
      Assert.Empty(history.GetLaneDisabledIntervals(0));
      Assert.Equal(2u, history.GetImageDefects(0));
      // The top bit is set for an image taken with inspection off.
      Assert.True(history.GetImageInspectionOff(2) >= 0x80000000);

      // The fifth repeat would reach the repeat limit of five.
      Assert.False(history.IncrementRepeatAndLabelCounters(2, 3, Lanes(true, true, true), true));
      Assert.Equal(4, history.RepeatCounterTotal);
    }

    [Fact]
    public void CopySurvivesClearOfTheActiveHistory()
    {
      PdfRollDefectHistory active = RecordRoll(2);
      var copy = new PdfRollDefectHistory(10, 2, 3, 5, 2);
      copy.CopyFrom(active);
      active.Clear();

      Assert.Equal(0, active.RepeatCounterTotal);
      Assert.Equal(0, active.GetDefectiveLabelCounterTotal(true));
      // Clear also resets measurement results to 0.0.
      Assert.Equal(0.0, active.GetMeasurementDefects(0)[1].Result);
      Assert.Empty(active.GetInspectionDisabledIntervals());

      Assert.Equal(4, copy.RepeatCounterTotal);
      // The 3 defective labels plus the 6 inspection-off labels.
      Assert.Equal(9, copy.GetDefectiveLabelCounterTotal(true));
      Assert.Equal(4, copy.GetDefectiveLabelCounterOfLane(2, true));
      Assert.Equal((0.5, 3), (copy.GetMeasurementDefects(0)[1].Result, copy.GetMeasurementDefects(0)[1].ErrorCode));
      Assert.Equal(2u, copy.GetImageDefects(0));
      Assert.Single(copy.GetInspectionDisabledIntervals());
    }

    [Fact]
    public void ChartIsDrawnIntoASavedPdf()
    {
      PdfRollDefectHistory history = RecordRoll();
      // A fixed name, so each run overwrites the previous file.
      string path = Path.Combine(Path.GetTempPath(), "TubePDFHistoryChart.pdf");
      using (var document = new PdfDocument())
      {
        var page = new Nyquist.Pdf.PdfPage(document);
        // The constructor draws into the page by itself; the chart object is not kept.
        new PdfRollDefectHistoryChart(page, 50, 80, 300, 400, 3, history);
        page.DrawContent();
        document.Save(path);
      }

      using (PdfDocument read = PdfReader.Open(path, PdfDocumentOpenMode.Import))
      {
        Assert.Equal(1, read.PageCount);
        PdfSharp.Pdf.PdfPage page = read.Pages[0];
        var operators = ContentReader.ReadContent(page).OfType<COperator>().Select(op => op.OpCode.Name).ToList();
        // One round defect symbol (four curves), the hatch lines of the inspection-off band and
        // the disabled lane, and the lane numbers.
        Assert.Equal(4, operators.Count(op => op == "c"));
        Assert.True(operators.Count(op => op == "l") > 10);
        Assert.Equal(3, operators.Count(op => op == "Tj"));
      }
    }

    [Fact]
    public void ReportCreatorWritesThePdfOfARollWithItsText()
    {
      // The slash in the job name becomes an underscore in the file name, while the page text
      // keeps it.
      string path = nqPdfReportCreator.CreatePdfReport(RecordRoll(), "Job/A", "7", PdfTextLanguage.English);
      try
      {
        Assert.Contains("Job_A_7", path);
        using (PdfDocument read = PdfReader.Open(path, PdfDocumentOpenMode.Import))
        {
          var operators = ContentReader.ReadContent(Assert.Single(read.Pages.Cast<PdfSharp.Pdf.PdfPage>())).OfType<COperator>().ToList();
          var texts = operators.Where(op => op.OpCode.Name == "Tj").Select(op => op.Operands[0]).OfType<CString>().Select(text => text.Value).ToList();
          Assert.Contains("Job: Job/A", texts);
          Assert.Contains("Roll: 7", texts);
          Assert.Contains("Total repeats: 4", texts);
          Assert.Contains("Defective labels: 3", texts);
          // The chart: the defect symbol of lane 2 (four curves), its lane's one defective label over the lane numbers.
          Assert.Equal(4, operators.Count(op => op.OpCode.Name == "c"));
          // The lane numbers are the last texts drawn.
          Assert.Equal(new[] { "0", "1", "0" }, texts.Skip(texts.Count - 3));
        }
      }
      finally
      {
        File.Delete(path);
      }
    }

    [Fact]
    public void RemoteStreamHoldsTheWholeHistory()
    {
      PdfRollDefectHistory history = RecordRoll();
      using (var reader = new BinaryReader(history.GetRemoteStreamOfAllData()))
      {
        // Repeats: total, defective, inspection off; label lines; labels: total, defective, inspection off.
        Assert.Equal(new[] { 4, 1, 1, 8, 24, 3, 6 }, Enumerable.Range(0, 7).Select(i => reader.ReadInt32()));
        Assert.Equal(3, reader.ReadInt32());
        // Three values per lane, in the same order as the label counters above: labels, defective
        // labels and inspection-off labels.
        Assert.Equal(new[] { 8, 0, 2, 8, 1, 2, 8, 0, 4 }, Enumerable.Range(0, 9).Select(i => reader.ReadInt32()));
        Assert.Equal(8, reader.ReadInt32());
        Assert.Equal(2u, reader.ReadUInt32());
        Assert.Equal(0x80000004u, reader.ReadUInt32());
        Assert.Equal(new[] { (int)nqRollDefectTypes.NoDefect, (int)nqRollDefectTypes.Defect, (int)nqRollDefectTypes.LaneDisabled },
          Enumerable.Range(0, 3).Select(i => reader.ReadInt32()));
        // Skips 35 Int32 values, 140 bytes, that this test does not check.
        reader.BaseStream.Seek(7 * 5 * 4, SeekOrigin.Current);
        Assert.Equal(0, reader.ReadInt32());
        Assert.Equal(0, reader.ReadInt32());
        // The stream must end exactly after the two last zeros.
        Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);
      }
    }
  }
}
