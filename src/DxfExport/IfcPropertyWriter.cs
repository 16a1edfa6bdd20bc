/*
 * Builds IFC property sets and element quantities for exported terrain, walls, stair flights, ramp
 * flights and general objects. Each method gathers values into a list or array, wraps them in one
 * IfcPropertySet or IfcElementQuantity, and relates that set to the element through a new
 * IfcRelDefinesByProperties. The relation is never stored in a variable; creating it is what links
 * the set. Some inputs are multiplied by scale and areas by scale squared, but others are written
 * as passed, so each parameter's units matter. The methods share no state and can be called in any
 * order.
 */
using App.Resources;
using GeometryGym.Ifc;
using System.Collections.Generic;

namespace DxfExport
{
    public static class IfcPropertyWriter
    {
        public static void AddGeographicElementPropertySet(DatabaseIfc db, IfcGeographicElement terrain, double minZ, double maxZ, double groundArea, double savedCut, double savedFill)
        {
            // minZ, maxZ and groundArea are written without scaling, so they must already be in
            // output units.
            List<IfcProperty> properties = new() {
                new IfcPropertySingleValue(db, StringTable.CachedString716(), new IfcLabel(StringTable.CachedString717())),
                new IfcPropertySingleValue(db, StringTable.CachedString718(), new IfcLengthMeasure(minZ)),
                new IfcPropertySingleValue(db, StringTable.CachedString719(), new IfcLengthMeasure(maxZ)),
                new IfcPropertySingleValue(db, StringTable.CachedString720(), new IfcAreaMeasure(groundArea))
            };
            // When both volumes are zero or negative, all three volume entries are left out.
            // Otherwise both are written as given, even if one of them is zero.
            if (savedCut > 0 || savedFill > 0)
            {
                properties.Add(new IfcPropertySingleValue(db, StringTable.CachedString721(), new IfcVolumeMeasure(savedCut)));
                properties.Add(new IfcPropertySingleValue(db, StringTable.CachedString722(), new IfcVolumeMeasure(savedFill)));
                // Net volume is cut minus fill. For example, cut 120 and fill 80 give 40, and a
                // negative result means fill exceeds cut.
                properties.Add(new IfcPropertySingleValue(db, StringTable.CachedString723(), new IfcVolumeMeasure(savedCut - savedFill)));
            }
            IfcPropertySet pSet = new(StringTable.CachedString724(), properties);
            new IfcRelDefinesByProperties(terrain, pSet);
        }

        /// <summary>
        /// Thickness, height and offset are multiplied by scale, while name and label go in as text
        /// unchanged.
        /// </summary>
        public static void AddWallPropertySet(DatabaseIfc db, IfcWall wall, Channel data, double scale)
        {
            List<IfcProperty> properties = new() {
                new IfcPropertySingleValue(db, StringTable.GetString317(), new IfcLabel(data.Name)),
                new IfcPropertySingleValue(db, StringTable.GetString318(), new IfcLabel(data.Label)),
                new IfcPropertySingleValue(db, StringTable.CachedString410(), new IfcLengthMeasure(data.WallThickness * scale)),
                new IfcPropertySingleValue(db, StringTable.CachedString409(), new IfcLengthMeasure(data.WallHeight * scale)),
                new IfcPropertySingleValue(db, StringTable.CachedString411(), new IfcLengthMeasure(data.Offset * scale))
            };
            IfcPropertySet pSet = new(StringTable.CachedString725(), properties);
            new IfcRelDefinesByProperties(wall, pSet);
        }

        /// <summary>
        /// Rise, width and tread depth are multiplied by scale. The landing value is stored as a
        /// plain real and is not scaled.
        /// </summary>
        public static void AddStairFlightPropertySet(DatabaseIfc db, IfcStairFlight stair, Lane data, double scale)
        {
            List<IfcProperty> properties = new() {
                new IfcPropertySingleValue(db, StringTable.GetString317(), new IfcLabel(data.Name)),
                new IfcPropertySingleValue(db, StringTable.GetString318(), new IfcLabel(data.Label)),
                new IfcPropertySingleValue(db, StringTable.CachedString402(), new IfcLengthMeasure(data.RiserHeight * scale)),
                new IfcPropertySingleValue(db, StringTable.CachedString403(), new IfcLengthMeasure(data.Width * scale)),
                new IfcPropertySingleValue(db, StringTable.CachedString404(), new IfcReal(data.Landing)),
                new IfcPropertySingleValue(db, StringTable.GetString348(), new IfcLengthMeasure(data.TreadDepth * scale))
            };
            IfcPropertySet pSet = new(StringTable.CachedString726(), properties);
            new IfcRelDefinesByProperties(stair, pSet);
        }

        /// <summary>
        /// Width and height are scaled lengths, while offset is written as an unscaled real.
        /// </summary>
        public static void AddObjectPropertySet(DatabaseIfc db, IfcObjectDefinition basin, Region data, double scale)
        {
            List<IfcProperty> properties = new() {
                new IfcPropertySingleValue(db, StringTable.GetString317(), new IfcLabel(data.Title)),
                new IfcPropertySingleValue(db, StringTable.GetString318(), new IfcLabel(data.Subtitle)),
                new IfcPropertySingleValue(db, StringTable.GetString345(), new IfcLengthMeasure(data.Width * scale)),
                new IfcPropertySingleValue(db, StringTable.GetString349(), new IfcLabel(data.Steps == 0 ? StringTable.CachedString513() : data.Steps == 1 ? StringTable.CachedString728() : StringTable.CachedString727())),
                new IfcPropertySingleValue(db, StringTable.GetString350(), new IfcReal(data.Offset)),
                new IfcPropertySingleValue(db, StringTable.GetString348(), new IfcLengthMeasure(data.Height * scale))
            };
            IfcPropertySet pSet = new(StringTable.CachedString729(), properties);
            new IfcRelDefinesByProperties(basin, pSet);
        }

        /// <summary>
        /// Width, tolerance, slope factor and offset are lengths multiplied by scale. Max grade and
        /// landing length are stored as unscaled reals.
        /// </summary>
        public static void AddRampFlightPropertySet(DatabaseIfc db, IfcRampFlight ramp, Marker data, double scale)
        {
            List<IfcProperty> properties = new() {
                new IfcPropertySingleValue(db, StringTable.GetString317(), new IfcLabel(data.Text)),
                new IfcPropertySingleValue(db, StringTable.GetString318(), new IfcLabel(data.Note)),
                new IfcPropertySingleValue(db, StringTable.GetString372(), new IfcLengthMeasure(data.Width * scale)),
                new IfcPropertySingleValue(db, StringTable.CachedString373(), new IfcReal(data.MaxGrade)),
                new IfcPropertySingleValue(db, StringTable.CachedString374(), new IfcReal(data.LandingLength)),
                new IfcPropertySingleValue(db, StringTable.CachedString378(), new IfcLengthMeasure(data.Tolerance * scale)),
                new IfcPropertySingleValue(db, StringTable.CachedString376(), new IfcLengthMeasure(data.SlopeFactor * scale)),
                new IfcPropertySingleValue(db, StringTable.GetString348(), new IfcLengthMeasure(data.Offset * scale))
            };
            IfcPropertySet pSet = new(StringTable.CachedString730(), properties);
            new IfcRelDefinesByProperties(ramp, pSet);
        }

        /// <summary>
        /// The area is written as given with no positive check. AddAreaQuantityIfPositive builds
        /// the same set and quantity names but skips non-positive areas.
        /// </summary>
        public static void AddGeographicAreaQuantity(DatabaseIfc db, IfcGeographicElement terrain, double area)
        {
            IfcElementQuantity pSet = new(StringTable.CachedString731(), new IfcPhysicalQuantity[] {
                new IfcQuantityArea(db, StringTable.CachedString732(), area)
            });
            new IfcRelDefinesByProperties(terrain, pSet);
        }

        /// <summary>
        /// Only length is multiplied by scale and height is written as passed, so callers must
        /// scale height themselves. For example, length 10 at scale 0.5 gives 5, while height 3
        /// stays 3.
        /// </summary>
        public static void AddWallQuantities(DatabaseIfc db, IfcWall wall, double length, double height, double scale)
        {
            IfcElementQuantity pSet = new(StringTable.CachedString733(), new IfcPhysicalQuantity[] {
                new IfcQuantityLength(db, StringTable.CachedString734(), length * scale),
                new IfcQuantityLength(db, StringTable.CachedString735(), height)
            });
            new IfcRelDefinesByProperties(wall, pSet);
        }

        /// <summary>
        /// The single rise quantity is multiplied by scale.
        /// </summary>
        public static void AddStairFlightQuantity(DatabaseIfc db, IfcStairFlight stair, double rise, double scale)
        {
            IfcElementQuantity pSet = new(StringTable.CachedString736(), new IfcPhysicalQuantity[] {
                new IfcQuantityLength(db, StringTable.CachedString737(), rise * scale)
            });
            new IfcRelDefinesByProperties(stair, pSet);
        }

        /// <summary>
        /// Area is multiplied by scale squared because it is two-dimensional, so 8 at scale 0.5
        /// becomes 2. Width is written unscaled.
        /// </summary>
        public static void AddObjectQuantities(DatabaseIfc db, IfcObjectDefinition basin, double area, double width, double scale)
        {
            IfcElementQuantity pSet = new(StringTable.CachedString738(), new IfcPhysicalQuantity[] {
                new IfcQuantityArea(db, StringTable.CachedString732(), area * scale * scale),
                new IfcQuantityLength(db, StringTable.CachedString739(), width)
            });
            new IfcRelDefinesByProperties(basin, pSet);
        }

        /// <summary>
        /// Ramp length is multiplied by scale. It uses the same quantity name that
        /// AddObjectQuantities uses for width.
        /// </summary>
        public static void AddRampFlightQuantity(DatabaseIfc db, IfcRampFlight ramp, double rampLength, double scale)
        {
            IfcElementQuantity pSet = new(StringTable.CachedString740(), new IfcPhysicalQuantity[] {
                new IfcQuantityLength(db, StringTable.CachedString739(), rampLength * scale)
            });
            new IfcRelDefinesByProperties(ramp, pSet);
        }

        /// <summary>
        /// A material entry is always written, with an empty label when the name is null. Every
        /// other entry is added only when its value is non-empty or positive, so the set can hold
        /// one to seven properties.
        /// </summary>
        public static void AddGeographicElementDetails(DatabaseIfc db, IfcGeographicElement element, Track data, double scale)
        {
            List<IfcProperty> properties = new() {
                new IfcPropertySingleValue(db, StringTable.CachedString552(), new IfcLabel(data.MaterialName ?? string.Empty))
            };
            if (!string.IsNullOrEmpty(data.ClassificationCode))
            {
                // System and code are joined with a separator string. A null system contributes
                // nothing to the concatenation, leaving the separator before the code.
                properties.Add(new IfcPropertySingleValue(db, StringTable.CachedString553(), new IfcLabel(data.ClassificationSystem + StringTable.GetString24() + data.ClassificationCode)));
            }
            if (data.Area > 0)
            {
                // Area is multiplied by scale squared, for example 4 at scale 2 gives 16.
                // Thickness below is written unscaled.
                properties.Add(new IfcPropertySingleValue(db, StringTable.CachedString732(), new IfcAreaMeasure(data.Area * scale * scale)));
            }
            if (data.Thickness > 0)
            {
                properties.Add(new IfcPropertySingleValue(db, StringTable.CachedString741(), new IfcLengthMeasure(data.Thickness)));
            }
            if (!string.IsNullOrEmpty(data.Manufacturer))
            {
                properties.Add(new IfcPropertySingleValue(db, StringTable.CachedString742(), new IfcLabel(data.Manufacturer)));
            }
            if (!string.IsNullOrEmpty(data.Category))
            {
                properties.Add(new IfcPropertySingleValue(db, StringTable.CachedString743(), new IfcLabel(data.Category)));
            }
            if (!string.IsNullOrEmpty(data.Description))
            {
                // The description uses IfcText rather than IfcLabel, unlike the other text entries
                // here.
                properties.Add(new IfcPropertySingleValue(db, StringTable.CachedString744(), new IfcText(data.Description)));
            }
            IfcPropertySet pSet = new(StringTable.CachedString745(), properties);
            new IfcRelDefinesByProperties(element, pSet);
        }

        public static void AddAreaQuantityIfPositive(DatabaseIfc db, IfcGeographicElement terrain, double area)
        {
            // A zero or negative area creates neither a quantity set nor a relation, so the
            // element simply gets no area quantity.
            if (area <= 0) return;

            IfcElementQuantity pSet = new(StringTable.CachedString731(), new IfcPhysicalQuantity[] {
                new IfcQuantityArea(db, StringTable.CachedString732(), area)
            });
            new IfcRelDefinesByProperties(terrain, pSet);
        }
    }
}
