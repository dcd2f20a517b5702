namespace FenneMex.MapServer
{
  /// <summary>
  /// Stage of a project's export: START when it begins, RUNNING while it works, then SUCCESS or ERROR.
  /// </summary>
  public enum ProjectState
  {
    START,
    RUNNING,
    SUCCESS,
    ERROR,
  }
}
