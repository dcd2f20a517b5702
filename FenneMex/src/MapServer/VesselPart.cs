/*
 * Persisted settings of one vessel part; its Name becomes a log column header and is matched
 * against incoming part headings.
 */
using Newtonsoft.Json;
using FenneMex.MapServer.Messages;
using System.ComponentModel;
namespace FenneMex.MapServer
{
  [JsonObject(MemberSerialization.OptIn)]
  public class VesselPart : PropertyChangedNotifier
  {
    /// <summary>
    /// Unlike the other two properties, Name raises no change notification.
    /// </summary>
    [DefaultValue("Vessel")]
    [JsonProperty()]
    public string Name { get; set; }

    [DefaultValue("")]
    [JsonProperty()]
    public string DrawingFilePath
    {
      get { return _DrawingFilePath; }
      set { this.SetPropertyAndNotifyIfNeeded(ref _DrawingFilePath, value); }
    }
    string _DrawingFilePath;

    [DefaultValue("")]
    [JsonProperty()]
    public string HeadingSentence
    {
      get { return _HeadingSentence; }
      set { this.SetPropertyAndNotifyIfNeeded(ref _HeadingSentence, value); }
    }
    string _HeadingSentence;
  }
}
