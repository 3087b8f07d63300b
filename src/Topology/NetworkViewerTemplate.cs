// NetworkViewerTemplate — embedded HTML/CSS/JS for the standalone MEP-network
// viewer. Written to disk by the BuildNetworkGraph command; the graph payload
// (network-data.js) sits next to it so the browser can load both without
// CORS complications.
//
// The viewer is intentionally self-contained: it uses Three.js via an
// importmap pointing at unpkg and a single ES module — no npm, no bundler.
// Requires internet on first load to fetch Three.js from the CDN.

namespace SelleLix.RevitPlugin.Topology
{
    /// <summary>
    /// Holds the viewer page as a single compile-time string with no state or methods. The page
    /// loads network-data.js by a relative path, so the written HTML file has to sit in the same
    /// folder as that data file.
    /// </summary>
    internal static class NetworkViewerTemplate
    {
        public const string Html = @"<!DOCTYPE html>
<html lang=""en"">
<head>
<meta charset=""utf-8"">
<title>MEP Network Graph</title>
<style>
  :root {
    --bg: #0d1117;
    --panel: rgba(22, 27, 34, 0.85);
    --panel-border: rgba(120, 130, 140, 0.25);
    --fg: #d7dde4;
    --muted: #8b96a3;
    --accent: #2dd4bf;
    --warn: #fb923c;
    --danger: #f87171;
  }
  html, body { margin: 0; padding: 0; height: 100%; background: var(--bg); color: var(--fg);
    font-family: -apple-system, BlinkMacSystemFont, ""Segoe UI"", Roboto, ""Inter"", sans-serif;
    overflow: hidden; }
  canvas { display: block; }

  .panel {
    position: absolute; background: var(--panel); border: 1px solid var(--panel-border);
    border-radius: 8px; padding: 12px 14px; backdrop-filter: blur(8px);
    font-size: 12px; line-height: 1.5;
  }
  #stats { top: 12px; left: 12px; min-width: 220px; }
  #stats h1 { margin: 0 0 6px 0; font-size: 13px; font-weight: 600; color: var(--accent); }
  #stats .row { display: flex; justify-content: space-between; gap: 12px; }
  #stats .row .k { color: var(--muted); }
  #stats .row .v { font-variant-numeric: tabular-nums; }
  #stats .warn { color: var(--warn); }

  #controls { top: 12px; right: 12px; min-width: 240px; }
  #controls h1 { margin: 0 0 8px 0; font-size: 13px; font-weight: 600; color: var(--accent); }
  #controls label { display: block; margin-top: 8px; color: var(--muted); font-size: 11px;
    text-transform: uppercase; letter-spacing: 0.05em; }
  #controls select, #controls input[type=range] {
    width: 100%; background: #1c2128; color: var(--fg); border: 1px solid var(--panel-border);
    border-radius: 4px; padding: 4px 6px; font-size: 12px; font-family: inherit;
  }
  #controls .toggle { display: flex; align-items: center; gap: 6px; margin-top: 8px; }
  #controls .toggle input { margin: 0; }
  #controls .toggle label { margin: 0; text-transform: none; letter-spacing: 0; font-size: 12px; color: var(--fg); }
  #controls .legend { margin-top: 10px; padding-top: 10px; border-top: 1px solid var(--panel-border);
    color: var(--muted); font-size: 11px; }

  #tooltip { bottom: 12px; left: 12px; max-width: 320px; display: none;
    border-color: var(--accent); }
  #tooltip strong { color: var(--accent); }
  #tooltip .warn { color: var(--danger); font-weight: 600; }

  #help { bottom: 12px; right: 12px; color: var(--muted); font-size: 11px;
    padding: 8px 12px; }
</style>
</head>
<body>

<div id=""stats"" class=""panel""></div>
<div id=""controls"" class=""panel"">
  <h1>View</h1>
  <label>Color by</label>
  <select id=""modeSel"">
    <option value=""component"">Connected component</option>
    <option value=""orphan"">Topological orphans</option>
    <option value=""system"">MEPSystem</option>
  </select>

  <label>Min component size</label>
  <input type=""range"" id=""minSize"" min=""1"" max=""100"" value=""1"">
  <div style=""text-align:right;color:var(--muted);font-size:11px;"" id=""minSizeLabel"">≥ 1</div>

  <div class=""toggle"">
    <input type=""checkbox"" id=""showPoints"" checked>
    <label for=""showPoints"">Show fittings/terminals</label>
  </div>
  <div class=""toggle"">
    <input type=""checkbox"" id=""onlyOrphans"">
    <label for=""onlyOrphans"">Only orphan systems</label>
  </div>

  <label>Focus system</label>
  <select id=""sysSel""><option value="""">— all —</option></select>

  <div class=""legend"">
    Drag = orbit • right-drag = pan • scroll = zoom<br>
    Hover for element details
  </div>
</div>

<div id=""tooltip"" class=""panel""></div>
<div id=""help"" class=""panel"">Three.js · Z-up · units = ft</div>

<script type=""importmap"">
{
  ""imports"": {
    ""three"": ""https://unpkg.com/three@0.160.0/build/three.module.js"",
    ""three/addons/"": ""https://unpkg.com/three@0.160.0/examples/jsm/""
  }
}
</script>
<script src=""network-data.js""></script>
<script type=""module"">
import * as THREE from 'three';
import { OrbitControls } from 'three/addons/controls/OrbitControls.js';

THREE.Object3D.DEFAULT_UP.set(0, 0, 1);

const data = window.GRAPH_DATA;
if (!data) {
  document.body.innerHTML = '<div style=""padding:24px;color:#f87171"">network-data.js not loaded — re-run the BuildNetworkGraph command from Revit.</div>';
  throw new Error('no data');
}
const { lines, points, components, systems, meta } = data;

// ─── Stats panel ──────────────────────────────────────
const statsEl = document.getElementById('stats');
statsEl.innerHTML = `
  <h1>${escapeHtml(meta.docTitle)}</h1>
  <div class=""row""><span class=""k"">elements</span><span class=""v"">${meta.elementCount.toLocaleString()}</span></div>
  <div class=""row""><span class=""k"">components</span><span class=""v"">${meta.componentCount.toLocaleString()}</span></div>
  <div class=""row""><span class=""k"">systems</span><span class=""v"">${meta.systemCount.toLocaleString()}</span></div>
  <div class=""row warn""><span class=""k"">orphan systems</span><span class=""v"">${meta.orphanSystemCount.toLocaleString()}</span></div>
`;

// ─── Scene + camera ───────────────────────────────────
const scene = new THREE.Scene();
scene.background = new THREE.Color(0x0d1117);

const camera = new THREE.PerspectiveCamera(45, innerWidth / innerHeight, 0.1, 200000);
const renderer = new THREE.WebGLRenderer({ antialias: true });
renderer.setSize(innerWidth, innerHeight);
renderer.setPixelRatio(devicePixelRatio);
document.body.appendChild(renderer.domElement);

const controls = new OrbitControls(camera, renderer.domElement);
controls.enableDamping = true;
controls.dampingFactor = 0.08;

const [minX, minY, minZ] = meta.bbox.min;
const [maxX, maxY, maxZ] = meta.bbox.max;
const cx = (minX + maxX) / 2, cy = (minY + maxY) / 2, cz = (minZ + maxZ) / 2;
const diag = Math.max(10, Math.hypot(maxX - minX, maxY - minY, maxZ - minZ));
camera.position.set(cx + diag * 0.7, cy - diag * 0.8, cz + diag * 0.6);
controls.target.set(cx, cy, cz);
camera.lookAt(cx, cy, cz);
controls.update();

// ─── Color logic ──────────────────────────────────────
// Golden-ratio hue stepping spreads colors well even for many components.
const PHI = 0.61803398875;
function hsl(i, sat, lum) {
  const c = new THREE.Color();
  c.setHSL((i * PHI) % 1, sat, lum);
  return c;
}

const compColors = {};
components.forEach((c, i) => { compColors[c.id] = hsl(i, 0.65, 0.55); });

const sysIndex = {};
systems.forEach((s, i) => { sysIndex[s.id] = i; });

const GRAY = new THREE.Color(0x2a2f37);
const ORPH = new THREE.Color(0xfb923c);  // orange
const DIM_ORPH = new THREE.Color(0x9a3412);
const HIDDEN = new THREE.Color(0x111418);

function colorFor(item, mode, visible) {
  if (!visible) return HIDDEN;
  if (mode === 'orphan') return item.orph ? ORPH : GRAY;
  if (mode === 'system') {
    if (!item.sysId) return GRAY;
    return hsl(sysIndex[item.sysId] ?? 0, 0.7, item.orph ? 0.55 : 0.5);
  }
  return compColors[item.comp] ?? GRAY;
}

// ─── Visibility predicate (driven by HUD filters) ─────
let state = { mode: 'component', minSize: 1, showPoints: true, onlyOrphans: false, sysFilter: '' };

const compSizeById = {};
components.forEach(c => { compSizeById[c.id] = c.size; });

function itemVisible(item) {
  if (state.onlyOrphans && !item.orph) return false;
  if (state.sysFilter && item.sysId !== state.sysFilter) return false;
  if ((compSizeById[item.comp] ?? 1) < state.minSize) return false;
  return true;
}

// ─── Line geometry ────────────────────────────────────
const linePositions = new Float32Array(lines.length * 6);
const lineColors = new Float32Array(lines.length * 6);
for (let i = 0; i < lines.length; i++) {
  const L = lines[i];
  linePositions[i*6+0] = L.a[0]; linePositions[i*6+1] = L.a[1]; linePositions[i*6+2] = L.a[2];
  linePositions[i*6+3] = L.b[0]; linePositions[i*6+4] = L.b[1]; linePositions[i*6+5] = L.b[2];
}
const lineGeom = new THREE.BufferGeometry();
lineGeom.setAttribute('position', new THREE.BufferAttribute(linePositions, 3));
lineGeom.setAttribute('color',    new THREE.BufferAttribute(lineColors, 3));
const lineMesh = new THREE.LineSegments(
  lineGeom,
  new THREE.LineBasicMaterial({ vertexColors: true })
);
scene.add(lineMesh);

// ─── Point geometry ───────────────────────────────────
const pointPositions = new Float32Array(points.length * 3);
const pointColors = new Float32Array(points.length * 3);
for (let i = 0; i < points.length; i++) {
  const P = points[i];
  pointPositions[i*3+0] = P.p[0];
  pointPositions[i*3+1] = P.p[1];
  pointPositions[i*3+2] = P.p[2];
}
const pointGeom = new THREE.BufferGeometry();
pointGeom.setAttribute('position', new THREE.BufferAttribute(pointPositions, 3));
pointGeom.setAttribute('color',    new THREE.BufferAttribute(pointColors, 3));
const pointMesh = new THREE.Points(
  pointGeom,
  new THREE.PointsMaterial({
    vertexColors: true,
    size: Math.max(0.4, diag / 600),
    sizeAttenuation: true,
  })
);
scene.add(pointMesh);

// ─── Recolor pass ─────────────────────────────────────
function applyColors() {
  for (let i = 0; i < lines.length; i++) {
    const L = lines[i];
    const visible = itemVisible(L);
    const c = colorFor(L, state.mode, visible);
    lineColors[i*6+0] = c.r; lineColors[i*6+1] = c.g; lineColors[i*6+2] = c.b;
    lineColors[i*6+3] = c.r; lineColors[i*6+4] = c.g; lineColors[i*6+5] = c.b;
  }
  lineGeom.attributes.color.needsUpdate = true;

  for (let i = 0; i < points.length; i++) {
    const P = points[i];
    const visible = state.showPoints && itemVisible(P);
    const c = colorFor(P, state.mode, visible);
    pointColors[i*3+0] = c.r; pointColors[i*3+1] = c.g; pointColors[i*3+2] = c.b;
  }
  pointGeom.attributes.color.needsUpdate = true;

  pointMesh.visible = state.showPoints;
}
applyColors();

// ─── HUD wire-up ──────────────────────────────────────
const modeSel = document.getElementById('modeSel');
const minSize = document.getElementById('minSize');
const minSizeLabel = document.getElementById('minSizeLabel');
const showPoints = document.getElementById('showPoints');
const onlyOrphans = document.getElementById('onlyOrphans');
const sysSel = document.getElementById('sysSel');

// Build system dropdown — orphans first, then by size.
for (const s of systems) {
  const opt = document.createElement('option');
  opt.value = s.id;
  opt.textContent = `${s.isTopologicalOrphan ? '⚠ ' : ''}${s.name} (${s.nodeCount}, ${s.componentIds.length} pcs)`;
  if (s.isTopologicalOrphan) opt.style.color = '#fb923c';
  sysSel.appendChild(opt);
}

modeSel.addEventListener('change', () => { state.mode = modeSel.value; applyColors(); });
minSize.addEventListener('input', () => {
  state.minSize = +minSize.value;
  minSizeLabel.textContent = `≥ ${state.minSize}`;
  applyColors();
});
showPoints.addEventListener('change', () => { state.showPoints = showPoints.checked; applyColors(); });
onlyOrphans.addEventListener('change', () => { state.onlyOrphans = onlyOrphans.checked; applyColors(); });
sysSel.addEventListener('change', () => {
  state.sysFilter = sysSel.value;
  applyColors();
  // Fit camera to selected system.
  if (state.sysFilter) {
    let mnx=Infinity, mny=Infinity, mnz=Infinity, mxx=-Infinity, mxy=-Infinity, mxz=-Infinity;
    const eat = (p) => {
      if (p[0]<mnx)mnx=p[0]; if (p[0]>mxx)mxx=p[0];
      if (p[1]<mny)mny=p[1]; if (p[1]>mxy)mxy=p[1];
      if (p[2]<mnz)mnz=p[2]; if (p[2]>mxz)mxz=p[2];
    };
    lines.forEach(L => { if (L.sysId === state.sysFilter) { eat(L.a); eat(L.b); } });
    points.forEach(P => { if (P.sysId === state.sysFilter) eat(P.p); });
    if (isFinite(mnx)) {
      const tx=(mnx+mxx)/2, ty=(mny+mxy)/2, tz=(mnz+mxz)/2;
      const d = Math.max(5, Math.hypot(mxx-mnx, mxy-mny, mxz-mnz));
      controls.target.set(tx, ty, tz);
      camera.position.set(tx + d*0.7, ty - d*0.8, tz + d*0.6);
      controls.update();
    }
  }
});

// ─── Raycast for hover tooltip ────────────────────────
const raycaster = new THREE.Raycaster();
raycaster.params.Line.threshold = Math.max(0.2, diag / 1500);
raycaster.params.Points.threshold = Math.max(0.3, diag / 1000);
const mouse = new THREE.Vector2(-2, -2);
let mouseClientX = 0, mouseClientY = 0;
addEventListener('mousemove', (e) => {
  mouseClientX = e.clientX; mouseClientY = e.clientY;
  mouse.x = (e.clientX / innerWidth) * 2 - 1;
  mouse.y = -(e.clientY / innerHeight) * 2 + 1;
});

const tooltipEl = document.getElementById('tooltip');
let frameCounter = 0;

function updateTooltip() {
  // Throttle raycast to every other frame.
  if (++frameCounter % 2 !== 0) return;
  raycaster.setFromCamera(mouse, camera);
  const lineHits = raycaster.intersectObject(lineMesh);
  const pointHits = state.showPoints ? raycaster.intersectObject(pointMesh) : [];
  let item = null;
  let pickDist = Infinity;
  if (lineHits.length > 0) {
    const idx = Math.floor(lineHits[0].index / 2);
    const L = lines[idx];
    if (itemVisible(L)) { item = L; pickDist = lineHits[0].distance; }
  }
  if (pointHits.length > 0 && pointHits[0].distance < pickDist) {
    const P = points[pointHits[0].index];
    if (itemVisible(P)) item = P;
  }
  if (item) {
    tooltipEl.style.display = 'block';
    tooltipEl.style.left  = Math.min(innerWidth  - 340, mouseClientX + 16) + 'px';
    tooltipEl.style.bottom = '';
    tooltipEl.style.top   = Math.min(innerHeight - 160, mouseClientY + 16) + 'px';
    tooltipEl.innerHTML = `
      <strong>${escapeHtml(item.kind)}</strong> &nbsp;<span style=""color:#8b96a3"">${escapeHtml(item.type)}</span><br>
      <span style=""color:#8b96a3"">id</span> ${escapeHtml(item.id)} · ${escapeHtml(item.cat)}<br>
      ${item.size ? `<span style=""color:#8b96a3"">size</span> ${escapeHtml(item.size)} · ` : ''}
      <span style=""color:#8b96a3"">connectors</span> ${item.conn}/${item.total}<br>
      <span style=""color:#8b96a3"">system</span> ${item.sysId ? escapeHtml(item.sysName) : '<em style=""color:#9a3412"">(no MEPSystem)</em>'}<br>
      <span style=""color:#8b96a3"">component</span> #${item.comp} (size ${compSizeById[item.comp] ?? '?'})
      ${item.orph ? '<br><span class=""warn"">⚠ in topological-orphan system</span>' : ''}
    `;
  } else {
    tooltipEl.style.display = 'none';
  }
}

// ─── Render loop ──────────────────────────────────────
function animate() {
  controls.update();
  updateTooltip();
  renderer.render(scene, camera);
  requestAnimationFrame(animate);
}
animate();

addEventListener('resize', () => {
  camera.aspect = innerWidth / innerHeight;
  camera.updateProjectionMatrix();
  renderer.setSize(innerWidth, innerHeight);
});

// ─── Helpers ──────────────────────────────────────────
function escapeHtml(s) {
  return String(s ?? '').replace(/[&<>""']/g, c => (
    { '&':'&amp;', '<':'&lt;', '>':'&gt;', '""':'&quot;', ""'"":'&#39;' }[c]
  ));
}
</script>
</body>
</html>";
    }
}
