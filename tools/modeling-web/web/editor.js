// The 3D editor page that ModelingWindow hosts in WebView2. It asks the window for everything:
// each request posts { action, id, data } and the window answers { id, ok, data | error }; the
// window also sends { action: "document" | "changed" | "error" } on its own.
import { createView } from './view.js';

const host = window.chrome.webview;
const $ = (id) => document.getElementById(id);
const view = createView($('view'));
const pending = new Map();
let nextId = 0, current = null;

const status = (text, error = false) => { $('status').textContent = text; $('status').className = error ? 'error' : ''; };
const fail = (error) => status(error?.message ?? String(error), true);

function request(action, data = {}) {
  const id = String(++nextId);
  return new Promise((resolve, reject) => {
    pending.set(id, { resolve, reject });
    host.postMessage({ action, id, data });
  });
}

host.addEventListener('message', ({ data: message }) => {
  if (message.id != null && pending.has(message.id)) {
    const { resolve, reject } = pending.get(message.id);
    pending.delete(message.id);
    if (message.ok) resolve(message.data); else reject(new Error(message.error));
  }
  else if (message.action === 'document') setDocument(message.data).catch(fail);
  else if (message.action === 'changed') refresh().catch(fail);
  else if (message.action === 'error') status(message.message, true);
});

// A file of the current document (an absolute path) as a /model-assets/ URL, or null outside its folder.
function assetUrl(path) {
  const folder = current.documentPath.replace(/[\\/][^\\/]*$/, '');
  if (!path.toLowerCase().startsWith(folder.toLowerCase())) return null;
  return current.assetBase + path.slice(folder.length + 1).split(/[\\/]/).map(encodeURIComponent).join('/');
}

// Shows an inspected document (the window adds assetBase and previewUrl) and loads its GLB.
async function setDocument(state) {
  const frame = current?.documentId !== state.documentId;
  current = state;
  const s = state.statistics ?? {};
  $('summary').textContent = `${state.name} · revision ${state.revision?.slice(0, 8) ?? 'none'} · ${s.objects ?? 0} objects, ${s.triangles ?? 0} triangles, ${s.vertices ?? 0} vertices`;
  $('objects').textContent = (state.objects ?? []).map((o) => `${o.id}  ${o.name ?? ''}  ${o.triangles ?? ''}`).join('\n');
  const restore = $('restoreTarget');
  restore.replaceChildren(
    ...Object.keys(state.checkpoints ?? {}).map((name) => new Option(`checkpoint: ${name}`, name)),
    ...(state.history ?? []).slice().reverse().map((r) => new Option(`${r.label} (${r.id.slice(0, 8)})`, r.id)));
  $('documents').value = state.documentId;
  await view.load(state.previewUrl ?? null, frame);
}

async function refresh() {
  const documents = await request('list');
  $('documents').replaceChildren(new Option('Choose a model…', ''), ...documents.map((d) => new Option(d.name, d.id)));
  $('documents').value = current?.documentId ?? '';
  if (current) await setDocument(await request('inspect', { documentId: current.documentId }));
  showJobs(await request('jobs'));
}

function showJobs(jobs) {
  $('jobs').replaceChildren(...jobs.slice(0, 20).map((job) => {
    const row = document.createElement('div');
    row.textContent = `${job.state} · ${job.message}${job.error ? ' · ' + job.error : ''} `;
    if (job.state === 'Queued' || job.state === 'Running') {
      const cancel = document.createElement('button');
      cancel.textContent = 'Cancel';
      cancel.onclick = () => request('cancel', { jobId: job.id }).catch(fail);
      row.append(cancel);
    }
    const path = job.result?.path;
    if (path?.endsWith('.png') && current?.documentId === job.documentId && assetUrl(path)) {
      const image = document.createElement('img');
      image.src = assetUrl(path);
      row.append(image);
    }
    if (job.result?.viewerPath) row.append(document.createTextNode(`Exported: ${job.result.viewerPath}`));
    return row;
  }));
}

// Follows a queued job with "job" until it ends.
async function follow(job) {
  while (job.state === 'Queued' || job.state === 'Running') {
    status(`${job.message} (${Math.round(job.progress * 100)}%)`);
    await new Promise((resolve) => setTimeout(resolve, 500));
    job = await request('job', { jobId: job.id });
  }
  if (job.state === 'Completed') status(job.result?.viewerPath ? `Exported to ${job.result.directory}` : 'Completed');
  else status(job.error ?? job.message, job.state === 'Failed');
  await refresh();
}

const documentId = () => current?.documentId ?? (() => { throw new Error('Create or open a model first.'); })();
const history = (action, value = null) => request('history', { documentId: documentId(), action, value, expectedRevision: current.revision }).then(setDocument);
const exportTo = (directory) => request('export', { documentId: documentId(), options: JSON.parse($('exportOptions').value), directory }).then(follow);
const chooseFile = (kind) => request('chooseFile', { kind });
const actions = {
  open: async () => { const path = await chooseFile('document'); if (path) await setDocument(await request('open', { path })); },
  create: async () => setDocument(await request('create', { name: $('name').value })),
  import: async () => {
    const id = documentId(), path = await chooseFile('model');
    if (path) await follow(await request('import', { documentId: id, expectedRevision: current.revision, path }));
  },
  reference: async () => {
    const id = documentId(), path = await chooseFile('image');
    if (path) await setDocument(await request('addReference', { documentId: id, path }));
  },
  apply: async () => follow(await request('apply', {
    documentId: documentId(), expectedRevision: current.revision, operations: JSON.parse($('operations').value), label: $('label').value,
  })),
  undo: () => history('undo'),
  redo: () => history('redo'),
  addCheckpoint: () => history('checkpoint', $('checkpoint').value),
  restore: () => history('restore', $('restoreTarget').value),
  render: async () => follow(await request('render', { documentId: documentId(), options: JSON.parse($('renderOptions').value) })),
  export: () => exportTo(null),
  exportTo: async () => { documentId(); const folder = await request('chooseFolder'); if (folder) await exportTo(folder); },
  capabilities: async () => { $('catalogue').textContent = JSON.stringify(await request('capabilities'), null, 2); },
};
for (const [id, action] of Object.entries(actions))
  $(id).addEventListener('click', () => Promise.resolve().then(action).catch(fail));
$('documents').addEventListener('change', (e) => {
  if (e.target.value) request('inspect', { documentId: e.target.value }).then(setDocument).catch(fail);
});
$('mode').addEventListener('change', (e) => view.setMode(e.target.value));

// ModelingWindow.CaptureAsync drives these three.
window.rentatorSetDocument = setDocument;
window.rentatorCapture = async (options) => view.capture(options ?? {});
window.rentatorViewState = () => ({ documentId: current?.documentId ?? null, revision: current?.revision ?? null, ...view.state() });

host.postMessage({ action: 'ready' });
refresh().catch(fail);
