namespace FenneMex.MapServer
{
  /// <summary>
  /// State of a project
  /// </summary>
  public class ProjectStatus
  {
    /// <summary>
    /// Time the message was received
    /// </summary>
    public System.DateTime Timestamp { set; get; }

    /// <summary>
    /// Name of project
    /// </summary>
    public string ProjectName { set; get; }

    /// <summary>
    /// Any message
    /// </summary>
    public string Message { set; get; }

    /// <summary>
    /// Projectstate as received from server
    /// </summary>
    public ProjectState State { set; get; }
  }
}
