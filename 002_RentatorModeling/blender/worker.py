"""Rentator's Blender worker. BlenderWorker runs it headless:

    blender -b --factory-startup --python-exit-code 1 --python worker.py -- request.json result.json

It reads one request (action inspect, apply, import, render or export), does the job and writes the
result object to result.json. Progress goes to stdout as "@progress <0..1> <message>"; a failure
prints "@error <message>" to stderr and exits with code 1 before anything is written, so a failed
batch leaves no new source behind. Coordinates in requests and results are glTF's: Y up, +Z toward
the front, metres, rotations as XYZ Euler angles in degrees. ModelingCapabilities describes this.
"""
import json, math, os, re, shutil, struct, sys, traceback, uuid
import bpy
from mathutils import Euler, Matrix, Vector

ID = "rentator_id"
G2B = Matrix(((1, 0, 0, 0), (0, 0, -1, 0), (0, 1, 0, 0), (0, 0, 0, 1)))  # glTF axes to Blender's
B2G = G2B.inverted()
REQUEST = {}
MODIFIERS = {"bevel": "BEVEL", "subdivision": "SUBSURF", "mirror": "MIRROR", "array": "ARRAY", "solidify": "SOLIDIFY", "boolean": "BOOLEAN"}


def progress(fraction, message):
    print(f"@progress {fraction:.3f} {message}", flush=True)


def to_blender(v): return G2B.to_3x3() @ Vector(v)
def to_gltf(v): return [round(c, 6) + 0.0 for c in B2G.to_3x3() @ Vector(v)]
def rounded(values): return [round(c, 6) + 0.0 for c in values]


def load():
    """Opens the revision's source, or starts an empty scene for a model with no revision yet."""
    if REQUEST.get("source"):
        bpy.ops.wm.open_mainfile(filepath=REQUEST["source"])
    else:
        bpy.ops.wm.read_factory_settings(use_empty=True)
    # Texture files live in the model's texture folder; a moved model folder finds them there again.
    root = REQUEST.get("textureRoot") or ""
    for image in bpy.data.images:
        if image.source == "FILE" and not image.packed_file and not os.path.exists(bpy.path.abspath(image.filepath)):
            candidate = os.path.join(root, re.split(r"[\\/]", image.filepath)[-1])
            if os.path.exists(candidate):
                image.filepath = candidate


def objects(): return list(bpy.context.scene.objects)


def ensure_ids():
    """Every object gets a stable id; copies and appended objects that repeat one get a fresh id."""
    seen = set()
    for o in objects():
        if o.get(ID) in seen or ID not in o:
            o[ID] = uuid.uuid4().hex[:12]
        seen.add(o[ID])


def find(object_id):
    for o in objects():
        if o.get(ID) == object_id:
            return o
    raise ValueError(f"No object has id {object_id!r}.")


def local(o):
    location, rotation, scale = (B2G @ o.matrix_basis @ G2B).decompose()
    return {"location": rounded(location), "rotation": [round(math.degrees(a), 4) + 0.0 for a in rotation.to_euler("XYZ")], "scale": rounded(scale)}


def set_local(o, location=None, rotation=None, scale=None):
    current = local(o)
    matrix = Matrix.LocRotScale(Vector(location if location is not None else current["location"]),
                                Euler([math.radians(a) for a in (rotation if rotation is not None else current["rotation"])], "XYZ"),
                                Vector(scale if scale is not None else current["scale"]))
    o.matrix_basis = G2B @ matrix @ B2G


def counts(o, depsgraph):
    if o.type != "MESH":
        return 0, 0
    evaluated = o.evaluated_get(depsgraph)
    mesh = evaluated.to_mesh()
    mesh.calc_loop_triangles()
    result = len(mesh.loop_triangles), len(mesh.vertices)
    evaluated.to_mesh_clear()
    return result


def statistics():
    depsgraph = bpy.context.evaluated_depsgraph_get()
    shown = [o for o in objects() if not o.hide_render]
    totals = [counts(o, depsgraph) for o in shown]
    return {"triangles": sum(t for t, _ in totals), "vertices": sum(v for _, v in totals), "objects": len(shown)}


def upstream_image(socket):
    """The image texture feeding a shader input, directly or through a normal map node."""
    for _ in range(3):
        if not socket.is_linked:
            return None
        node = socket.links[0].from_node
        if node.type == "TEX_IMAGE":
            return node.image
        socket = node.inputs.get("Color")
        if socket is None:
            return None
    return None


def socket(bsdf, *names):
    return next(bsdf.inputs[n] for n in names if n in bsdf.inputs)


def principled(material):
    if not material.use_nodes:
        return None
    return next((n for n in material.node_tree.nodes if n.type == "BSDF_PRINCIPLED"), None)


def describe_material(material):
    result = {"name": material.name}
    bsdf = principled(material)
    if bsdf is None:
        return result
    emission = socket(bsdf, "Emission", "Emission Color")
    result.update(baseColor=rounded(socket(bsdf, "Base Color").default_value), metallic=round(socket(bsdf, "Metallic").default_value, 6),
                  roughness=round(socket(bsdf, "Roughness").default_value, 6), emission=rounded(emission.default_value[:3]),
                  emissionStrength=round(socket(bsdf, "Emission Strength").default_value, 6), alpha=round(socket(bsdf, "Alpha").default_value, 6))
    for key, name in (("baseColorTexture", "Base Color"), ("normalTexture", "Normal")):
        image = upstream_image(socket(bsdf, name))
        if image is not None:
            result[key] = re.split(r"[\\/]", image.filepath)[-1] or image.name
    return result


def describe(o, depsgraph):
    triangles, vertices = counts(o, depsgraph)
    kinds = {v: k for k, v in MODIFIERS.items()}
    return {"id": o[ID], "name": o.name, "type": o.type.lower(), "parent": o.parent.get(ID) if o.parent else None, **local(o),
            "dimensions": [abs(c) for c in to_gltf(o.dimensions)], "visible": not o.hide_render,
            "modifiers": [{"name": m.name, "type": kinds.get(m.type, m.type.lower())} for m in o.modifiers],
            "materials": [s.material.name for s in o.material_slots if s.material], "triangles": triangles, "vertices": vertices}


def summary():
    depsgraph = bpy.context.evaluated_depsgraph_get()
    used = {s.material for o in objects() for s in o.material_slots if s.material}
    return {"objects": [describe(o, depsgraph) for o in objects()], "materials": [describe_material(m) for m in bpy.data.materials if m in used],
            "statistics": statistics()}


def store(path):
    """Copies an image file into the model's texture folder and returns its path there."""
    root = REQUEST["textureRoot"]
    os.makedirs(root, exist_ok=True)
    target = os.path.join(root, os.path.basename(path))
    if os.path.abspath(path) != os.path.abspath(target):
        shutil.copyfile(path, target)
    return target


def texture(path, colorspace="sRGB"):
    image = bpy.data.images.load(store(path), check_existing=True)
    image.colorspace_settings.name = colorspace
    return image


def collect_textures():
    """Image files an import referenced from elsewhere are copied into the model's texture folder."""
    for image in bpy.data.images:
        path = bpy.path.abspath(image.filepath) if image.source == "FILE" and not image.packed_file else ""
        if path and os.path.exists(path):
            image.filepath = store(path)


# ---- operations (the catalogue ModelingCapabilities lists) ----

def place(o, op):
    object_id = op.get("id") or uuid.uuid4().hex[:12]
    if any(x.get(ID) == object_id for x in objects() if x is not o):
        raise ValueError(f"Object id {object_id!r} is already used.")
    o[ID] = object_id
    if op.get("name"):
        o.name = op["name"]
    if op.get("parent"):
        o.parent = find(op["parent"])
    set_local(o, op.get("location"), op.get("rotation"), op.get("scale"))
    if op.get("material"):
        assign_material({"object": object_id, "material": op["material"]})


PRIMITIVES = {
    "cube": lambda s: bpy.ops.mesh.primitive_cube_add(size=1),
    "plane": lambda s: bpy.ops.mesh.primitive_plane_add(size=1),
    "uv_sphere": lambda s: bpy.ops.mesh.primitive_uv_sphere_add(radius=0.5, segments=s or 32, ring_count=max(3, (s or 32) // 2)),
    "ico_sphere": lambda s: bpy.ops.mesh.primitive_ico_sphere_add(radius=0.5, subdivisions=s or 2),
    "cylinder": lambda s: bpy.ops.mesh.primitive_cylinder_add(radius=0.5, depth=1, vertices=s or 32),
    "cone": lambda s: bpy.ops.mesh.primitive_cone_add(radius1=0.5, depth=1, vertices=s or 32),
    "torus": lambda s: bpy.ops.mesh.primitive_torus_add(major_radius=0.5, minor_radius=0.125, major_segments=s or 48, minor_segments=12),
}


def add_primitive(op):
    kind = op.get("type", "cube")
    if kind not in PRIMITIVES:
        raise ValueError(f"Unknown primitive type {kind!r}.")
    PRIMITIVES[kind](op.get("segments"))
    place(bpy.context.active_object, op)


def add_mesh(op):
    mesh = bpy.data.meshes.new(op.get("name") or "Mesh")
    mesh.from_pydata([to_blender(v) for v in op["vertices"]], [], op["faces"])
    mesh.validate()
    o = bpy.data.objects.new(mesh.name, mesh)
    bpy.context.scene.collection.objects.link(o)
    place(o, op)


def set_vertices(op):
    mesh = find(op["object"]).data
    if len(op["indices"]) != len(op["positions"]):
        raise ValueError("indices and positions must have the same length.")
    for index, position in zip(op["indices"], op["positions"]):
        mesh.vertices[index].co = to_blender(position)
    mesh.update()


def transform(op): set_local(find(op["object"]), op.get("location"), op.get("rotation"), op.get("scale"))
def rename(op): find(op["object"]).name = op["name"]
def delete(op): bpy.data.objects.remove(find(op["object"]), do_unlink=True)


def duplicate(op):
    source = find(op["object"])
    copy = source.copy()
    if source.data is not None:
        copy.data = source.data.copy()
    del copy[ID]
    for collection in source.users_collection:
        collection.objects.link(copy)
    place(copy, op)


def parent(op):
    o = find(op["object"])
    bpy.context.view_layer.update()  # world matrices catch up with this batch's edits
    world = o.matrix_world.copy()
    o.parent = find(op["parent"]) if op.get("parent") else None
    o.matrix_world = world


def shade(op):
    for polygon in find(op["object"]).data.polygons:
        polygon.use_smooth = bool(op.get("smooth", True))


def material(op):
    m = bpy.data.materials.get(op["name"]) or bpy.data.materials.new(op["name"])
    m.use_nodes = True
    bsdf = principled(m)
    nodes, links = m.node_tree.nodes, m.node_tree.links
    if "baseColor" in op:
        color = list(op["baseColor"]) + [1.0] * (4 - len(op["baseColor"]))
        socket(bsdf, "Base Color").default_value = color
        m.diffuse_color = color
    for key, name in (("metallic", "Metallic"), ("roughness", "Roughness"), ("emissionStrength", "Emission Strength"), ("alpha", "Alpha")):
        if key in op:
            socket(bsdf, name).default_value = op[key]
    if "emission" in op:
        socket(bsdf, "Emission", "Emission Color").default_value = list(op["emission"])[:3] + [1.0]
    if op.get("alpha", 1) < 1:
        m.blend_method = "BLEND"
    if op.get("baseColorTexture"):
        node = nodes.new("ShaderNodeTexImage")
        node.image = texture(op["baseColorTexture"])
        links.new(node.outputs["Color"], socket(bsdf, "Base Color"))
    if op.get("normalTexture"):
        node, normal = nodes.new("ShaderNodeTexImage"), nodes.new("ShaderNodeNormalMap")
        node.image = texture(op["normalTexture"], "Non-Color")
        links.new(node.outputs["Color"], normal.inputs["Color"])
        links.new(normal.outputs["Normal"], socket(bsdf, "Normal"))


def assign_material(op):
    data = find(op["object"]).data
    data.materials.clear()
    data.materials.append(bpy.data.materials[op["material"]])


def add_modifier(op):
    o, kind = find(op["object"]), op.get("type")
    if kind not in MODIFIERS:
        raise ValueError(f"Unknown modifier type {kind!r}.")
    m = o.modifiers.new(op.get("name") or kind, MODIFIERS[kind])
    if kind == "bevel":
        m.width, m.segments = op.get("width", 0.02), op.get("segments", 2)
    elif kind == "subdivision":
        m.levels = m.render_levels = op.get("levels", 1)
    elif kind == "mirror":  # glTF x, y, z are Blender's X, Z, Y
        axes = op.get("axis", "x")
        m.use_axis = ["x" in axes, "z" in axes, "y" in axes]
    elif kind == "array":
        m.count, m.relative_offset_displace = op.get("count", 2), to_blender(op.get("offset", [1, 0, 0]))
    elif kind == "solidify":
        m.thickness = op.get("thickness", 0.01)
    else:  # boolean: the cutter stays in the model, hidden from renders and exports
        m.operation, m.object = op.get("operation", "difference").upper(), find(op["with"])
        m.object.hide_render, m.object.display_type = True, "WIRE"


def remove_modifier(op):
    o = find(op["object"])
    o.modifiers.remove(o.modifiers[op["name"]])


def apply_modifiers(op):
    o = find(op["object"])
    mesh = bpy.data.meshes.new_from_object(o.evaluated_get(bpy.context.evaluated_depsgraph_get()))
    o.modifiers.clear()
    o.data = mesh


OPERATIONS = {f.__name__: f for f in (add_primitive, add_mesh, set_vertices, transform, rename, duplicate, delete, parent, shade,
                                      material, assign_material, add_modifier, remove_modifier, apply_modifiers)}


# ---- actions ----

def export_glb(path, draco=False):
    if draco:
        from io_scene_gltf2.io.com.gltf2_io_draco_compression_extension import dll_exists
        if not dll_exists(quiet=True):
            raise RuntimeError("Draco compression needs Blender's Draco library (extern_draco), which this Blender lacks.")
    bpy.ops.export_scene.gltf(filepath=path, export_format="GLB", export_apply=True, export_extras=True, use_renderable=True,
                              export_draco_mesh_compression_enable=draco)


def commit(extra):
    """Saves the edited scene as the new revision's source and its preview GLB, returning its summary."""
    ensure_ids()
    collect_textures()
    progress(0.9, "Saving the revision")
    bpy.ops.wm.save_as_mainfile(filepath=REQUEST["blendOutput"])
    export_glb(REQUEST["output"])
    return {**summary(), **extra}


def inspect():
    load()
    result = summary()
    if REQUEST.get("objectId"):
        o = find(REQUEST["objectId"])
        result["object"] = describe(o, bpy.context.evaluated_depsgraph_get())
        if o.type == "MESH":
            result["object"]["mesh"] = {"vertices": [to_gltf(v.co) for v in o.data.vertices], "edges": [list(e.vertices) for e in o.data.edges],
                                        "faces": [list(p.vertices) for p in o.data.polygons]}
    return result


def apply():
    load()
    ensure_ids()
    operations = REQUEST["operations"]
    for index, op in enumerate(operations):
        name = op.get("op")
        progress(index / len(operations), f"Operation {index + 1}/{len(operations)}: {name}")
        if name not in OPERATIONS:
            raise ValueError(f"Operation {index + 1}: unknown operation {name!r}.")
        try:
            OPERATIONS[name](op)
        except Exception as error:
            raise RuntimeError(f"Operation {index + 1} ({name}): {error}") from error
    return commit({"operations": len(operations)})


def import_():
    load()
    path = REQUEST["input"]
    extension = os.path.splitext(path)[1].lower()
    progress(0.1, "Importing " + os.path.basename(path))
    if extension in (".glb", ".gltf"):
        import numpy  # Blender 3.4's glTF importer still uses numpy.bool, which NumPy 1.24 removed
        if "bool" not in numpy.__dict__:
            numpy.bool = bool
        bpy.ops.import_scene.gltf(filepath=path)
    elif extension == ".obj":
        bpy.ops.wm.obj_import(filepath=path)
    elif extension == ".stl":
        bpy.ops.import_mesh.stl(filepath=path)
    elif extension == ".fbx":
        bpy.ops.import_scene.fbx(filepath=path)
    elif extension == ".blend":
        with bpy.data.libraries.load(path) as (source, target):
            target.objects = source.objects
        for o in target.objects:
            if o is not None:
                bpy.context.scene.collection.objects.link(o)
    else:
        raise ValueError(f"Unsupported model format {extension!r}: use GLB, glTF, OBJ, STL, FBX or BLEND.")
    return commit({"imported": os.path.basename(path)})


def bounds():
    points = [B2G.to_3x3() @ (o.matrix_world @ Vector(c)) for o in objects() if o.type == "MESH" and not o.hide_render for c in o.bound_box]
    if not points:
        return Vector((0, 0, 0)), 1.0
    low, high = Vector([min(p[i] for p in points) for i in range(3)]), Vector([max(p[i] for p in points) for i in range(3)])
    return (low + high) / 2, max((high - low).length / 2, 0.01)


def render():
    options = REQUEST.get("options") or {}
    load()
    scene = bpy.context.scene
    width, height = int(options.get("width", 1024)), int(options.get("height", 1024))
    mode, final = options.get("mode", "material"), options.get("quality", "preview") == "final"
    center, radius = bounds()
    target = Vector(options.get("target") or center)
    camera = bpy.data.cameras.new("RentatorCamera")
    short_side = 2 * math.atan(math.tan(camera.angle / 2) * min(width, height) / max(width, height))
    distance = float(options.get("distance") or radius / math.sin(short_side / 2) * 1.05)
    if options.get("projection", "perspective") == "orthographic":
        camera.type, camera.ortho_scale = "ORTHO", 2.1 * radius * max(width, height) / min(width, height)
    elif options.get("projection", "perspective") != "perspective":
        raise ValueError("projection must be perspective or orthographic.")
    camera.clip_start, camera.clip_end = min(0.01, distance / 100), distance + 4 * radius + 100
    azimuth, elevation = math.radians(options.get("azimuth", 35)), math.radians(options.get("elevation", 20))
    direction = Vector((math.sin(azimuth) * math.cos(elevation), math.sin(elevation), math.cos(azimuth) * math.cos(elevation)))
    position = target + direction * distance
    rig = bpy.data.objects.new("RentatorCamera", camera)
    scene.collection.objects.link(rig)
    rig.location, rig.rotation_euler = to_blender(position), (-to_blender(direction)).to_track_quat("-Z", "Y").to_euler()
    scene.camera = rig
    scene.world = scene.world or bpy.data.worlds.new("RentatorWorld")
    scene.world.use_nodes = False
    result = {"path": REQUEST["output"], "width": width, "height": height, "mode": mode, "projection": camera.type.lower().replace("persp", "perspective"),
              "camera": {"position": rounded(position), "target": rounded(target), "distance": round(distance, 6)}}
    if mode == "material":
        scene.render.engine = "BLENDER_EEVEE"
        scene.eevee.taa_render_samples, scene.eevee.use_soft_shadows = (64, True) if final else (16, False)
        scene.eevee.use_bloom = bool(options.get("bloom"))
        scene.world.color = (0.05, 0.05, 0.06)
        sun = bpy.data.objects.new("RentatorSun", bpy.data.lights.new("RentatorSun", "SUN"))
        sun.data.energy = 3
        sun.rotation_euler = (math.radians(40), 0, math.radians(30))
        scene.collection.objects.link(sun)
    elif mode in ("clay", "silhouette", "ids", "wireframe"):
        scene.render.engine = "BLENDER_WORKBENCH"
        shading = scene.display.shading
        scene.display.render_aa = "OFF" if mode == "ids" else "8" if final else "FXAA"
        shading.light, shading.color_type = ("STUDIO", "SINGLE") if mode in ("clay", "wireframe") else ("FLAT", "SINGLE" if mode == "silhouette" else "OBJECT")
        shading.single_color = (0.0, 0.0, 0.0) if mode == "silhouette" else (0.8, 0.8, 0.8)
        scene.world.color = (1.0, 1.0, 1.0) if mode == "silhouette" else (0.05, 0.05, 0.06) if mode != "ids" else (0.0, 0.0, 0.0)
        if mode in ("ids", "silhouette"):  # unmanaged, undithered colours: each ids pixel names its object via result["ids"]
            scene.view_settings.view_transform, scene.render.dither_intensity = "Raw", 0
        if mode == "ids":
            result["ids"] = {}
            for index, o in enumerate(o for o in objects() if o.type == "MESH"):
                rgb = [((index + 1) * k % 251 + 4) / 255 for k in (67, 131, 199)]
                o.color = rgb + [1.0]
                result["ids"][o[ID]] = "#" + "".join(f"{round(c * 255):02x}" for c in rgb)
        if mode == "wireframe":
            for o in objects():
                if o.type == "MESH":
                    o.modifiers.new("RentatorWireframe", "WIREFRAME").thickness = radius * 0.006
    else:
        raise ValueError("mode must be material, clay, silhouette, ids or wireframe.")
    scene.render.resolution_x, scene.render.resolution_y, scene.render.resolution_percentage = width, height, 100
    scene.render.film_transparent = bool(options.get("transparent"))
    scene.render.image_settings.file_format = "PNG"
    scene.render.image_settings.color_mode = "RGBA" if options.get("transparent") else "RGB"
    scene.render.filepath = REQUEST["output"]
    progress(0.2, "Rendering")
    bpy.ops.render.render(write_still=True)
    return result


def validate(path):
    """Checks the GLB container: header, JSON chunk, and that every buffer view lies inside the binary chunk."""
    data, errors = open(path, "rb").read(), []
    magic, version, length = struct.unpack_from("<III", data)
    if magic != 0x46546C67 or version != 2 or length != len(data):
        errors.append("Invalid GLB header.")
    json_length = struct.unpack_from("<I", data, 12)[0]
    gltf = json.loads(data[20:20 + json_length])
    binary = struct.unpack_from("<I", data, 20 + json_length)[0] if len(data) > 20 + json_length else 0
    for index, view in enumerate(gltf.get("bufferViews", [])):
        if view.get("byteOffset", 0) + view["byteLength"] > binary:
            errors.append(f"bufferViews[{index}] lies outside the binary chunk.")
    return {"validator": "Rentator GLB container check", "valid": not errors, "errors": errors}


def export():
    options = REQUEST.get("options") or {}
    load()
    source = statistics()
    protect = set(options.get("protectObjects") or [])
    depsgraph = bpy.context.evaluated_depsgraph_get()
    reducible = [o for o in objects() if o.type == "MESH" and not o.hide_render and o[ID] not in protect]
    reducible_triangles = sum(counts(o, depsgraph)[0] for o in reducible)
    ratio = float(options.get("ratio", 1))
    if options.get("targetTriangles"):
        ratio = (options["targetTriangles"] - (source["triangles"] - reducible_triangles)) / max(reducible_triangles, 1)
    ratio = min(max(ratio, 0.0), 1.0)
    for o in reducible:
        if options.get("planarAngle"):
            planar = o.modifiers.new("RentatorPlanar", "DECIMATE")
            planar.decimate_type, planar.angle_limit = "DISSOLVE", math.radians(options["planarAngle"])
        if ratio < 1:
            o.modifiers.new("RentatorCollapse", "DECIMATE").ratio = ratio
    if options.get("textureSize"):
        limit = int(options["textureSize"])
        for image in bpy.data.images:
            if max(image.size) > limit:
                scale = limit / max(image.size)
                image.scale(max(1, round(image.size[0] * scale)), max(1, round(image.size[1] * scale)))
    progress(0.5, "Writing GLB")
    export_glb(REQUEST["output"], options.get("compression") == "draco")
    return {"path": REQUEST["output"], "statistics": statistics(), "sourceStatistics": source, "validation": validate(REQUEST["output"])}


ACTIONS = {"inspect": inspect, "apply": apply, "import": import_, "render": render, "export": export}

try:
    arguments = sys.argv[sys.argv.index("--") + 1:]
    with open(arguments[0], encoding="utf-8") as request_file:
        REQUEST.update(json.load(request_file))
    if REQUEST.get("action") not in ACTIONS:
        raise ValueError(f"Unknown action {REQUEST.get('action')!r}.")
    outcome = ACTIONS[REQUEST["action"]]()
    with open(arguments[1], "w", encoding="utf-8") as result_file:
        json.dump(outcome, result_file)
except Exception as failure:
    traceback.print_exc()
    print("@error " + " ".join(str(failure).split()), file=sys.stderr, flush=True)
    sys.exit(1)
