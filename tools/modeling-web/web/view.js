// The WebGL view shared by the 3D editor page (index.html) and the portable export viewer
// (viewer.html): one GLB at a time, orbit controls, and PNG captures from a given angle.
import * as THREE from 'three';
import { OrbitControls } from 'three/examples/jsm/controls/OrbitControls.js';
import { GLTFLoader } from 'three/examples/jsm/loaders/GLTFLoader.js';
import { DRACOLoader } from 'three/examples/jsm/loaders/DRACOLoader.js';
import { MeshoptDecoder } from 'three/examples/jsm/libs/meshopt_decoder.module.js';

export function createView(container) {
  const renderer = new THREE.WebGLRenderer({ antialias: true, preserveDrawingBuffer: true });
  renderer.setPixelRatio(window.devicePixelRatio);
  container.appendChild(renderer.domElement);
  const scene = new THREE.Scene();
  scene.background = new THREE.Color(0x1b212b);
  scene.add(new THREE.HemisphereLight(0xffffff, 0x3a3f47, 1.6));
  const sun = new THREE.DirectionalLight(0xffffff, 2.2);
  sun.position.set(3, 5, 4);
  scene.add(sun);
  const camera = new THREE.PerspectiveCamera(45, 1, 0.01, 1000);
  camera.position.set(2.5, 1.6, 3);
  const controls = new OrbitControls(camera, renderer.domElement);
  const loader = new GLTFLoader();
  // Exports may be Draco- or meshopt-compressed; the Draco decoder files sit in ./draco/.
  const draco = new DRACOLoader();
  draco.setDecoderPath('./draco/');
  loader.setDRACOLoader(draco);
  loader.setMeshoptDecoder(MeshoptDecoder);
  let model = null, url = null, mode = 'material', radius = 1;

  function resize() {
    const width = container.clientWidth || 1, height = container.clientHeight || 1;
    renderer.setSize(width, height);
    camera.aspect = width / height;
    camera.updateProjectionMatrix();
  }
  new ResizeObserver(resize).observe(container);
  resize();
  renderer.setAnimationLoop(() => { controls.update(); renderer.render(scene, camera); });

  // Places the camera around the target: azimuth 0 looks from the front (+Z), elevation above the horizon.
  function orbit(azimuth, elevation, distance) {
    const a = THREE.MathUtils.degToRad(azimuth), e = THREE.MathUtils.degToRad(elevation);
    camera.position.copy(controls.target).add(new THREE.Vector3(Math.cos(e) * Math.sin(a), Math.sin(e), Math.cos(e) * Math.cos(a)).multiplyScalar(distance));
    camera.lookAt(controls.target);
  }
  const framing = () => radius / Math.sin(THREE.MathUtils.degToRad(camera.fov / 2)) * 1.1;

  // material: the GLB's own materials; clay: one grey material; wireframe: edges only.
  function setMode(next) {
    mode = ['clay', 'wireframe'].includes(next) ? next : 'material';
    model?.traverse((mesh) => {
      if (!mesh.isMesh) return;
      mesh.userData.material ??= mesh.material;
      mesh.material = mode === 'clay' ? new THREE.MeshStandardMaterial({ color: 0xb8b8b8, roughness: 0.8 })
        : mode === 'wireframe' ? new THREE.MeshBasicMaterial({ color: 0xd0e4ff, wireframe: true })
        : mesh.userData.material;
    });
  }

  // Loads a GLB (or clears the view for null). frame puts the camera back around the model.
  async function load(next, frame) {
    const gltf = next ? await loader.loadAsync(next) : null;
    if (model) scene.remove(model);
    model = gltf?.scene ?? null;
    url = next;
    if (!model) return;
    scene.add(model);
    setMode(mode);
    const sphere = new THREE.Box3().setFromObject(model).getBoundingSphere(new THREE.Sphere());
    radius = sphere.radius > 0 ? sphere.radius : 1;
    if (frame) { controls.target.copy(sphere.center); orbit(35, 20, framing()); }
  }

  // Renders one PNG at the given size and angle and returns it as a data URL; the view is then restored.
  function capture(options = {}) {
    const size = renderer.getSize(new THREE.Vector2()), ratio = renderer.getPixelRatio();
    const saved = camera.position.clone(), savedMode = mode;
    const width = options.width ?? 1024, height = options.height ?? 1024;
    setMode(options.mode ?? mode);
    if (options.azimuth !== undefined || options.elevation !== undefined)
      orbit(options.azimuth ?? 35, options.elevation ?? 20, framing());
    renderer.setPixelRatio(1);
    renderer.setSize(width, height, false);
    camera.aspect = width / height;
    camera.updateProjectionMatrix();
    renderer.render(scene, camera);
    const image = renderer.domElement.toDataURL('image/png');
    renderer.setPixelRatio(ratio);
    renderer.setSize(size.x, size.y);
    camera.aspect = size.x / size.y;
    camera.updateProjectionMatrix();
    camera.position.copy(saved);
    camera.lookAt(controls.target);
    setMode(savedMode);
    return image;
  }

  const state = () => ({ url, mode, camera: camera.position.toArray(), target: controls.target.toArray(), fov: camera.fov });
  return { load, setMode, capture, state };
}
