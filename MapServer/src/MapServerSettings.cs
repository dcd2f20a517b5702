using System.ComponentModel;
using System.IO;
using Newtonsoft.Json;

namespace MapServer
{
    /// <summary>
    /// The map server's settings file (JSON). Relative paths are relative to the settings file's folder.
    /// </summary>
    public class MapServerSettings
    {
        /// <summary>
        /// Holds Vessels/&lt;name&gt;/vessel.ini and Projects/&lt;name&gt;/project.ini.
        /// </summary>
        [DefaultValue("work")]
        public string WorkDirectory { get; set; }

        /// <summary>
        /// The TCP and UDP port the vessels send their NMEA lines to.
        /// </summary>
        [DefaultValue(10110)]
        public int VesselPort { get; set; }

        /// <summary>
        /// The port the web users connect to over WebSocket.
        /// </summary>
        [DefaultValue(10111)]
        public int WebUserPort { get; set; }

        [DefaultValue("map")]
        public string MapDirectory { get; set; }

        [DefaultValue("")]
        public string PyPyDirectory { get; set; }

        /// <summary>
        /// The front-end web server's upload script; when set, tiles and vessel logs go there
        /// instead of MapDirectory, with FrontendUser and FrontendPassword as Basic authentication.
        /// </summary>
        public string FrontendUploadUrl { get; set; }

        public string FrontendUser { get; set; }

        public string FrontendPassword { get; set; }

        /// <summary>
        /// Time between two scans of the projects for changed sources.
        /// </summary>
        [DefaultValue(60.0)]
        public double ExportIntervalSeconds { get; set; }

        public static MapServerSettings Load(string filepath)
        {
            return JsonConvert.DeserializeObject<MapServerSettings>(File.ReadAllText(filepath), FenneMex.Json.U.Settings)
                ?? throw new InvalidDataException("the file is empty");
        }
    }
}
