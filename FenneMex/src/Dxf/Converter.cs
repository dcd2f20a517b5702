/*
 * Turns a netDxf drawing into GeoJSON features or SVG elements, skipping entities whose layer is
 * switched off. ToGeoJson walks arcs, circles, lines, lightweight polylines and texts, then layout
 * attribute definitions, numbering features from 1 in that order. Each feature's properties come
 * from PropertiesFactory plus stroke fields, and every coordinate passes through the caller's
 * converter before becoming a GeoJSON.Net Position. The stream and file overloads build that
 * collection and serialize it with one shared indented JsonSerializer. ToSvgElement writes images
 * or DTM renderings first, then lines and polylines grouped by consecutive layer through
 * GroupCache, then texts; GetBoundsDxf gives the extent of lines, polyline vertices and images.
 */
using System;
using System.Collections.Generic;
using FenneMex.SvgWriter;
using netDxf;
using static System.FormattableString;
using System.Windows;
using System.Linq;
using System.Drawing;
using System.IO;
using System.Collections;
using Image = netDxf.Entities.Image;
using DxfLayer = netDxf.Tables.Layer;
using Point = System.Windows.Point;
using Path = FenneMex.SvgWriter.Path;
using System.Globalization;
using Newtonsoft.Json;
using GeoJSON.Net.Feature;
using GeoJSON.Net.Geometry;
using Dtm = FenneMex.Dtm;
using FenneMex.Dtm;
using Svg = FenneMex.SvgWriter;

namespace FenneMex.Dxf
{
    public class ConversionResult
    {
        public Double ConversionTimeSec { get; set; }

        public System.Collections.ObjectModel.ObservableCollection<Layer> Layers { get; set; }

        /// <summary>
        /// A null list, or a layer name that is not in it, counts as enabled; names match
        /// case-insensitively and the first match decides.
        /// </summary>
        public Boolean IsLayerEnabled(String layer)
        {
            if (Layers == null)
                return true;
            var l = Layers.FirstOrDefault(_l => String.Equals(_l.Name, layer, StringComparison.OrdinalIgnoreCase));
            if (l == null)
                return true;
            return l.IsEnabled;
        }
    }

    public static class Converter
    {
        /// <summary>
        /// Shared by both ToGeoJson writer overloads, producing indented JSON.
        /// </summary>
        static readonly JsonSerializer jsonSerializer = new JsonSerializer
        {
            Formatting = Formatting.Indented
        };

        /// <summary>
        /// Keys written into each GeoJSON feature's properties dictionary.
        /// </summary>
        const String PROPERTYNAME_STROKE = "stroke";
        const String PROPERTYNAME_STROKE_WIDTH = "strokeWidth";

        const String PROPERTYNAME_PROJECT_NAME = "project";
        const String PROPERTYNAME_FILE_NAME = "file";
        const String PROPERTYNAME_FILE_MODIFIED = "modified";
        const String PROPERTYNAME_LAYER = "layer";
        const String PROPERTYNAME_TEXT = "text";
        const String PROPERTYNAME_HEIGHT = "height";
        const String PROPERTYNAME_ROTATION = "rotation";


        /// <summary>
        /// Returns false and writes nothing for ByLayer, ByBlock, Default or any non-positive
        /// value, so the caller can choose its own width; GroupCache then falls back to 0.1.
        /// </summary>
        private static Boolean SetStrokeWidthIfPossible(this ChildElement element, Lineweight lw)
        {
            Int32 i = (Int32)lw;
            if (lw == Lineweight.ByLayer ||
                lw == Lineweight.ByBlock ||
                lw == Lineweight.Default ||
                i <= 0)
                return false;

            // The lineweight is in hundredths of a millimetre, so 25 becomes "0.25".
            Double v = 0.01 * i;
            element.AddAttribute("stroke-width", v.ToString("F2", CultureInfo.InvariantCulture));
            return true;
        }

        private static void AddLinePoint(this Path path, Vector3 v)
        {
            path.AddLinePoint(new Point(v.X, v.Y));
        }
        private static void AddLinePoint(this Path path, Vector2 v)
        {
            path.AddLinePoint(new Point(v.X, v.Y));
        }

        /// <summary>
        /// Takes the Rect by ref because it is a struct; without ref the union would be applied to
        /// a copy and lost.
        /// </summary>
        private static void Union(this ref Rect rect, Vector3 v)
        {
            rect.Union(new Point(v.X, v.Y));
        }
        /// <summary>
        /// Uses the insertion point as the corner and Width and Height as the size; rotation is not
        /// applied.
        /// </summary>
        private static Rect ToRect(this Image img)
        {
            return new Rect(img.Position.X, img.Position.Y, img.Width, img.Height);
        }

        /// <summary>
        /// Only lines, lightweight polyline vertices and images count; arcs, circles and texts do
        /// not. Each point is a zero-size Rect, so a single line from (0,0) to (10,5) gives X 0, Y
        /// 0, width 10, height 5. With none of these entities the result stays Rect.Empty.
        /// </summary>
        internal static Rect GetBoundsDxf(DxfDocument doc)
        {
            Rect r = Rect.Empty;
            // Mono's Rect.Union with Rect.Empty gives NaN sizes, so the first point or image starts the bounds.
            void Union(Rect b) => r = r.IsEmpty ? b : Rect.Union(r, b);

            foreach (var line in doc.Lines)
            {
                Union(new Rect(line.StartPoint.X, line.StartPoint.Y, 0, 0));
                Union(new Rect(line.EndPoint.X, line.EndPoint.Y, 0, 0));
            }

            foreach (var pl in doc.LwPolylines)
                foreach (var vertex in pl.Vertexes)
                    Union(new Rect(vertex.Position.X, vertex.Position.Y, 0, 0));

            foreach (var img in doc.Images)
                Union(img.ToRect());

            return r;
        }

        /// <summary>
        /// Same rule as ConversionResult.IsLayerEnabled: a null list or an unknown name means
        /// enabled, compared case-insensitively. ToSvgElement relies on this to accept a null layer
        /// list.
        /// </summary>
        private static Boolean IsLayerEnabled(this IEnumerable<Layer> Layers, String name)
        {
            if (Layers == null)
                return true;
            var l = Layers.FirstOrDefault(_l => String.Equals(_l.Name, name, StringComparison.OrdinalIgnoreCase));
            if (l == null)
                return true;
            return l.IsEnabled;
        }

        /// <summary>
        /// Hands out one SVG group per run of consecutive entities on the same layer, so the
        /// layer's stroke and width are set once on the group. Only the last group is remembered,
        /// so entities on layers A, B, A produce three groups. Layer names are compared
        /// case-sensitively here.
        /// </summary>
        internal class GroupCache
        {
            private readonly ChildElement _Writer;
            private Group _Group;
            private DxfLayer _Layer;
            private ConversionOptions _Options;

            public GroupCache(ChildElement writer, ConversionOptions options)
            {
                _Writer = writer;
                _Options = options;
            }

            /// <summary>
            /// A new group gets the layer color as stroke (honouring the background-black option),
            /// the layer lineweight or a 0.1 fallback as stroke-width, and fill none.
            /// </summary>
            public Group CreateByLayerIfNeeded(DxfLayer layer)
            {
                if (_Group != null && _Layer != null && _Layer.Name == layer.Name)
                    return _Group;

                var g = _Writer.CreateGroup();
                g.SetStrokeIfPossible(layer.Color, (_Options & ConversionOptions.BACKGROUND_BLACK) != 0);
                if (!g.SetStrokeWidthIfPossible(layer.Lineweight))
                    g.AddAttribute("stroke-width", "0.1");
                g.AddAttribute("fill", "none");
                _Group = g;
                _Layer = layer;
                return _Group;
            }
        }

        /// <summary>
        /// Builds the common properties of each GeoJSON feature from values read once at
        /// construction.
        /// </summary>
        class PropertiesFactory
        {
            public readonly String FileName;
            public readonly String FileModified;
            public readonly String ProjectName;

            public PropertiesFactory(String filepath, String projectName)
            {
                FileName = System.IO.Path.GetFileName(filepath);
                ProjectName = projectName;
                String fileModified = null;
                // The modification time is formatted with the current culture's general pattern; a
                // missing file or any exception leaves it null, and Create then omits the modified
                // key.
                try
                {
                    if (File.Exists(filepath))
                        fileModified = File.GetLastWriteTime(filepath).ToString("G");
                }
                catch (Exception)
                {
                }
                FileModified = fileModified;
            }

            /// <summary>
            /// Returns a fresh dictionary on each call, so callers can add stroke or text keys
            /// without affecting other features.
            /// </summary>
            public Dictionary<String, Object> Create(String layerName)
            {
                var prop = new Dictionary<String, Object>
                {
                    [PROPERTYNAME_FILE_NAME] = FileName,
                    [PROPERTYNAME_PROJECT_NAME] = ProjectName,
                    [PROPERTYNAME_LAYER] = layerName
                };
                if (!String.IsNullOrWhiteSpace(FileModified))
                    prop[PROPERTYNAME_FILE_MODIFIED] = FileModified;
                return prop;
            }
        }

        private static readonly Func<Point, Point> NullCoordinateConverter = xy => xy;

        /// <summary>
        /// ByLayer and ByBlock colors add no stroke key. True colors and every index except 7 are
        /// packed as a 0xRRGGBB integer with no alpha, so R 255, G 128, B 0 gives 16744448; index 7
        /// is written as 0. Uses Add, so the dictionary must not already hold a stroke key.
        /// </summary>
        private static void SetStrokeIfPossible(Dictionary<String, Object> properties, AciColor c)
        {
            if (c.IsByLayer || c.IsByBlock)
                return;
            if (c.UseTrueColor || c.Index != 7)
            {
                var argb = (c.R << 16) | (c.G << 8) | c.B;
                properties.Add(PROPERTYNAME_STROKE, argb);
            }
            else
                // white color
                properties.Add(PROPERTYNAME_STROKE, 0);
        }

        /// <summary>
        /// Thickness below 1 is raised to 1: 0 becomes 1, while 2.5 stays 2.5.
        /// </summary>
        private static void SetStrokeWidth(Dictionary<String, Object> properties, Double thickness)
        {
            var width = Math.Max(1, thickness);
            properties.Add(PROPERTYNAME_STROKE_WIDTH, width);
        }

        /// <summary>
        /// Runs the XY through the converter and passes Y first, which GeoJSON.Net's Position takes
        /// as latitude, then X as longitude; Z is dropped.
        /// </summary>
        private static Position ToPosition(this Vector3 pt, Func<Point, Point> coordinateConverter)
        {
            Point physical = coordinateConverter(new Point(pt.X, pt.Y));
            return new Position(physical.Y, physical.X);
        }

        private static Position ToPosition(this Vector2 pt, Func<Point, Point> coordinateConverter)
        {
            Point physical = coordinateConverter(new Point(pt.X, pt.Y));
            return new Position(physical.Y, physical.X);
        }

        /// <summary>
        /// Emits a GeoJSON point with the text, its rotation and ten times the given height; the
        /// layout caller halves the height first, so layout tags end up at five times theirs.
        /// </summary>
        private static void AddText(this List<Feature> features, PropertiesFactory propertiesFactory, String layerName, String text, double height, double rotation, Position point, string id)
        {
            var prop = propertiesFactory.Create(layerName);
            prop[PROPERTYNAME_TEXT] = text;
            prop[PROPERTYNAME_HEIGHT] = (10 * height);
            prop[PROPERTYNAME_ROTATION] = rotation;
            features.Add(new Feature(new GeoJSON.Net.Geometry.Point(point), prop, id));
        }

        /// <summary>
        /// Samples an arc as a polyline in steps of at most 20 degrees, including both end points.
        /// The end angle is moved forward by 360 until it is not below the start, so 350 to 10
        /// becomes 350 to 370: delta 20, one step, two points. A full circle from 0 to 360 gives 18
        /// steps and 19 points, the last repeating the first. Points are produced lazily, calling
        /// the converter as the sequence is enumerated.
        /// </summary>
        private static IEnumerable<IPosition> CreateArcPoints(
            Vector3 pos,
            Double radius,
            Double startAngleDeg,
            Double endAngleDeg,
            Func<Point, Point> coordinateConverter)
        {
            while (endAngleDeg < startAngleDeg)
                endAngleDeg += 360.0;

            Double delta = endAngleDeg - startAngleDeg;
            Int32 max_step = (Int32)Math.Ceiling(delta / 20.0);
            Double step = delta / max_step;

            for (Int32 i = 0; i <= max_step; ++i)
            {
                Double rad = (i * step + startAngleDeg) * (Math.PI / 180.0);
                Point xy = new Point(pos.X + radius * Math.Cos(rad), pos.Y + radius * Math.Sin(rad));
                Point physical = coordinateConverter(xy);
                yield return new Position(physical.Y, physical.X);
            }

        }

        /// <summary>
        /// Entity types are visited in a fixed order, and that order decides the ids: a counter
        /// starting at 1 and growing by one per feature, written as an invariant string. A null
        /// enabledLayers includes every layer; layout attribute definitions are not filtered by it.
        /// </summary>
        public static FeatureCollection ToGeoJson(
            this DxfDocument dxf,
            String filepath, String projectName,
            List<Layer> enabledLayers,
            Func<Point, Point> coordinateConverter)
        {
            var propertiesFactory = new PropertiesFactory(filepath, projectName);

            UInt32 featureId = 1;
            var features = new List<Feature>();

            foreach (var arc in dxf.Arcs)
            {
                if (enabledLayers != null)
                    if (!enabledLayers.IsLayerEnabled(arc.Layer.Name))
                        continue;
                // Arcs whose start and end angles lie within 0.001 degree are skipped, since
                // CreateArcPoints would otherwise divide a zero sweep by zero steps.
                if (Math.Abs(arc.StartAngle - arc.EndAngle) < 0.001)
                    continue;
                var prop = propertiesFactory.Create(arc.Layer.Name);
                SetStrokeIfPossible(prop, arc.Color);
                SetStrokeWidth(prop, arc.Thickness);
                var f = new Feature(
                    new LineString(CreateArcPoints(arc.Center, arc.Radius, arc.StartAngle, arc.EndAngle, coordinateConverter)),
                    prop,
                    featureId.ToString(CultureInfo.InvariantCulture));
                features.Add(f);
                featureId += 1;
            }

            foreach (var circle in dxf.Circles)
            {
                if (enabledLayers != null)
                    if (!enabledLayers.IsLayerEnabled(circle.Layer.Name))
                        continue;
                var prop = propertiesFactory.Create(circle.Layer.Name);
                SetStrokeIfPossible(prop, circle.Color);
                SetStrokeWidth(prop, circle.Thickness);
                var f = new Feature(
                    new LineString(CreateArcPoints(circle.Center, circle.Radius, 0, 360, coordinateConverter)),
                    prop,
                    featureId.ToString(CultureInfo.InvariantCulture));
                features.Add(f);
                featureId += 1;
            }

            foreach (var line in dxf.Lines)
            {
                if (enabledLayers != null)
                    if (!enabledLayers.IsLayerEnabled(line.Layer.Name))
                        continue;
                // Lines are converted inline with the same Y-first Position order that ToPosition
                // uses.
                Point start = coordinateConverter(line.StartPoint.ToPoint());
                Point end = coordinateConverter(line.EndPoint.ToPoint());

                Position from = new Position(start.Y, start.X);
                Position to = new Position(end.Y, end.X);
                var lineProperty = propertiesFactory.Create(line.Layer.Name);
                SetStrokeIfPossible(lineProperty, line.Color);
                SetStrokeWidth(lineProperty, line.Thickness);
                features.Add(new Feature(
                    new LineString(new[] { from, to }),
                    lineProperty,
                    featureId.ToString(CultureInfo.InvariantCulture)));
                featureId += 1;
            }

            foreach (var polyline in dxf.LwPolylines)
            {
                if (enabledLayers != null)
                    if (!enabledLayers.IsLayerEnabled(polyline.Layer.Name))
                        continue;
                var prop = propertiesFactory.Create(polyline.Layer.Name);
                SetStrokeIfPossible(prop, polyline.Color);
                SetStrokeWidth(prop, polyline.Thickness);
                var f = new Feature(
                    new LineString(polyline.Vertexes.Select(v => ToPosition(v.Position, coordinateConverter))),
                    prop,
                    featureId.ToString(CultureInfo.InvariantCulture)
                        );
                features.Add(f);
                featureId += 1;
            }

            foreach (var t in dxf.Texts)
            {
                if (enabledLayers != null)
                    if (!enabledLayers.IsLayerEnabled(t.Layer.Name))
                        continue;
                features.AddText(propertiesFactory, t.Layer.Name, t.Value, t.Height, t.Rotation, t.Position.ToPosition(coordinateConverter), featureId.ToString(CultureInfo.InvariantCulture));
                featureId += 1;
            }

            // convert DXF Layout text entities to GeoJSON
            foreach (var layout in dxf.Layouts)
            {
                // Layouts with no associated block are skipped; each attribute definition becomes
                // a text feature on a pseudo-layer named LAYOUT. plus the layout name, with its
                // tag as the text.
                var block = layout.AssociatedBlock;
                if (block == null)
                    continue;
                foreach (var kvp in block.AttributeDefinitions)
                {
                    var t = kvp.Value;
                    features.AddText(propertiesFactory, Invariant($"LAYOUT.{layout.Name}"), t.Tag, 0.5 * t.Height, t.Rotation, t.Position.ToPosition(coordinateConverter), featureId.ToString(CultureInfo.InvariantCulture));
                    featureId += 1;
                }
            }

            return new FeatureCollection(features);

        }

        /// <summary>
        /// Disposing the JsonTextWriter also closes the passed TextWriter, because Newtonsoft's
        /// CloseOutput defaults to true, so the caller cannot write to it afterwards.
        /// </summary>
        public static void ToGeoJson(this DxfDocument dxf, String filepath, String projectName, List<Layer> enabledLayers, Func<Point, Point> coordinateConverter, TextWriter stream)
        {
            var collection = dxf.ToGeoJson(filepath, projectName, enabledLayers, coordinateConverter);
            using (var writer = new JsonTextWriter(stream))
            {
                jsonSerializer.Serialize(writer, collection);
            }
        }

        /// <summary>
        /// The StreamWriter creates or overwrites geojsonFilepath and is disposed once
        /// serialization ends.
        /// </summary>
        public static void ToGeoJson(this DxfDocument doc, String filepath, String projectName, List<Layer> enabledLayers, Func<Point, Point> coordinateConverter, String geojsonFilepath)
        {
            using (var sw = new StreamWriter(geojsonFilepath))
            {
                doc.ToGeoJson(filepath, projectName, enabledLayers, coordinateConverter, sw);
            }
        }

        /// <summary>
        /// Writes into svg in three passes: images, then lines and polylines, then texts. A null
        /// layers list enables everything.
        /// </summary>
        internal static void ToSvgElement(Action<String, String> Log, ChildElement svg, DxfDocument dxf, String dxf_directory, IEnumerable<Layer> layers, ColorTable colorTable, ConversionOptions options)
        {
            Boolean backgroundBlack = (options & ConversionOptions.BACKGROUND_BLACK) != 0;

            foreach (var img in dxf.Images)
            {
                if (!layers.IsLayerEnabled(img.Layer.Name))
                    continue;

                // The image is looked up by file name in the DXF's directory first, falling back
                // to the path stored in the drawing.
                var im_file = System.IO.Path.GetFileName(img.Definition.File);
                var full_file = System.IO.Path.Combine(dxf_directory, im_file);
                var image_file = File.Exists(full_file) ? full_file : img.Definition.File;

                // A .dtm file with the image's base name in the DXF directory takes priority and
                // is rendered instead of the image; a supplied colorTable replaces the DTM's own.
                var dtm_file = System.IO.Path.Combine(dxf_directory, System.IO.Path.ChangeExtension(im_file, ".dtm"));
                if (File.Exists(dtm_file))
                {
                    Log("DTM", "Reading " + dtm_file);
                    var dtm = FenneMex.Dtm.Document.Load(dtm_file);
                    if (colorTable != null)
                        dtm.ColorTable = colorTable;
                    var g = svg.CreateGroup();
                    dtm.ExportSvg(g, Dtm.Document.ExportOption.NONE);
                }
                else if (File.Exists(image_file))
                {
                    Log("Image", "Reading " + image_file);
                    using (var oldimg = System.Drawing.Image.FromFile(image_file))
                    {
                        // Rotate180FlipX amounts to a vertical mirror of the bitmap; the Bitmap
                        // cast requires a raster file.
                        oldimg.RotateFlip(RotateFlipType.Rotate180FlipX);
                        var imgdata = (Bitmap)oldimg;

                        // The image is placed at the rectangle from ToRect and embedded as PNG.
                        svg.CreateGroup()
                        .CreateImage(img.ToRect(), imgdata, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                else
                    Log("Image", "File not found: " + img.Definition.File);
            }

            // The per-path stroke and width set below are added on top of the group's layer
            // defaults.
            GroupCache gc = new GroupCache(svg, options);
            foreach (var line in dxf.Lines)
            {
                if (layers.IsLayerEnabled(line.Layer.Name))
                {
                    Path p = gc.CreateByLayerIfNeeded(line.Layer).CreatePath();
                    p.SetStrokeIfPossible(line.Color, backgroundBlack);
                    p.SetStrokeWidth(line.Thickness);
                    p.AddLinePoint(line.StartPoint);
                    p.AddLinePoint(line.EndPoint);
                }
            }

            // A fresh cache means polylines never reuse a line group, even when they share a
            // layer.
            gc = new GroupCache(svg, options);

            foreach (var polyline in dxf.LwPolylines)
            {
                if (layers.IsLayerEnabled(polyline.Layer.Name))
                {
                    // all lwpolylines are saved to a single group svg because same layer.
                    Path p = gc.CreateByLayerIfNeeded(polyline.Layer).CreatePath();
                    p.SetStrokeIfPossible(polyline.Color, backgroundBlack);
                    p.SetStrokeWidth(polyline.Thickness);
                    foreach (var v in polyline.Vertexes)
                        p.AddLinePoint(v.Position);
                }
            }

            // Texts are grouped by runs of the same layer name, compared case-insensitively; these
            // groups carry no layer stroke or fill.
            Svg.Group textGroup = null;
            String textLayerName = null;
            foreach (var t in dxf.Texts)
            {
                if(layers.IsLayerEnabled(t.Layer.Name))
                {
                    if (textGroup == null || !String.Equals(textLayerName, t.Layer.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        textGroup = svg.CreateGroup();
                        textLayerName = t.Layer.Name;
                    }
                    var text = textGroup.CreateText(t.Position.ToPoint(), t.Value);
                    // Font size is four times the DXF text height; the fill comes from
                    // ToSvgString, which returns null for ByLayer and ByBlock colors.
                    text.SetFontSize(4*t.Height);
                    text.SetFill(t.Color.ToSvgString(options));
                }
            }
        }
    }
}
