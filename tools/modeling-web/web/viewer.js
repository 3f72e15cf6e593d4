// The portable viewer of an export folder (index.html there): reads asset.json and shows each
// exported GLB level in the same WebGL view as the 3D editor.
import { createView } from './view.js';

const $ = (id) => document.getElementById(id);
const view = createView($('view'));

async function show(level, frame) {
  $('info').textContent = `${level.file} · ${level.statistics?.triangles ?? '?'} triangles · ${level.bytes} bytes`;
  await view.load(level.file, frame);
}

async function start() {
  const manifest = await (await fetch('asset.json')).json();
  $('name').textContent = manifest.name;
  $('levels').replaceChildren(...manifest.levels.map((level, index) => new Option(`LOD ${index}`, index)));
  $('levels').addEventListener('change', (e) => show(manifest.levels[e.target.value], false).catch(fail));
  await show(manifest.levels[0], true);
}

const fail = (error) => { $('info').textContent = String(error?.message ?? error); };
start().catch(fail);
