/*
 * Exposes a fixed JSON catalogue of modeling operations, coordinate conventions, material
 * channels, and preview and export options, with a leading flag that reports whether the modeling
 * backend can run. The catalogue lives as a raw string constant. Describe is the only entry point:
 * it parses that text into a new JsonObject on every call and prepends the flag. Nothing is cached
 * or shared between calls, so the methods need no call order. The C# here checks nothing against
 * the catalogue; its values are descriptive text that assistants read when they build apply
 * batches or preview and export requests.
 */
using System.Text.Json.Nodes;

namespace Rentator.Modeling;

/// <summary>
/// What the modeling tools understand, for assistants that author models: the operations of an
/// apply batch, the coordinate conventions, the material channels and the preview and export
/// options. It describes exactly what the Blender worker script (blender/worker.py) and the web
/// optimizer (tools/modeling-web/dist/optimize.cjs) implement.
/// </summary>
internal static class ModelingCapabilities
{
    /// <summary>
    /// The raw string literal strips the indentation of its closing quotes from every line, so the
    /// JSON text starts at the opening brace. It must stay valid JSON with an object at the top. A
    /// syntax error only shows up when Describe runs: Parse then throws a JsonException. A
    /// top-level array or value makes AsObject throw instead. Defaults written here, such as bevel
    /// width 0.02 or export levels [1, 0.5, 0.2], are plain strings. The parser never turns them
    /// into numbers, so editing them changes only what readers are told.
    /// </summary>
    private const string Catalogue = """
    {
      "coordinates": {
        "upAxis": "+Y", "frontAxis": "+Z", "handedness": "right", "units": "metres",
        "rotation": "XYZ Euler angles in degrees",
        "transforms": "location, rotation and scale are local to the parent object (the scene when none), as in the exported glTF nodes",
        "vertices": "mesh vertex positions are in the object's local space"
      },
      "objects": "Every object has a stable id; operations name an existing object by that id in 'object'. Creating operations take an optional unique 'id' (one is made otherwise), 'name', 'location', 'rotation', 'scale', 'parent' (an object id) and 'material' (a material name). Inspect a document to read ids, transforms, dimensions, modifiers, materials and statistics; inspect with objectId for that mesh's vertices, edges and faces.",
      "batch": "apply takes a JSON array of operations run in order. It is all-or-nothing: if one fails, no revision is written and the error names the operation.",
      "operations": [
        { "op": "add_primitive", "parameters": { "type": "cube | plane | uv_sphere | ico_sphere | cylinder | cone | torus (default cube)", "segments": "optional: segments (uv_sphere, cylinder, cone, torus) or subdivisions (ico_sphere)" },
          "description": "Adds a unit primitive: cube and plane 1 m wide, spheres, cylinder and cone 1 m across and 1 m tall along +Y, torus 1 m across; the plane faces +Y. Scale it to size. Takes the creating parameters." },
        { "op": "add_mesh", "parameters": { "vertices": "[[x,y,z], ...]", "faces": "[[i,j,k,...], ...] vertex indices, counter-clockwise seen from the front" },
          "description": "Adds a mesh object built from the given vertices and faces. Takes the creating parameters." },
        { "op": "set_vertices", "parameters": { "object": "id", "indices": "[vertex index, ...]", "positions": "[[x,y,z], ...] one per index" },
          "description": "Moves mesh vertices (indices as inspect lists them)." },
        { "op": "transform", "parameters": { "object": "id", "location": "optional [x,y,z]", "rotation": "optional [x,y,z] degrees", "scale": "optional [x,y,z]" },
          "description": "Sets the given parts of the object's local transform; the others stay." },
        { "op": "rename", "parameters": { "object": "id", "name": "text" }, "description": "Renames an object; its id stays." },
        { "op": "duplicate", "parameters": { "object": "id" },
          "description": "Copies an object with its own copy of the mesh (not its children). Takes the creating parameters for the copy." },
        { "op": "delete", "parameters": { "object": "id" }, "description": "Deletes an object." },
        { "op": "parent", "parameters": { "object": "id", "parent": "id, or null to unparent" },
          "description": "Sets or clears the parent, keeping the object where it is in the world." },
        { "op": "shade", "parameters": { "object": "id", "smooth": "true (default) or false" }, "description": "Smooth or flat shading for every face." },
        { "op": "material", "parameters": { "name": "material name", "baseColor, metallic, roughness, emission, emissionStrength, alpha, baseColorTexture, normalTexture": "optional, see materialChannels" },
          "description": "Creates the named material or updates the given channels of it (see materialChannels)." },
        { "op": "assign_material", "parameters": { "object": "id", "material": "material name" }, "description": "Gives the whole object this one material." },
        { "op": "add_modifier", "parameters": { "object": "id", "type": "bevel | subdivision | mirror | array | solidify | boolean", "name": "optional, defaults to the type" },
          "settings": {
            "bevel": { "width": "metres, default 0.02", "segments": "default 2" },
            "subdivision": { "levels": "default 1" },
            "mirror": { "axis": "axes to mirror across, any of x, y, z (e.g. \"xz\"), default x" },
            "array": { "count": "default 2", "offset": "[x,y,z] step relative to the object's size, default [1,0,0]" },
            "solidify": { "thickness": "metres, default 0.01" },
            "boolean": { "with": "id of the cutting object, which is then hidden from renders and exports", "operation": "union | difference | intersect (default difference)" }
          },
          "description": "Adds a non-destructive modifier; renders, statistics and exports show its result." },
        { "op": "remove_modifier", "parameters": { "object": "id", "name": "modifier name" }, "description": "Removes a modifier." },
        { "op": "apply_modifiers", "parameters": { "object": "id" }, "description": "Bakes all of the object's modifiers into its mesh." }
      ],
      "materialChannels": {
        "model": "metallic-roughness PBR, exported as glTF materials",
        "baseColor": "[r,g,b] or [r,g,b,a], linear 0-1",
        "metallic": "0-1", "roughness": "0-1",
        "emission": "[r,g,b], linear 0-1", "emissionStrength": "multiplier, default 1",
        "alpha": "0-1; below 1 the material blends",
        "baseColorTexture": "path of a PNG or JPEG image, copied into the model's textures folder",
        "normalTexture": "path of a tangent-space normal map image, copied into the model's textures folder"
      },
      "import": { "formats": ["glb", "gltf", "obj", "stl", "fbx", "blend"], "description": "Adds the file's objects to the model as a new revision; image files it refers to are copied into the textures folder." },
      "preview": {
        "format": "PNG",
        "options": {
          "azimuth": "degrees around +Y, 0 looks from the front (+Z), default 35",
          "elevation": "degrees above the horizon, default 20",
          "target": "[x,y,z] point looked at, default the centre of the visible meshes",
          "distance": "metres from the target, default framing the visible meshes",
          "width": "pixels, default 1024", "height": "pixels, default 1024",
          "projection": "perspective (default) | orthographic",
          "quality": "preview (default) | final: more samples and soft shadows (material) or antialiasing (other modes)",
          "mode": "material (default, lit PBR) | clay (grey studio light) | silhouette (black on white) | ids (flat, one colour per object; the result maps object ids to colours) | wireframe",
          "transparent": "true for a transparent background (RGBA)",
          "bloom": "true for bloom on emissive surfaces (material mode)"
        }
      },
      "export": {
        "format": "GLB (glTF 2.0 binary), Y-up, metres, with embedded textures; the editable master is not reduced",
        "options": {
          "levels": "LOD levels: ratios (default [1, 0.5, 0.2]) or objects whose keys override these options for one level; 1-8 levels",
          "ratio": "share of triangles to keep, 0-1",
          "targetTriangles": "triangle budget for the whole asset; overrides ratio",
          "simplification": "errorBounded (default: meshoptimizer, stops at maxError and keeps normal and UV seams, so flat-shaded faces stay) | collapse (Blender's collapse decimation, stronger, no error bound)",
          "maxError": "errorBounded only: largest error as a share of the mesh radius, 0-1, default 0.01",
          "lockBorders": "errorBounded only: keep mesh borders in place",
          "protectObjects": "[object id, ...] left at full detail",
          "planarAngle": "degrees: first dissolves nearly flat faces within this angle",
          "textureSize": "largest texture side in pixels; larger textures are scaled down",
          "mergeMaterials": "merges identical materials (compression none or meshopt)",
          "compression": "none (default) | meshopt (EXT_meshopt_compression) | draco (KHR_draco_mesh_compression, written by Blender with collapse simplification; needs Blender's Draco library)"
        },
        "result": "each level reports its measured statistics, the source statistics and a validation report"
      }
    }
    """;

    /// <summary>
    /// Builds the description handed to callers. blenderAvailable becomes a JSON boolean property,
    /// and the rest of the object is the parsed catalogue in its written key order.
    /// </summary>
    public static JsonObject Describe(bool blenderAvailable)
    {
        // Parsing again on each call gives every caller its own mutable tree. A JsonNode can
        // belong to only one parent, so one shared instance would throw as soon as a second caller
        // attached it to a larger document. Edits made by one caller would also leak into the
        // next. The null-forgiving operator holds because the constant is never the JSON literal
        // null.
        var description = JsonNode.Parse(Catalogue)!.AsObject();
        // Inserting at index 0 makes "blenderAvailable" serialize before "coordinates". The bool
        // converts implicitly to a JsonValue. Insert rejects a key that already exists, so the
        // catalogue itself must not define "blenderAvailable".
        description.Insert(0, "blenderAvailable", blenderAvailable);
        return description;
    }
}
