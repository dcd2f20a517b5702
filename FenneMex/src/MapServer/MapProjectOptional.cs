/*
 * Plain data holder that pairs a MapProject with a name and a display name.
 */
using System.ComponentModel;

namespace FenneMex.MapServer
{
  public class MapProjectOptional
  {
    public string Name { set; get; }
    public string DisplayName { set; get; }
    public MapProject Project { set; get; }
  }
	// Class MapProjectOptional
} // Namespace FenneMex.MapServer
