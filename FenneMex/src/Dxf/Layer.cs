/*
 * Holds a per-layer on/off flag, saved as a text file with one line per layer holding the name, a
 * space and on or off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DxfLayer = netDxf.Tables.Layer;

namespace FenneMex.Dxf
{
    public class Layer
    {
        public String Name { get; set; }
        public Boolean IsEnabled { get; set; }

        /// <summary>
        /// Clears the list, then splits each trimmed line at its last space, so "Road edge off"
        /// gives name "Road edge", disabled, while "Road edge" alone gives name "Road" with state
        /// "edge", enabled. Only 0, off and false (in any case) disable. A line with no space is an
        /// enabled name, and an empty line gives an empty name. Later duplicates of a name,
        /// compared case-sensitively, are dropped.
        /// </summary>
        public static void LoadFile(IList<Layer> layers, String filepath)
        {
            var lines = File.ReadAllLines(filepath);
            layers.Clear();
            foreach (var line in lines)
            {
                String t = line.Trim();
                Int32 idx = t.LastIndexOf(' ');
                Layer l = new Layer();
                if (idx < 0)
                {
                    l.Name = t;
                    l.IsEnabled = true;
                }
                else
                {
                    l.Name = t.Substring(0, idx).TrimEnd();
                    String ds = t.Substring(idx + 1).TrimStart().ToLower();
                    l.IsEnabled = !(ds == "0" || ds == "off" || ds == "false");
                }
                Boolean found = false;
                for (Int32 i = 0; i < layers.Count; ++i)
                    if (layers[i].Name == l.Name)
                    {
                        found = true;
                        break;
                    }
                if (!found)
                    layers.Add(l);
            }

        }

        /// <summary>
        /// Rewrites the file only when its text would change; an unreadable existing file is
        /// treated as empty.
        /// </summary>
        public static void StoreFile(String filepath, IEnumerable<Layer> layers)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var l in layers)
                sb.AppendLine(l.Name + " " + (l.IsEnabled ? "on" : "off"));
            var newContent = sb.ToString();
            var oldContent = "";
            try
            {
                if (File.Exists(filepath))
                    oldContent = File.ReadAllText(filepath);
            }
            catch (Exception)
            {
            }
            if (newContent != oldContent)
                File.WriteAllText(filepath, newContent);
        }

        /// <summary>
        /// Adds each drawing layer missing from the buffer as enabled, matching case-insensitively
        /// and leaving existing flags untouched.
        /// </summary>
        public static void UpdateBuffer(IList<Layer> buffer, IEnumerable<DxfLayer> layers)
        {
            foreach (var layer in layers)
            {
                var l = buffer.FirstOrDefault(_l => String.Equals(_l.Name, layer.Name, StringComparison.OrdinalIgnoreCase));
                if (l == null)
                    buffer.Add(new Layer { Name = layer.Name, IsEnabled = true });
            }
        }
    }
}
