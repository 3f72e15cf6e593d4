// Builds dist/web/, which the App build copies to modeling/web/ beside the program (run after
// npm ci; the App build runs it): the 3D editor page (index.html, editor.js), the portable export
// viewer (viewer.html, viewer.js) with three.js bundled into each script, three's Draco decoder
// (draco/), THIRD-PARTY.txt, and optimize.cjs bundled with its packages so that node runs it there
// without node_modules.
import { build } from 'esbuild';
import { cpSync, mkdirSync, readFileSync, rmSync, writeFileSync } from 'node:fs';

const out = 'dist/web';
rmSync(out, { recursive: true, force: true });
mkdirSync(out, { recursive: true });
await build({ entryPoints: ['web/editor.js', 'web/viewer.js'], bundle: true, minify: true, format: 'iife', outdir: out, logLevel: 'warning' });
// sharp, the native image package behind @gltf-transform's texture functions (optimize.cjs calls
// none of them), can't be bundled: it resolves to an empty module.
const noSharp = {
  name: 'no-sharp',
  setup(b) {
    b.onResolve({ filter: /^sharp$/ }, () => ({ path: 'sharp', namespace: 'no-sharp' }));
    b.onLoad({ filter: /.*/, namespace: 'no-sharp' }, () => ({ contents: 'module.exports = {};' }));
  },
};
await build({ entryPoints: ['dist/optimize.cjs'], bundle: true, platform: 'node', format: 'cjs', outfile: `${out}/optimize.cjs`, plugins: [noSharp], logLevel: 'warning' });
for (const page of ['index.html', 'viewer.html']) cpSync(`web/${page}`, `${out}/${page}`);
cpSync('node_modules/three/examples/jsm/libs/draco/gltf', `${out}/draco`, { recursive: true });
writeFileSync(`${out}/THIRD-PARTY.txt`, 'editor.js and viewer.js include three.js (MIT, below) with its meshopt decoder (MIT, meshoptimizer by Arseny Kapoulkine);\n'
  + 'draco/ is the Draco decoder (Apache-2.0, Google).\n\n' + readFileSync('node_modules/three/LICENSE', 'utf8'));
