using App.Resources;
using GeometryGym.Ifc;
using System.Collections.Generic;

namespace DxfExport
{
    public static class IfcPropertyWriter
    {
        public static void AddGeographicElementPropertySet(DatabaseIfc db, IfcGeographicElement terrain, double minZ, double maxZ, double groundArea, double savedCut, double savedFill)
        {
            List<IfcProperty> properties = new() {
                new IfcPropertySingleValue(db, StringTable.CachedString716(), new IfcLabel(StringTable.CachedString717())),
                new IfcPropertySingleValue(db, StringTable.CachedString718(), new IfcLengthMeasure(minZ)),
                new IfcPropertySingleValue(db, StringTable.CachedString719(), new IfcLengthMeasure(maxZ)),
                new IfcPropertySingleValue(db, StringTable.CachedString720(), new IfcAreaMeasure(groundArea))
            };
            if (savedCut > 0 || savedFill > 0)
            {
                properties.Add(new IfcPropertySingleValue(db, StringTable.CachedString721(), new IfcVolumeMeasure(savedCut)));
                properties.Add(new IfcPropertySingleValue(db, StringTable.CachedString722(), new IfcVolumeMeasure(savedFill)));
                properties.Add(new IfcPropertySingleValue(db, StringTable.CachedString723(), new IfcVolumeMeasure(savedCut - savedFill)));
            }
            IfcPropertySet pSet = new(StringTable.CachedString724(), properties);
            new IfcRelDefinesByProperties(terrain, pSet);
        }

        public static void AddWallPropertySet(DatabaseIfc db, IfcWall wall, Channel data, double scale)
        {
            List<IfcProperty> properties = new() {
                new IfcPropertySingleValue(db, StringTable.GetString317(), new IfcLabel(data.Name)),
                new IfcPropertySingleValue(db, StringTable.GetString318(), new IfcLabel(data.Label)),
                new IfcPropertySingleValue(db, StringTable.CachedString410(), new IfcLengthMeasure(data.Gain * scale)),
                new IfcPropertySingleValue(db, StringTable.CachedString409(), new IfcLengthMeasure(data.Pan * scale)),
                new IfcPropertySingleValue(db, StringTable.CachedString411(), new IfcLengthMeasure(data.Delay * scale))
            };
            IfcPropertySet pSet = new(StringTable.CachedString725(), properties);
            new IfcRelDefinesByProperties(wall, pSet);
        }

        public static void AddStairFlightPropertySet(DatabaseIfc db, IfcStairFlight stair, Lane data, double scale)
        {
            List<IfcProperty> properties = new() {
                new IfcPropertySingleValue(db, StringTable.GetString317(), new IfcLabel(data.Name)),
                new IfcPropertySingleValue(db, StringTable.GetString318(), new IfcLabel(data.Label)),
                new IfcPropertySingleValue(db, StringTable.CachedString402(), new IfcLengthMeasure(data.Volume * scale)),
                new IfcPropertySingleValue(db, StringTable.CachedString403(), new IfcLengthMeasure(data.Balance * scale)),
                new IfcPropertySingleValue(db, StringTable.CachedString404(), new IfcReal(data.Attack)),
                new IfcPropertySingleValue(db, StringTable.GetString348(), new IfcLengthMeasure(data.Release * scale))
            };
            IfcPropertySet pSet = new(StringTable.CachedString726(), properties);
            new IfcRelDefinesByProperties(stair, pSet);
        }

        public static void AddObjectPropertySet(DatabaseIfc db, IfcObjectDefinition basin, Region data, double scale)
        {
            List<IfcProperty> properties = new() {
                new IfcPropertySingleValue(db, StringTable.GetString317(), new IfcLabel(data.Title)),
                new IfcPropertySingleValue(db, StringTable.GetString318(), new IfcLabel(data.Subtitle)),
                new IfcPropertySingleValue(db, StringTable.GetString345(), new IfcLengthMeasure(data.Start * scale)),
                new IfcPropertySingleValue(db, StringTable.GetString349(), new IfcLabel(data.Count == 0 ? StringTable.CachedString513() : data.Count == 1 ? StringTable.CachedString728() : StringTable.CachedString727())),
                new IfcPropertySingleValue(db, StringTable.GetString350(), new IfcReal(data.Duration)),
                new IfcPropertySingleValue(db, StringTable.GetString348(), new IfcLengthMeasure(data.Offset * scale))
            };
            IfcPropertySet pSet = new(StringTable.CachedString729(), properties);
            new IfcRelDefinesByProperties(basin, pSet);
        }

        public static void AddRampFlightPropertySet(DatabaseIfc db, IfcRampFlight ramp, Marker data, double scale)
        {
            List<IfcProperty> properties = new() {
                new IfcPropertySingleValue(db, StringTable.GetString317(), new IfcLabel(data.Text)),
                new IfcPropertySingleValue(db, StringTable.GetString318(), new IfcLabel(data.Note)),
                new IfcPropertySingleValue(db, StringTable.GetString372(), new IfcLengthMeasure(data.Position * scale)),
                new IfcPropertySingleValue(db, StringTable.CachedString373(), new IfcReal(data.Tempo)),
                new IfcPropertySingleValue(db, StringTable.CachedString374(), new IfcReal(data.Velocity)),
                new IfcPropertySingleValue(db, StringTable.CachedString378(), new IfcLengthMeasure(data.Pitch * scale)),
                new IfcPropertySingleValue(db, StringTable.CachedString376(), new IfcLengthMeasure(data.Decay * scale)),
                new IfcPropertySingleValue(db, StringTable.GetString348(), new IfcLengthMeasure(data.Sustain * scale))
            };
            IfcPropertySet pSet = new(StringTable.CachedString730(), properties);
            new IfcRelDefinesByProperties(ramp, pSet);
        }

        public static void AddGeographicAreaQuantity(DatabaseIfc db, IfcGeographicElement terrain, double area)
        {
            IfcElementQuantity pSet = new(StringTable.CachedString731(), new IfcPhysicalQuantity[] {
                new IfcQuantityArea(db, StringTable.CachedString732(), area)
            });
            new IfcRelDefinesByProperties(terrain, pSet);
        }

        public static void AddWallQuantities(DatabaseIfc db, IfcWall wall, double length, double area, double scale)
        {
            IfcElementQuantity pSet = new(StringTable.CachedString733(), new IfcPhysicalQuantity[] {
                new IfcQuantityLength(db, StringTable.CachedString734(), length * scale),
                new IfcQuantityLength(db, StringTable.CachedString735(), area)
            });
            new IfcRelDefinesByProperties(wall, pSet);
        }

        public static void AddStairFlightQuantity(DatabaseIfc db, IfcStairFlight stair, double rise, double scale)
        {
            IfcElementQuantity pSet = new(StringTable.CachedString736(), new IfcPhysicalQuantity[] {
                new IfcQuantityLength(db, StringTable.CachedString737(), rise * scale)
            });
            new IfcRelDefinesByProperties(stair, pSet);
        }

        public static void AddObjectQuantities(DatabaseIfc db, IfcObjectDefinition basin, double area, double depth, double scale)
        {
            IfcElementQuantity pSet = new(StringTable.CachedString738(), new IfcPhysicalQuantity[] {
                new IfcQuantityArea(db, StringTable.CachedString732(), area * scale * scale),
                new IfcQuantityLength(db, StringTable.CachedString739(), depth)
            });
            new IfcRelDefinesByProperties(basin, pSet);
        }

        public static void AddRampFlightQuantity(DatabaseIfc db, IfcRampFlight ramp, double rampLength, double scale)
        {
            IfcElementQuantity pSet = new(StringTable.CachedString740(), new IfcPhysicalQuantity[] {
                new IfcQuantityLength(db, StringTable.CachedString739(), rampLength * scale)
            });
            new IfcRelDefinesByProperties(ramp, pSet);
        }

        public static void AddGeographicElementDetails(DatabaseIfc db, IfcGeographicElement element, Track data, double scale)
        {
            List<IfcProperty> properties = new() {
                new IfcPropertySingleValue(db, StringTable.CachedString552(), new IfcLabel(data.Caption ?? string.Empty))
            };
            if (!string.IsNullOrEmpty(data.Owner))
            {
                properties.Add(new IfcPropertySingleValue(db, StringTable.CachedString553(), new IfcLabel(data.Group + StringTable.GetString24() + data.Owner)));
            }
            if (data.Level > 0)
            {
                properties.Add(new IfcPropertySingleValue(db, StringTable.CachedString732(), new IfcAreaMeasure(data.Level * scale * scale)));
            }
            if (data.Weight > 0)
            {
                properties.Add(new IfcPropertySingleValue(db, StringTable.CachedString741(), new IfcLengthMeasure(data.Weight)));
            }
            if (!string.IsNullOrEmpty(data.Kind))
            {
                properties.Add(new IfcPropertySingleValue(db, StringTable.CachedString742(), new IfcLabel(data.Kind)));
            }
            if (!string.IsNullOrEmpty(data.Format))
            {
                properties.Add(new IfcPropertySingleValue(db, StringTable.CachedString743(), new IfcLabel(data.Format)));
            }
            if (!string.IsNullOrEmpty(data.Unit))
            {
                properties.Add(new IfcPropertySingleValue(db, StringTable.CachedString744(), new IfcText(data.Unit)));
            }
            IfcPropertySet pSet = new(StringTable.CachedString745(), properties);
            new IfcRelDefinesByProperties(element, pSet);
        }

        public static void AddAreaQuantityIfPositive(DatabaseIfc db, IfcGeographicElement terrain, double area)
        {
            if (area <= 0) return;

            IfcElementQuantity pSet = new(StringTable.CachedString731(), new IfcPhysicalQuantity[] {
                new IfcQuantityArea(db, StringTable.CachedString732(), area)
            });
            new IfcRelDefinesByProperties(terrain, pSet);
        }
    }
}
