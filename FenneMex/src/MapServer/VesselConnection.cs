/*
 * Routes one vessel connection's messages through a collector created on first use. Each completed
 * line is written to the vessel's daily log and handed back as a VesselLogLine.
 */
using FenneMex.Internet;
using FenneMex.MapServer.Messages;
using System;

namespace FenneMex.MapServer
{
  public class VesselConnection : GenericConnection
  {
    public static readonly TimeSpan MAX_SPAN = TimeSpan.FromSeconds(0.3);

    public Vessel SourceVessel;
    public VesselLineCollector LineCollector;

    private VesselLogLine CompleteLineCollectorResultIfAny((DateTime, string) lineCollectorResult)
    {
      if (lineCollectorResult == VesselLineCollector.NULL_RESULT)
        return null;
      try
      {
        // Logging errors are swallowed so the completed line is still returned.
        SourceVessel.Log(lineCollectorResult.Item1, lineCollectorResult.Item2);
      }
      catch (Exception)
      {
        // silently ignore
      }
      return new VesselLogLine() { Name = SourceVessel.Name, Line = lineCollectorResult.Item2 };
    }

    public VesselLogLine ProcessMessage(DateTime utcNow, ToWebUser message)
    {
      if (SourceVessel == null)
        return null;

      if (LineCollector == null)
        LineCollector = new VesselLineCollector(SourceVessel);

      var lineCollectorResult = LineCollector.ProcessMessage(utcNow, message);
      return CompleteLineCollectorResultIfAny(lineCollectorResult);
    }

    public VesselLogLine FetchMessageIfAny(System.DateTime utcNow)
    {
      var lineCollector = LineCollector;
      // A poll before the first message has been processed returns null.
      if (lineCollector == null)
        return null;
      var lineCollectorResult = lineCollector.FetchLineIfAny(utcNow);
      return CompleteLineCollectorResultIfAny(lineCollectorResult);
    }
  }
}
