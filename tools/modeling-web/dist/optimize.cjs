// Rentator's web optimizer, started by WebAssetOptimizer: node optimize.cjs <config.json>.
// The config is { path, resultPath, options }. The GLB at `path` is rewritten in place: simplified
// with meshoptimizer to options.ratio or options.targetTriangles (error-bounded by maxError, borders
// locked with lockBorders, objects in protectObjects left alone), identical materials merged with
// mergeMaterials, and compressed with EXT_meshopt_compression when options.compression is "meshopt".
// The result is checked with the Khronos glTF validator, and { statistics, sourceStatistics,
// validation } is written to `resultPath`. Any failure exits with code 1 and the error on stderr.
'use strict';
const fs = require('fs');
const { NodeIO } = require('@gltf-transform/core');
const { ALL_EXTENSIONS } = require('@gltf-transform/extensions');
const { dedup, meshopt, prune, simplifyPrimitive, weld } = require('@gltf-transform/functions');
const { MeshoptDecoder, MeshoptEncoder, MeshoptSimplifier } = require('meshoptimizer');
const validator = require('gltf-validator');

const TRIANGLES = 4;

const meshNodes = (document) => document.getRoot().listNodes().filter((node) => node.getMesh());
const sum = (items, count) => items.reduce((total, item) => total + count(item), 0);
const triangles = (mesh) => sum(mesh.listPrimitives().filter((p) => p.getMode() === TRIANGLES), (p) => (p.getIndices() ?? p.getAttribute('POSITION')).getCount() / 3);

// Triangles and vertices as drawn: a mesh used by several nodes counts once per node.
function statistics(document) {
  const nodes = meshNodes(document);
  return {
    triangles: sum(nodes, (node) => triangles(node.getMesh())),
    vertices: sum(nodes, (node) => sum(node.getMesh().listPrimitives(), (p) => p.getAttribute('POSITION')?.getCount() ?? 0)),
    objects: nodes.length,
  };
}

async function main() {
  const { path, resultPath, options = {} } = JSON.parse(fs.readFileSync(process.argv[2], 'utf8'));
  await Promise.all([MeshoptDecoder.ready, MeshoptEncoder.ready, MeshoptSimplifier.ready]);
  const io = new NodeIO().registerExtensions(ALL_EXTENSIONS)
    .registerDependencies({ 'meshopt.decoder': MeshoptDecoder, 'meshopt.encoder': MeshoptEncoder });
  const document = await io.read(path);
  const sourceStatistics = statistics(document);

  // Objects are named by the ids Blender writes into each node's extras.
  const protect = new Set(options.protectObjects ?? []);
  const nodes = meshNodes(document);
  const kept = new Set(nodes.filter((node) => protect.has(node.getExtras().rentator_id)).map((node) => node.getMesh()));
  const reducible = [...new Set(nodes.map((node) => node.getMesh()))].filter((mesh) => !kept.has(mesh));
  let ratio = options.ratio ?? 1;
  if (options.targetTriangles) {
    const reducibleTriangles = sum(nodes.filter((node) => !kept.has(node.getMesh())), (node) => triangles(node.getMesh()));
    ratio = (options.targetTriangles - (sourceStatistics.triangles - reducibleTriangles)) / Math.max(reducibleTriangles, 1);
  }
  ratio = Math.min(Math.max(ratio, 0), 1);
  if (ratio < 1) {
    await document.transform(weld());
    const settings = { simplifier: MeshoptSimplifier, ratio, error: options.maxError ?? 0.01, lockBorder: !!options.lockBorders };
    for (const mesh of reducible)
      for (const primitive of mesh.listPrimitives())
        // A primitive simplified down to nothing is dropped, as glTF allows no empty accessors.
        if (primitive.getMode() === TRIANGLES && simplifyPrimitive(primitive, settings).getIndices()?.getCount() === 0) primitive.dispose();
  }
  if (options.mergeMaterials) await document.transform(dedup());
  await document.transform(prune());
  if (options.compression === 'meshopt') await document.transform(meshopt({ encoder: MeshoptEncoder, level: 'medium' }));
  await io.write(path, document);

  const report = await validator.validateBytes(new Uint8Array(fs.readFileSync(path)));
  const validation = {
    validator: `glTF-Validator ${report.validatorVersion}`,
    valid: report.issues.numErrors === 0,
    errors: report.issues.numErrors,
    warnings: report.issues.numWarnings,
    messages: report.issues.messages.filter((m) => m.severity <= 1).slice(0, 20).map((m) => `${m.code} ${m.pointer ?? ''}: ${m.message}`),
  };
  fs.writeFileSync(resultPath, JSON.stringify({ statistics: statistics(document), sourceStatistics, validation }, null, 2));
}

main().catch((error) => {
  console.error(error?.stack ?? String(error));
  process.exit(1);
});
