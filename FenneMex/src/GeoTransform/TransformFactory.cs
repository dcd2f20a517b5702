/*
 * Maps coordinate system names to ITransform instances and EPSG codes. Create asks each known
 * system's Create in a fixed order (UTM, EST97, BGS2005, LKS94, WebMercator) and returns the first
 * non-null result, throwing ApplicationException when none accepts the name. ToEpsg handles only
 * EST97 and UTM names and throws for every other name.
 */
using System;
using System.Linq;

namespace FenneMex.GeoTransform
{
    /// <summary>
    /// Class to create ITransform instances.
    /// </summary>
    public static class TransformFactory
    {
        public static ITransform Create(string coordinateSystem)
        {
            // Order matters: if two systems would accept the same name, the earlier one wins.
            var utm = UTM.CreateFromCoordinateSystem(coordinateSystem);
            if (utm != null)
            {
                return utm;
            }
            {
                var est97 = EST97.Create(coordinateSystem);
                if (est97 != null)
                {
                    return est97;
                }
            }
            {
                var bgs2005 = BGS2005.Create(coordinateSystem);
                if (bgs2005 != null)
                {
                    return bgs2005;
                }
            }
            {
                var lks94 = LKS94.Create(coordinateSystem);
                if (lks94 != null)
                {
                    return lks94;
                }
            }
            {
                var webMercator = WebMercator.Create(coordinateSystem);
                if (webMercator != null)
                {
                    return webMercator;
                }
            }

            throw new ApplicationException(FormattableString.Invariant($"TransformFactory: Invalid or unknown coordinate system: {coordinateSystem}"));
        }

        /// <summary>
        /// Returns the EPSG designator of coordinate system 'cs' without dependencies on geo_transform_cs.cpp, PROJ4 or gdal.
        /// </summary>
        public static string ToEpsg(string coordinateSystem)
        {
            // Compared ignoring case but without trimming, so " EST97" is rejected here although
            // EST97.Create accepts it.
            if (String.Equals(coordinateSystem, EST97.MapServerName, StringComparison.OrdinalIgnoreCase))
            {
                return EST97.EpsgName;
            }

            if (UTM.IsUTM(coordinateSystem))
            {
                var zone = UTM.ZoneNumberOfUtm(coordinateSystem);
                // Hemisphere comes from the last character: letters N to Z count as north, and
                // earlier letters as south.
                var isNorth = Char.ToUpper(coordinateSystem.Last()) >= 'N';
                // North zones start at 32600 and south zones at 32700; for example, zone 35 north
                // gives EPSG:32635.
                var epsg = 32600 + (isNorth ? 0 : 100) + zone;
                return FormattableString.Invariant($"EPSG:{epsg}");
            }

            // LKS94, BGS2005 and WebMercator names reach this throw as well.
            throw new ApplicationException(FormattableString.Invariant($"{nameof(ToEpsg)}: Invalid coordinate system '{coordinateSystem}'"));
        }
    }
}
