// Stand-in for GeometryGym.Ifc (GeometryGymIFC, the .NET IFC toolkit): the IFC entities LandArchGrade constructs, each
// writing its attributes in IFC4 / IFC4X3 schema order. Constructors wire what the library wires implicitly: the
// project's units and representation context, aggregation (site/building/storey, stair/ramp and their flights),
// containment of elements in the storey and the project's declaration of the types.
namespace GeometryGym.Ifc;

public interface IfcDefinitionSelect { }
public interface IfcCoordinateReferenceSystemSelect { }

// ---- kernel ----
public abstract class IfcRoot : BaseClassIfc
{
    readonly string globalId = Step.NewGlobalId();
    protected IfcRoot(DatabaseIfc db) : base(db) { }
    public string Name { get; set; }
    internal override object[] StepArgs() => [globalId, null, Name, null];
}

public abstract class IfcObjectDefinition : IfcRoot, IfcDefinitionSelect
{
    IfcRelAggregates decomposedBy;
    protected IfcObjectDefinition(DatabaseIfc db) : base(db) { }
    internal void Aggregate(IfcObjectDefinition part) => (decomposedBy ??= new IfcRelAggregates(this)).Parts.Add(part);
}

public abstract class IfcObject : IfcObjectDefinition
{
    protected IfcObject(DatabaseIfc db) : base(db) { }
    public string ObjectType { get; set; }
    internal virtual Enum Predefined => null;
    /// <summary>USERDEFINED needs an ObjectType: the name stands in when none is set.</summary>
    internal override object[] StepArgs() =>
        [.. base.StepArgs(), string.IsNullOrEmpty(ObjectType) && Predefined?.ToString() == "USERDEFINED" ? Name : ObjectType];
}

public abstract class IfcProduct : IfcObject
{
    internal IfcObjectPlacement Placement;
    readonly IfcProductDefinitionShape shape;
    protected IfcProduct(DatabaseIfc db) : base(db) { }
    /// <summary>Contained in <paramref name="host"/> when it is a spatial element, otherwise a part of it.</summary>
    protected IfcProduct(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape shape) : base(host.Database)
    {
        Placement = placement;
        this.shape = shape;
        if (host is IfcSpatialElement spatial) spatial.Contain(this); else host.Aggregate(this);
    }
    internal override object[] StepArgs() => [.. base.StepArgs(), Placement, shape];
}

public class IfcProject : IfcObjectDefinition
{
    readonly IfcUnitAssignment units;
    readonly IfcGeometricRepresentationContext context;
    IfcRelDeclares declares;
    public IfcProject(IfcSpatialElement root, string name, IfcUnitAssignment.Length length) : base(root.Database)
    {
        Name = name;
        Database.Project = this;
        units = new IfcUnitAssignment(Database, length);
        context = Database.Factory.GeometricRepresentationContext(IfcGeometricRepresentationContext.GeometricContextIdentifier.Model);
        Aggregate(root);
    }
    internal IfcSIUnit LengthUnit => units.LengthUnit;
    internal void Declare(IfcTypeObject type) => (declares ??= new IfcRelDeclares(this)).Definitions.Add(type);
    internal override object[] StepArgs() => [.. base.StepArgs(), null, null, null, new[] { context }, units];
}

// ---- spatial structure ----
public abstract class IfcSpatialElement : IfcProduct
{
    IfcRelContainedInSpatialStructure contains;
    protected IfcSpatialElement(DatabaseIfc db, string name) : base(db)
    {
        Name = name;
        Placement = new IfcLocalPlacement(new IfcAxis2Placement3D(new IfcCartesianPoint(db, 0, 0, 0)));
    }
    protected IfcSpatialElement(IfcSpatialElement host, string name) : base(host.Database)
    {
        Name = name;
        host.Aggregate(this);
        Placement = new IfcLocalPlacement(host.Placement, new IfcAxis2Placement3D(new IfcCartesianPoint(Database, 0, 0, 0)));
    }
    internal void Contain(IfcProduct element) => (contains ??= new IfcRelContainedInSpatialStructure(this)).Elements.Add(element);
    internal override object[] StepArgs() => [.. base.StepArgs(), null, Step.Enum("ELEMENT")];
}

public class IfcSite : IfcSpatialElement
{
    public IfcSite(DatabaseIfc db, string name) : base(db, name) { }
    internal override object[] StepArgs() => [.. base.StepArgs(), null, null, null, null, null];
}

public class IfcBuilding : IfcSpatialElement
{
    public IfcBuilding(IfcSite host, string name) : base(host, name) { }
    internal override object[] StepArgs() => [.. base.StepArgs(), null, null, null];
}

public class IfcBuildingStorey : IfcSpatialElement
{
    readonly double elevation;
    public IfcBuildingStorey(IfcBuilding host, string name, double elevation) : base(host, name) => this.elevation = elevation;
    internal override object[] StepArgs() => [.. base.StepArgs(), elevation];
}

// ---- elements ----
public enum IfcGeographicElementTypeEnum { NOTDEFINED, TERRAIN, USERDEFINED }
/// <summary>
/// Only NOTDEFINED and USERDEFINED exist in this stub, whereas the IFC schema's IfcWallTypeEnum,
/// which the library mirrors, also has values such as STANDARD, PARTITIONING, PARAPET and SHEAR.
/// </summary>
public enum IfcWallTypeEnum { NOTDEFINED, USERDEFINED }
/// <summary>
/// This stub has no USERDEFINED member, unlike the schema's IfcStairTypeEnum, which also lists
/// kinds such as SPIRAL_STAIR. Without that member, the name fallback in IfcObject.StepArgs and
/// IfcTypeObject.StepArgs never applies to stairs here.
/// </summary>
public enum IfcStairTypeEnum { NOTDEFINED, STRAIGHT_RUN_STAIR }
/// <summary>
/// Like the stair enum, this one lacks USERDEFINED and the schema's other ramp kinds, such as
/// SPIRAL_RAMP, so only the two listed values can be given.
/// </summary>
public enum IfcRampTypeEnum { NOTDEFINED, STRAIGHT_RUN_RAMP }
/// <summary>
/// The schema's IfcSlabTypeEnum also has FLOOR, ROOF, LANDING, BASESLAB and USERDEFINED. This stub
/// keeps only NOTDEFINED and PAVING.
/// </summary>
public enum IfcSlabTypeEnum { NOTDEFINED, PAVING }
/// <summary>
/// In IFC4X3, IfcPavementTypeEnum also has FLEXIBLE, RIGID and USERDEFINED, so every pavement type
/// built against this stub is NOTDEFINED.
/// </summary>
public enum IfcPavementTypeEnum { NOTDEFINED }

/// <summary>IfcElement and its subtypes: Tag, any further attributes, then PredefinedType.</summary>
public abstract class IfcElement : IfcProduct
{
    protected IfcElement(IfcObjectDefinition host, IfcObjectPlacement p, IfcProductDefinitionShape s) : base(host, p, s) { }
    internal virtual object[] Extra => [];
    internal override object[] StepArgs() => [.. base.StepArgs(), null, .. Extra, Predefined];
}

public class IfcGeographicElement : IfcElement
{
    public IfcGeographicElement(IfcObjectDefinition host, IfcObjectPlacement p, IfcProductDefinitionShape s) : base(host, p, s) { }
    public IfcGeographicElementTypeEnum PredefinedType { get; set; }
    internal override Enum Predefined => PredefinedType;
}

public class IfcWall : IfcElement
{
    public IfcWall(IfcObjectDefinition host, IfcObjectPlacement p, IfcProductDefinitionShape s) : base(host, p, s) { }
    public IfcWallTypeEnum PredefinedType { get; set; }
    internal override Enum Predefined => PredefinedType;
}

public class IfcStair : IfcElement
{
    public IfcStair(IfcObjectDefinition host, IfcObjectPlacement p, IfcProductDefinitionShape s) : base(host, p, s) { }
    public IfcStairTypeEnum PredefinedType { get; set; }
    internal override Enum Predefined => PredefinedType;
}

public class IfcStairFlight : IfcElement
{
    public IfcStairFlight(IfcStair host, IfcObjectPlacement p, IfcProductDefinitionShape s) : base(host, p, s) { }
    internal override object[] Extra => [null, null, null, null];   // risers, treads, riser height, tread length
}

public class IfcRamp : IfcElement
{
    public IfcRamp(IfcObjectDefinition host, IfcObjectPlacement p, IfcProductDefinitionShape s) : base(host, p, s) { }
    public IfcRampTypeEnum PredefinedType { get; set; }
    internal override Enum Predefined => PredefinedType;
}

public class IfcRampFlight : IfcElement
{
    public IfcRampFlight(IfcRamp host, IfcObjectPlacement p, IfcProductDefinitionShape s) : base(host, p, s) { }
}

public class IfcSlab : IfcElement
{
    public IfcSlab(IfcObjectDefinition host, IfcObjectPlacement p, IfcProductDefinitionShape s) : base(host, p, s) { }
    public IfcSlabTypeEnum PredefinedType { get; set; }
    internal override Enum Predefined => PredefinedType;
}

/// <summary>IFC4X3 only.</summary>
public class IfcPavement : IfcElement
{
    public IfcPavement(IfcObjectDefinition host, IfcObjectPlacement p, IfcProductDefinitionShape s) : base(host, p, s) { }
}

// ---- types (all IfcElementType: ApplicableOccurrence, HasPropertySets, RepresentationMaps, Tag, ElementType, PredefinedType) ----
public abstract class IfcTypeObject : IfcObjectDefinition
{
    readonly Enum predefined;
    protected IfcTypeObject(DatabaseIfc db, string name, Enum predefined) : base(db)
    {
        Name = name;
        this.predefined = predefined;
        db.Project?.Declare(this);
    }
    internal override object[] StepArgs() =>
        [.. base.StepArgs(), null, null, null, null, predefined.ToString() == "USERDEFINED" ? Name : null, predefined];
}
public class IfcGeographicElementType : IfcTypeObject { public IfcGeographicElementType(DatabaseIfc db, string name, IfcGeographicElementTypeEnum t) : base(db, name, t) { } }
public class IfcWallType : IfcTypeObject { public IfcWallType(DatabaseIfc db, string name, IfcWallTypeEnum t) : base(db, name, t) { } }
public class IfcStairType : IfcTypeObject { public IfcStairType(DatabaseIfc db, string name, IfcStairTypeEnum t) : base(db, name, t) { } }
public class IfcRampType : IfcTypeObject { public IfcRampType(DatabaseIfc db, string name, IfcRampTypeEnum t) : base(db, name, t) { } }
public class IfcSlabType : IfcTypeObject { public IfcSlabType(DatabaseIfc db, string name, IfcSlabTypeEnum t) : base(db, name, t) { } }
/// <summary>IFC4X3 only.</summary>
public class IfcPavementType : IfcTypeObject { public IfcPavementType(DatabaseIfc db, string name, IfcPavementTypeEnum t) : base(db, name, t) { } }

// ---- relationships ----
public abstract class IfcRelationship : IfcRoot { protected IfcRelationship(DatabaseIfc db) : base(db) { } }

public class IfcRelAggregates : IfcRelationship
{
    readonly IfcObjectDefinition whole;
    internal readonly List<IfcObjectDefinition> Parts = new();
    internal IfcRelAggregates(IfcObjectDefinition whole) : base(whole.Database) => this.whole = whole;
    internal override object[] StepArgs() => [.. base.StepArgs(), whole, Parts];
}

public class IfcRelContainedInSpatialStructure : IfcRelationship
{
    readonly IfcSpatialElement structure;
    internal readonly List<IfcProduct> Elements = new();
    internal IfcRelContainedInSpatialStructure(IfcSpatialElement structure) : base(structure.Database) => this.structure = structure;
    internal override object[] StepArgs() => [.. base.StepArgs(), Elements, structure];
}

public class IfcRelDeclares : IfcRelationship
{
    readonly IfcProject project;
    internal readonly List<IfcTypeObject> Definitions = new();
    internal IfcRelDeclares(IfcProject project) : base(project.Database) => this.project = project;
    internal override object[] StepArgs() => [.. base.StepArgs(), project, Definitions];
}

public class IfcRelDefinesByType : IfcRelationship
{
    readonly IfcObject related; readonly IfcTypeObject type;
    public IfcRelDefinesByType(IfcObject related, IfcTypeObject relating) : base(related.Database) { this.related = related; type = relating; }
    internal override object[] StepArgs() => [.. base.StepArgs(), new[] { related }, type];
}

public class IfcRelDefinesByProperties : IfcRelationship
{
    readonly IfcObjectDefinition related; readonly IfcPropertySetDefinition definition;
    public IfcRelDefinesByProperties(IfcObjectDefinition related, IfcPropertySetDefinition pset) : base(related.Database) { this.related = related; definition = pset; }
    internal override object[] StepArgs() => [.. base.StepArgs(), new[] { related }, definition];
}

public class IfcRelAssociatesMaterial : IfcRelationship
{
    readonly IfcMaterial material; readonly List<IfcDefinitionSelect> related;
    public IfcRelAssociatesMaterial(IfcMaterial material, IEnumerable<IfcDefinitionSelect> related) : base(material.Database) { this.material = material; this.related = related.ToList(); }
    internal override object[] StepArgs() => [.. base.StepArgs(), related, material];
}

public class IfcRelAssociatesClassification : IfcRelationship
{
    readonly IfcClassificationReference reference; readonly List<IfcDefinitionSelect> related;
    public IfcRelAssociatesClassification(IfcClassificationReference classification, IEnumerable<IfcDefinitionSelect> related) : base(classification.Database) { reference = classification; this.related = related.ToList(); }
    internal override object[] StepArgs() => [.. base.StepArgs(), related, reference];
}

// ---- properties and quantities ----
public abstract class IfcPropertySetDefinition : IfcRoot { protected IfcPropertySetDefinition(DatabaseIfc db) : base(db) { } }

public abstract class IfcProperty : BaseClassIfc
{
    internal readonly string Name;
    protected IfcProperty(DatabaseIfc db, string name) : base(db) => Name = name;
}

public class IfcPropertySingleValue : IfcProperty
{
    readonly IfcValue value;
    public IfcPropertySingleValue(DatabaseIfc db, string name, IfcValue v) : base(db, name) => value = v;
    internal override object[] StepArgs() => [Name, null, value, null];
}

public class IfcPropertySet : IfcPropertySetDefinition
{
    readonly List<IfcProperty> properties;
    public IfcPropertySet(string name, IEnumerable<IfcProperty> props) : this(props.ToList(), name) { }
    IfcPropertySet(List<IfcProperty> props, string name) : base(props[0].Database) { properties = props; Name = name; }
    internal override object[] StepArgs() => [.. base.StepArgs(), properties];
}

public abstract class IfcPhysicalQuantity : BaseClassIfc
{
    readonly string name; readonly double value;
    protected IfcPhysicalQuantity(DatabaseIfc db, string name, double value) : base(db) { this.name = name; this.value = value; }
    internal override object[] StepArgs() => [name, null, null, value, null];
}
public class IfcQuantityArea : IfcPhysicalQuantity { public IfcQuantityArea(DatabaseIfc db, string name, double v) : base(db, name, v) { } }
public class IfcQuantityLength : IfcPhysicalQuantity { public IfcQuantityLength(DatabaseIfc db, string name, double v) : base(db, name, v) { } }

public class IfcElementQuantity : IfcPropertySetDefinition
{
    readonly List<IfcPhysicalQuantity> quantities;
    public IfcElementQuantity(string name, IEnumerable<IfcPhysicalQuantity> q) : this(q.ToList(), name) { }
    IfcElementQuantity(List<IfcPhysicalQuantity> q, string name) : base(q[0].Database) { quantities = q; Name = name; }
    internal override object[] StepArgs() => [.. base.StepArgs(), null, quantities];
}

// ---- materials and classification ----
public class IfcMaterial : BaseClassIfc
{
    public IfcMaterial(DatabaseIfc db, string name) : base(db) => Name = name;
    internal readonly string Name;
    public string Description { get; set; }
    public string Category { get; set; }
    internal override object[] StepArgs() => [Name, Description, Category];
}

public class IfcClassification : BaseClassIfc
{
    readonly string name;
    public IfcClassification(DatabaseIfc db, string name) : base(db) => this.name = name;
    internal override object[] StepArgs() => [null, null, null, name, null, null, null];
}

public class IfcClassificationReference : BaseClassIfc
{
    readonly IfcClassification source;
    public IfcClassificationReference(IfcClassification source) : base(source.Database) => this.source = source;
    public string Identification { get; set; }
    public string Name { get; set; }
    internal override object[] StepArgs() => [null, Identification, Name, source, null, null];
}

// ---- units, contexts, georeferencing ----
public class IfcSIUnit : BaseClassIfc
{
    readonly string type, prefix, name;
    internal IfcSIUnit(DatabaseIfc db, string type, string prefix, string name) : base(db) { this.type = type; this.prefix = prefix; this.name = name; }
    internal override object[] StepArgs() => [Step.Derived, Step.Enum(type), prefix == null ? null : Step.Enum(prefix), Step.Enum(name)];
}

public class IfcUnitAssignment : BaseClassIfc
{
    public enum Length { Millimetre, Metre }
    readonly IfcSIUnit[] units;
    internal IfcUnitAssignment(DatabaseIfc db, Length length) : base(db) =>
        units = [new(db, "LENGTHUNIT", length == Length.Millimetre ? "MILLI" : null, "METRE"), new(db, "AREAUNIT", null, "SQUARE_METRE"),
            new(db, "VOLUMEUNIT", null, "CUBIC_METRE"), new(db, "PLANEANGLEUNIT", null, "RADIAN")];
    internal IfcSIUnit LengthUnit => units[0];
    internal override object[] StepArgs() => [units];
}

public class IfcGeometricRepresentationContext : BaseClassIfc, IfcCoordinateReferenceSystemSelect
{
    public enum GeometricContextIdentifier { Model }
    readonly IfcAxis2Placement3D wcs;
    internal IfcGeometricRepresentationContext(DatabaseIfc db) : base(db) => wcs = new IfcAxis2Placement3D(new IfcCartesianPoint(db, 0, 0, 0));
    internal override object[] StepArgs() => [null, "Model", 3, 1e-5, wcs, null];
}

public class IfcGeometricRepresentationSubContext : BaseClassIfc
{
    readonly IfcGeometricRepresentationContext parent;
    internal IfcGeometricRepresentationSubContext(IfcGeometricRepresentationContext parent) : base(parent.Database) => this.parent = parent;
    internal override object[] StepArgs() => ["Body", "Model", Step.Derived, Step.Derived, Step.Derived, Step.Derived, parent, null, Step.Enum("MODEL_VIEW"), null];
}

public abstract class IfcCoordinateReferenceSystem : BaseClassIfc, IfcCoordinateReferenceSystemSelect
{
    protected IfcCoordinateReferenceSystem(DatabaseIfc db) : base(db) { }
}

/// <summary>The map unit is the project's length unit, so a map conversion of scale 1 is exact.</summary>
public class IfcProjectedCRS : IfcCoordinateReferenceSystem
{
    readonly string name;
    public IfcProjectedCRS(DatabaseIfc db, string name) : base(db) => this.name = name;
    internal override object[] StepArgs() => [name, null, null, null, null, null, Database.Project?.LengthUnit];
}

public class IfcMapConversion : BaseClassIfc
{
    readonly IfcCoordinateReferenceSystemSelect source; readonly IfcCoordinateReferenceSystem target;
    readonly double eastings, northings, height;
    public IfcMapConversion(IfcCoordinateReferenceSystemSelect source, IfcCoordinateReferenceSystem target, double eastings, double northings, double orthogonalHeight) : base(target.Database)
    {
        this.source = source; this.target = target; this.eastings = eastings; this.northings = northings; height = orthogonalHeight;
    }
    public double Scale { get; set; } = double.NaN;
    public double XAxisAbscissa { get; set; } = double.NaN;
    public double XAxisOrdinate { get; set; } = double.NaN;
    internal override object[] StepArgs() => [source, target, eastings, northings, height, XAxisAbscissa, XAxisOrdinate, Scale];
}

// ---- placement and geometry ----
public abstract class IfcRepresentationItem : BaseClassIfc { protected IfcRepresentationItem(DatabaseIfc db) : base(db) { } }
public abstract class IfcGeometricRepresentationItem : IfcRepresentationItem { protected IfcGeometricRepresentationItem(DatabaseIfc db) : base(db) { } }

public class IfcCartesianPoint : IfcGeometricRepresentationItem
{
    readonly double[] coordinates;
    public IfcCartesianPoint(DatabaseIfc db, double x, double y, double z) : base(db) => coordinates = [x, y, z];
    internal override object[] StepArgs() => [coordinates];
}

public class IfcAxis2Placement3D : IfcGeometricRepresentationItem
{
    readonly IfcCartesianPoint location;
    public IfcAxis2Placement3D(IfcCartesianPoint location) : base(location.Database) => this.location = location;
    internal override object[] StepArgs() => [location, null, null];
}

public abstract class IfcObjectPlacement : BaseClassIfc { protected IfcObjectPlacement(DatabaseIfc db) : base(db) { } }

public class IfcLocalPlacement : IfcObjectPlacement
{
    readonly IfcObjectPlacement relativeTo; readonly IfcAxis2Placement3D placement;
    public IfcLocalPlacement(IfcAxis2Placement3D rel) : this(null, rel) { }
    public IfcLocalPlacement(IfcObjectPlacement relTo, IfcAxis2Placement3D rel) : base(rel.Database) { relativeTo = relTo; placement = rel; }
    internal override object[] StepArgs() => [relativeTo, placement];
}

public class IfcCartesianPointList3D : IfcGeometricRepresentationItem
{
    readonly List<Tuple<double, double, double>> points;
    public IfcCartesianPointList3D(DatabaseIfc db, IEnumerable<Tuple<double, double, double>> pts) : base(db) => points = pts.ToList();
    internal override object[] StepArgs() => Database.Ifc4X3 ? [points, null] : [points];
}

/// <summary>CoordIndex is 1-based, as the callers give it.</summary>
public class IfcTriangulatedFaceSet : IfcGeometricRepresentationItem
{
    readonly IfcCartesianPointList3D coordinates; readonly List<Tuple<int, int, int>> coordIndex;
    public IfcTriangulatedFaceSet(IfcCartesianPointList3D pts, IEnumerable<Tuple<int, int, int>> coordIndex) : base(pts.Database)
    {
        coordinates = pts; this.coordIndex = coordIndex.ToList();
    }
    internal override object[] StepArgs() => [coordinates, null, null, coordIndex, null];
}

public enum ShapeRepresentationType { Tessellation }

public class IfcShapeRepresentation : BaseClassIfc
{
    readonly IfcGeometricRepresentationSubContext context; readonly IfcGeometricRepresentationItem item; readonly ShapeRepresentationType type;
    public IfcShapeRepresentation(IfcGeometricRepresentationItem item, ShapeRepresentationType t) : base(item.Database)
    {
        context = Database.Factory.Body; this.item = item; type = t;
    }
    internal override object[] StepArgs() => [context, "Body", type.ToString(), new[] { item }];
}

public class IfcProductDefinitionShape : BaseClassIfc
{
    readonly IfcShapeRepresentation representation;
    public IfcProductDefinitionShape(IfcShapeRepresentation rep) : base(rep.Database) => representation = rep;
    internal override object[] StepArgs() => [null, null, new[] { representation }];
}

// ---- presentation ----
public class IfcColourRgb : BaseClassIfc
{
    readonly double red, green, blue;
    public IfcColourRgb(DatabaseIfc db, double r, double g, double b) : base(db) { red = r; green = g; blue = b; }
    internal override object[] StepArgs() => [null, red, green, blue];
}

public class IfcSurfaceStyleShading : BaseClassIfc
{
    readonly IfcColourRgb colour;
    public IfcSurfaceStyleShading(IfcColourRgb c) : base(c.Database) => colour = c;
    internal override object[] StepArgs() => [colour, null];
}

public class IfcSurfaceStyle : BaseClassIfc
{
    readonly IfcSurfaceStyleShading shading;
    public IfcSurfaceStyle(IfcSurfaceStyleShading s) : base(s.Database) => shading = s;
    internal override object[] StepArgs() => [null, Step.Enum("BOTH"), new[] { shading }];
}

public class IfcStyledItem : IfcRepresentationItem
{
    readonly IfcRepresentationItem item; readonly IfcSurfaceStyle style;
    public IfcStyledItem(IfcRepresentationItem item, IfcSurfaceStyle style) : base(item.Database) { this.item = item; this.style = style; }
    internal override object[] StepArgs() => [item, new[] { style }, null];
}
