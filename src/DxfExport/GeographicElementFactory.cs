/*
 * Turns one terrain material region, carried as a Track, into an IFC geographic element. It builds
 * the element's triangulated geometry, colour, name, type link, material and optional
 * classification, plus property and area details. Materials, classification references and
 * classification systems are looked up in the three caller-owned dictionaries before anything new
 * is created. Passing the same dictionaries across calls means regions that share a material
 * identifier or classification code reuse one IFC entity instead of each getting a duplicate.
 */
using App.Resources;
using GeometryGym.Ifc;
using System;
using System.Collections.Generic;

namespace DxfExport;

/// <summary>Creates an IfcGeographicElement for a terrain material region.</summary>
public static class GeographicElementFactory {
    /// <summary>
    /// Returns null when the track is null or its samples yield no mesh. In that case nothing is
    /// added to the type, material or classification links, so the caller must skip null results.
    /// The scale is the linear factor applied to the sample coordinates.
    /// </summary>
    public static IfcGeographicElement CreateGeographicElement(DatabaseIfc db, IfcBuildingStorey storey, Track track, double scale, IfcGeographicElementType elementType, Dictionary<Guid, IfcMaterial> materials, Dictionary<string, IfcClassificationReference> references, Dictionary<string, IfcClassification> classifications) {
        if (track == null) {
            return null;
        }
        MeshConverter.MeshResult meshResult = MeshConverter.BuildTerrainMesh(db, track.Samples, scale);
        if (meshResult == null) {
            return null;
        }
        // The colour style goes on the face set itself, so it has to follow a successful mesh
        // build.
        ElementWriter.ApplyColorStyle(db, meshResult.Mesh, track.DisplayColor);
        IfcGeographicElement element = new IfcGeographicElement(storey, MeshConverter.CreateDefaultPlacement(db), meshResult.ProductShape);
        element.PredefinedType = IfcGeographicElementTypeEnum.USERDEFINED;
        element.ObjectType = StringTable.CachedString710();
        IfcGeographicElement target = element;
        string name;
        // A region without a material name gets a fixed name instead of the prefix joined to an
        // empty string.
        if (!string.IsNullOrEmpty(track.MaterialName)) {
            name = string.Concat(StringTable.CachedString711(), track.MaterialName);
        } else {
            name = StringTable.CachedString712();
        }
        target.Name = name;
        new IfcRelDefinesByType(element, elementType);
        // Materials are shared per track identifier, so every element exported with the same
        // identifier and dictionary is linked to one IfcMaterial.
        IfcMaterial material = GetOrCreateMaterial(db, track, materials);
        IfcObjectDefinition[] materialTargets = new IfcObjectDefinition[1];
        materialTargets[0] = element;
        new IfcRelAssociatesMaterial(material, materialTargets);
        // Classification is optional: with no code, no reference or classification system is
        // created for this element.
        if (!string.IsNullOrEmpty(track.ClassificationCode)) {
            IfcClassificationReference reference = GetOrCreateClassificationReference(db, track, references, classifications);
            if (reference is IfcClassificationReference classificationReference) {
                IfcDefinitionSelect[] classifiedTargets = new IfcDefinitionSelect[1];
                classifiedTargets[0] = element;
                new IfcRelAssociatesClassification(classificationReference, classifiedTargets);
            }
        }
        IfcPropertyWriter.AddGeographicElementDetails(db, element, track, scale);
        // Track.Area is in the same units as the unscaled samples, so a linear factor has to be
        // squared. For example, with scale 0.001 an area of 2,000,000 becomes 2.
        IfcPropertyWriter.AddAreaQuantityIfPositive(db, element, track.Area * scale * scale);
        return element;
    }

    /// <summary>
    /// Results are cached by track identifier. Only the first track seen for an identifier sets the
    /// name, description and category, and later tracks with the same identifier get that material
    /// unchanged.
    /// </summary>
    private static IfcMaterial GetOrCreateMaterial(DatabaseIfc db, Track track, Dictionary<Guid, IfcMaterial> materials) {
        if (materials.TryGetValue(track.Identifier, out IfcMaterial existing)) {
            return existing;
        }
        // The name prefers IfcMaterialName, then MaterialName, then a fixed fallback when both are
        // empty.
        string materialName = string.IsNullOrEmpty(track.IfcMaterialName) ? track.MaterialName : track.IfcMaterialName;
        IfcMaterial material = new IfcMaterial(db, string.IsNullOrEmpty(materialName) ? StringTable.CachedString713() : materialName);
        if (!string.IsNullOrEmpty(track.Description)) {
            material.Description = track.Description;
        }
        if (!string.IsNullOrEmpty(track.Category)) {
            material.Category = track.Category;
        }
        materials[track.Identifier] = material;
        return material;
    }

    private static IfcClassificationReference GetOrCreateClassificationReference(DatabaseIfc db, Track track, Dictionary<string, IfcClassificationReference> references, Dictionary<string, IfcClassification> classifications) {
        // The key joins system and code with a separator, so the same code under two systems gives
        // two references. An empty system still takes part in the key before the default system
        // name is applied below.
        string key = track.ClassificationSystem + StringTable.GetString24() + track.ClassificationCode;
        if (references.TryGetValue(key, out IfcClassificationReference existing)) {
            return existing;
        }
        string systemName = string.IsNullOrEmpty(track.ClassificationSystem) ? StringTable.CachedString714() : track.ClassificationSystem;
        // Classification systems are cached separately by their resolved name, so several
        // references can hang off one IfcClassification.
        if (!classifications.TryGetValue(systemName, out IfcClassification classification)) {
            classification = new IfcClassification(db, systemName);
            classifications[systemName] = classification;
        }
        IfcClassificationReference reference = new IfcClassificationReference(classification);
        reference.Identification = track.ClassificationCode;
        // The reference takes the material name of the first track that creates it, and later
        // tracks with the same key reuse it as is.
        reference.Name = track.MaterialName;
        references[key] = reference;
        return reference;
    }
}
