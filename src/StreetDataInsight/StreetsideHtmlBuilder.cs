/*
 * Builds, in memory, a complete HTML page for a WebView2 host by filling five placeholders in a
 * constant template with the starting latitude, longitude, heading, pitch and radius. The page's
 * script asks the host for nearby bubbles with a 'requestNearby' message and takes in
 * 'bubblesData' replies. It indexes the bubbles with RBush, draws them on a Leaflet minimap, and
 * stitches each bubble's six faces of four tiles into 512-pixel canvases that become a Pannellum
 * cubemap. Once the first bubbles arrive, it selects the one nearest the starting point. It
 * reports each bubble the user shows with a 'bubbleSelected' message.
 */
using System;

namespace StreetDataInsight
{
    /// <summary>
    /// Genera la página HTML completa (Bing Streetside + Leaflet) en memoria,
    /// inyectando la posición inicial, el heading, el pitch y el radio de búsqueda
    /// que pide el nodo Grasshopper.
    /// </summary>
    internal static class StreetsideHtmlBuilder
    {
        /// <summary>
        /// Se usa un raw-string literal (""") en lugar de @"" porque el HTML/JS
        /// contiene &&, comillas dobles y backslashes; con @"" habría que escapar
        /// cada uno. Las UNICAS sustituciones son los cinco placeholders
        /// __INITIAL_*__.
        /// </summary>
        private const string RawTemplate = """

<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8'>
<title>Bing Streetside Viewer</title>
<link rel='stylesheet' href='https://cdn.jsdelivr.net/npm/pannellum@2.5.7/build/pannellum.css'>
<link rel='stylesheet' href='https://unpkg.com/leaflet@1.9.4/dist/leaflet.css'>
<script src='https://cdn.jsdelivr.net/npm/pannellum@2.5.7/build/pannellum.js'></script>
<script src='https://unpkg.com/leaflet@1.9.4/dist/leaflet.js'></script>
<script src='https://unpkg.com/rbush@3.0.1/rbush.min.js'></script>
<style>
  * { box-sizing: border-box; margin: 0; padding: 0; }
  html, body { width: 100%; height: 100%; overflow: hidden; background: #000; font-family: Arial, sans-serif; }
  #viewer { position: absolute; inset: 0; }

  #status {
    position: absolute; top: 10px; right: 10px; z-index: 1000;
    background: rgba(15,15,15,0.88); color: #ccc;
    padding: 6px 10px; border-radius: 6px; font-size: 11px;
    max-width: 240px; white-space: pre-line; line-height: 1.5;
  }

  #navButtons {
    position: absolute; bottom: 20px; left: 50%; transform: translateX(-50%);
    z-index: 1000; display: flex; gap: 10px;
  }
  #navButtons button {
    width: 48px; height: 48px; font-size: 20px;
    border-radius: 50%; border: none;
    background: rgba(15,15,15,0.85); color: #fff; cursor: pointer;
    transition: background 0.15s;
  }
  #navButtons button:hover:not(:disabled) { background: rgba(40,40,40,0.95); }
  #navButtons button:disabled { opacity: 0.3; cursor: default; }

  #minimap {
    position: absolute; bottom: 10px; right: 10px; z-index: 1000;
    width: 280px; height: 240px;
    border-radius: 8px; overflow: hidden;
    box-shadow: 0 2px 12px rgba(0,0,0,0.6);
    border: 1px solid rgba(255,255,255,0.15);
  }

  #stitcher-canvases {
    position: absolute; left: -9999px; top: 0;
    display: block; pointer-events: none;
  }

  #loadingOverlay {
    position: absolute; inset: 0; z-index: 500;
    background: rgba(0,0,0,0.6);
    display: flex; align-items: center; justify-content: center;
    color: #fff; font-size: 16px; letter-spacing: 1px;
    pointer-events: none; opacity: 0; transition: opacity 0.2s;
  }
  #loadingOverlay.visible { opacity: 1; pointer-events: all; }
  .spinner {
    width: 32px; height: 32px; border: 3px solid rgba(255,255,255,0.2);
    border-top-color: #fff; border-radius: 50%; animation: spin 0.7s linear infinite;
    margin-right: 12px;
  }
  @keyframes spin { to { transform: rotate(360deg); } }

  #preloadBar {
    position: absolute; bottom: 0; left: 0; right: 0; height: 3px; z-index: 600;
    background: rgba(255,255,255,0.08);
  }
  #preloadFill {
    height: 100%; width: 0; background: #55aaff;
    transition: width 0.3s ease; border-radius: 0 2px 2px 0;
  }
</style>
</head>
<body>

<div id='status'>Sin datos cargados</div>

<div id='loadingOverlay'>
  <div class='spinner'></div>
  <span id='loadingMsg'>Cargando panorama…</span>
</div>

<div id='preloadBar'><div id='preloadFill'></div></div>

<div id='viewer'></div>

<div id='navButtons'>
  <button id='btnPrev' onclick='stepDir(-1)' disabled>◄</button>
  <button id='btnNext' onclick='stepDir(1)'  disabled>►</button>
</div>

<div id='minimap'></div>

<div id='stitcher-canvases'>
  <canvas id='canvas_a_01'></canvas><canvas id='canvas_a_02'></canvas>
  <canvas id='canvas_a_03'></canvas><canvas id='canvas_a_10'></canvas>
  <canvas id='canvas_a_11'></canvas><canvas id='canvas_a_12'></canvas>
  <canvas id='canvas_b_01'></canvas><canvas id='canvas_b_02'></canvas>
  <canvas id='canvas_b_03'></canvas><canvas id='canvas_b_10'></canvas>
  <canvas id='canvas_b_11'></canvas><canvas id='canvas_b_12'></canvas>
</div>

<script>
// ─── Valores iniciales inyectados desde C# ────────────────────────────────────
const INITIAL_LAT     = __INITIAL_LAT__;
const INITIAL_LON     = __INITIAL_LON__;
const INITIAL_HEADING = __INITIAL_HEADING__;
const INITIAL_PITCH   = __INITIAL_PITCH__;
const LOAD_RADIUS_M   = __INITIAL_RADIUS__;

// ─── Constants ────────────────────────────────────────────────────────────────
const DEG2RAD    = Math.PI / 180;
const RESOLUTION = 512;
const FACE_KEYS  = ['01','02','03','10','11','12'];
const CANVAS_SETS = ['a', 'b'];
let   activeSlot  = 0;

// ─── State ────────────────────────────────────────────────────────────────────
let pannellumViewer = null;
let bubbles         = {};
let currentKey      = null;
let leafletMap      = null;
let rbushIndex      = null;
let firstSelection  = true; // para aplicar heading/pitch inicial solo una vez

// ─── Puente con C# ────────────────────────────────────────────────────────────
function notifyHost(payload) {
  try {
    window.chrome.webview.postMessage(JSON.stringify(payload));
  } catch (e) { /* fuera de WebView2, ignorar */ }
}

function requestNearby(lat, lon) {
  notifyHost({ type: 'requestNearby', lat, lon });
}

// El host (C#) entrega burbujas ya resueltas vía PostWebMessageAsJson.
window.chrome.webview.addEventListener('message', (event) => {
  let data = event.data;
  if (typeof data === 'string') {
    try { data = JSON.parse(data); } catch (e) { return; }
  }
  if (data && data.type === 'bubblesData') {
    ingestBubbles(data.bubbles || []);
  }
});

function ingestBubbles(list) {
  let added = 0;
  list.forEach(b => {
    if (bubbles[b.key]) return;
    bubbles[b.key] = {
      key: b.key,
      lat: b.lat,
      lon: b.lon,
      ca: b.heading || 0,
      pi: b.pitch || 0,
      ro: b.roll || 0,
      imageUrl: b.imageUrl,
      capturedAt: b.capturedAt || null
    };
    added++;
  });
  if (added > 0) {
    buildRBush();
    scheduleRedraw();
    updateStatus();
    updateNav();
  }
}

// ─── LEVEL 1: CubeMap Cache ───────────────────────────────────────────────────
const cubeCache  = {};
const inFlight   = {};
const slotQueue  = [Promise.resolve(), Promise.resolve()];
const MAX_CACHE  = 30;
const cacheOrder = [];

function cachePut(key, cubeMap) {
  if (cubeCache[key]) return;
  cubeCache[key] = cubeMap;
  cacheOrder.push(key);
  if (cacheOrder.length > MAX_CACHE) {
    const evict = cacheOrder.shift();
    delete cubeCache[evict];
  }
}

// ─── LEVEL 3: Tile Cache ───────────────────────────────────────────────────────
const tileCache  = {};
const MAX_TILES  = 500;
const tileOrder  = [];

function tileCachePut(url, img) {
  if (tileCache[url]) return;
  tileCache[url] = img;
  tileOrder.push(url);
  if (tileOrder.length > MAX_TILES) {
    const evict = tileOrder.shift();
    delete tileCache[evict];
  }
}

function setupCanvasSlot(slot) {
  const s = CANVAS_SETS[slot];
  FACE_KEYS.forEach(f => {
    const c = document.getElementById(`canvas_${s}_${f}`);
    c.width = c.height = RESOLUTION;
    c.getContext('2d').clearRect(0, 0, RESOLUTION, RESOLUTION);
  });
}

function loadTile(info, slot) {
  return new Promise(resolve => {
    const s = CANVAS_SETS[slot];
    const draw = (img) => {
      document.getElementById(`canvas_${s}_${info.face}`)
        .getContext('2d').drawImage(img, info.x, info.y);
      resolve('ok');
    };

    if (tileCache[info.url]) {
      draw(tileCache[info.url]);
      return;
    }

    const img = new Image();
    img.crossOrigin = 'anonymous';
    img.onload  = () => { tileCachePut(info.url, img); draw(img); };
    img.onerror = () => resolve('err');
    img.src = info.url;
  });
}

function qkToXY(qk) {
  let x = 0, y = 0, scale = 256;
  for (let i = qk.length; i > 0; i--) {
    const k = qk[i-1];
    x += (+(k==='1'||k==='3')) * scale;
    y += (+(k==='2'||k==='3')) * scale;
    scale *= 2;
  }
  return [x, y];
}

async function stitchFaces(bubble, slot) {
  setupCanvasSlot(slot);
  const qks  = ['0','1','2','3'];
  const s    = CANVAS_SETS[slot];
  const tiles = [];
  FACE_KEYS.forEach(face => {
    qks.forEach(qk => {
      const [x, y] = qkToXY(qk);
      tiles.push({ face, x, y,
        url: bubble.imageUrl.replace('{faceId}', face).replace('{tileId}', qk)
      });
    });
  });
  await Promise.all(tiles.map(t => loadTile(t, slot)));
  return FACE_KEYS.map(face =>
    document.getElementById(`canvas_${s}_${face}`).toDataURL('image/jpeg', 1.0)
  );
}

async function getCubeMap(bubble, slot) {
  const key = bubble.key;
  if (cubeCache[key]) return cubeCache[key];
  if (inFlight[key]) return inFlight[key];

  const s = slot ?? (activeSlot ^= 1);
  const run = slotQueue[s].then(() => stitchFaces(bubble, s));
  slotQueue[s] = run.catch(() => {});
  const promise = run.then(cm => {
    cachePut(key, cm);
    delete inFlight[key];
    return cm;
  });
  inFlight[key] = promise;
  return promise;
}

// ─── LEVEL 2: Preloading ──────────────────────────────────────────────────────
let preloadTimer = null;

async function preloadNeighbors(key) {
  clearTimeout(preloadTimer);
  preloadTimer = setTimeout(async () => {
    const nextKey = findNextSpatial(1, key);
    const prevKey = findNextSpatial(-1, key);
    let done = 0; const total = (nextKey ? 1 : 0) + (prevKey ? 1 : 0);
    if (!total) return;

    const setBar = (v) => { document.getElementById('preloadFill').style.width = (v*100)+'%'; };
    setBar(0);

    const tasks = [];
    if (nextKey && !cubeCache[nextKey] && !inFlight[nextKey])
      tasks.push(getCubeMap(bubbles[nextKey], 1).then(() => setBar(++done / total)));
    if (prevKey && !cubeCache[prevKey] && !inFlight[prevKey])
      tasks.push(getCubeMap(bubbles[prevKey], 0).then(() => setBar(++done / total)));

    await Promise.allSettled(tasks);
    setTimeout(() => setBar(0), 600);
  }, 300);
}

// ─── Pannellum viewer ─────────────────────────────────────────────────────────
async function showPanorama(bubble, preserveYaw) {
  let yaw = 0, pitch = 0;

  if (firstSelection) {
    // Solo en la primera burbuja mostrada se aplica la orientación inicial pedida desde Grasshopper.
    yaw = INITIAL_HEADING;
    pitch = INITIAL_PITCH;
    firstSelection = false;
  } else if (preserveYaw && pannellumViewer) {
    try { yaw = pannellumViewer.getYaw(); pitch = pannellumViewer.getPitch(); } catch(e) {}
  }

  showLoading(true, 'Cargando panorama…');

  const slot = activeSlot;
  activeSlot ^= 1;
  const cubeMap = await getCubeMap(bubble, slot);
  if (bubble.key !== currentKey) return;

  if (pannellumViewer) { try { pannellumViewer.destroy(); } catch(e) {} }

  pannellumViewer = pannellum.viewer('viewer', {
    type: 'cubemap',
    cubeMap,
    autoLoad: true,
    compass: true,
    northOffset: bubble.ca || 0,
    yaw,
    pitch,
    minHfov: 10, maxHfov: 90, hfov: 45,
    showZoomCtrl: true,
    showFullscreenCtrl: false
  });

  pannellumViewer.on('load', () => {
    showLoading(false);
    preloadNeighbors(bubble.key);
  });

  showLoading(false);
}

function showLoading(visible, msg) {
  const el = document.getElementById('loadingOverlay');
  el.classList.toggle('visible', visible);
  if (msg) document.getElementById('loadingMsg').textContent = msg;
}

// ─── LEVEL 5: RBush spatial index ─────────────────────────────────────────────
function buildRBush() {
  rbushIndex = new RBush();
  const items = Object.values(bubbles).map(b => ({
    minX: b.lon, minY: b.lat, maxX: b.lon, maxY: b.lat, key: b.key
  }));
  rbushIndex.load(items);
}

function rbushSearch(lat, lon, radiusDeg) {
  if (!rbushIndex) return [];
  return rbushIndex.search({
    minX: lon - radiusDeg, minY: lat - radiusDeg,
    maxX: lon + radiusDeg, maxY: lat + radiusDeg
  });
}

function geoMetersToLat(m)      { return m / 111320; }
function geoMetersToLon(m, lat) { return m / (111320 * Math.cos(lat * DEG2RAD)); }

function haversineMeters(lat1, lon1, lat2, lon2) {
  const R = 6371000;
  const phi1 = lat1 * DEG2RAD, phi2 = lat2 * DEG2RAD;
  const dphi = (lat2-lat1)*DEG2RAD, dlambda = (lon2-lon1)*DEG2RAD;
  const a = Math.sin(dphi/2)**2 + Math.cos(phi1)*Math.cos(phi2)*Math.sin(dlambda/2)**2;
  return R * 2 * Math.atan2(Math.sqrt(a), Math.sqrt(1-a));
}

function bearingDeg(lat1, lon1, lat2, lon2) {
  const phi1=lat1*DEG2RAD, phi2=lat2*DEG2RAD, dlambda=(lon2-lon1)*DEG2RAD;
  const y = Math.sin(dlambda)*Math.cos(phi2);
  const x = Math.cos(phi1)*Math.sin(phi2)-Math.sin(phi1)*Math.cos(phi2)*Math.cos(dlambda);
  return (Math.atan2(y,x)/DEG2RAD + 360) % 360;
}

function angularDiff(a, b) {
  const d = Math.abs(a - b) % 360;
  return d > 180 ? 360 - d : d;
}

function rotPt(p, ang, o) {
  const c=Math.cos(ang), s=Math.sin(ang), dx=p[0]-o[0], dy=p[1]-o[1];
  return [o[0]+dx*c-dy*s, o[1]+dx*s+dy*c];
}

function inPoly(pt, poly) {
  let inside = false;
  for (let i=0,j=poly.length-1; i<poly.length; j=i++) {
    const xi=poly[i][0],yi=poly[i][1],xj=poly[j][0],yj=poly[j][1];
    if (((yi>pt[1])!==(yj>pt[1]))&&(pt[0]<(xj-xi)*(pt[1]-yi)/(yj-yi)+xi)) inside=!inside;
  }
  return inside;
}

function findNextSpatial(stepBy, fromKey) {
  const selKey = fromKey ?? currentKey;
  const sel = bubbles[selKey];
  if (!sel) return null;

  const yaw = pannellumViewer ? (() => { try { return pannellumViewer.getYaw(); } catch(e){return 0;} })() : 0;
  const viewHeading = ((sel.ca||0) + yaw + 360) % 360;
  const travelDir   = stepBy === 1 ? viewHeading : (viewHeading + 180) % 360;

  const o = [sel.lon, sel.lat];

  const m = 50;
  let poly = [
    [o[0]+geoMetersToLon(m/4,o[1]), o[1]],
    [o[0]+geoMetersToLon(m*0.6,o[1]), o[1]+geoMetersToLat(m)],
    [o[0]-geoMetersToLon(m*0.6,o[1]), o[1]+geoMetersToLat(m)],
    [o[0]-geoMetersToLon(m/4,o[1]), o[1]],
  ];
  const ang = travelDir * DEG2RAD;
  poly = poly.map(p => rotPt(p, -ang, o));
  poly.push(poly[0]);

  const searchR = 100 / 111320;
  const candidates = rbushSearch(sel.lat, sel.lon, searchR);

  let bestKey = null, bestScore = Infinity;

  candidates.forEach(({ key }) => {
    if (key === selKey) return;
    const b = bubbles[key];
    if (!b) return;
    const loc = [b.lon, b.lat];
    if (!inPoly(loc, poly)) return;

    const distM  = haversineMeters(sel.lat, sel.lon, b.lat, b.lon);
    if (distM < 0.5) return;

    const bearing = bearingDeg(sel.lat, sel.lon, b.lat, b.lon);
    const bearingPenalty = angularDiff(travelDir, bearing);
    const headingPenalty = angularDiff(travelDir, b.ca || 0);

    const score = distM
      + bearingPenalty * 0.4
      + (headingPenalty > 60 ? headingPenalty * 0.15 : 0);

    if (score < bestScore) { bestScore = score; bestKey = key; }
  });

  return bestKey;
}

// ─── Minimap ───────────────────────────────────────────────────────────────────
let minimapCanvas = null;
let minimapCtx    = null;
let rafPending    = false;

function initMinimap() {
  leafletMap = L.map('minimap', {
    zoomControl: true,
    attributionControl: false,
    dragging: true,
    scrollWheelZoom: true
  }).setView([INITIAL_LAT, INITIAL_LON], 19);

  L.tileLayer('https://{s}.tile.openstreetmap.org/{z}/{x}/{y}.png', {
    maxZoom: 21
  }).addTo(leafletMap);

  const mapContainer = leafletMap.getContainer();
  minimapCanvas = document.createElement('canvas');
  minimapCanvas.style.cssText =
    'position:absolute;top:0;left:0;pointer-events:auto;z-index:450;';
  mapContainer.appendChild(minimapCanvas);

  function syncCanvasSize() {
    const sz = leafletMap.getSize();
    minimapCanvas.width  = sz.x;
    minimapCanvas.height = sz.y;
    scheduleRedraw();
  }
  leafletMap.on('resize', syncCanvasSize);
  leafletMap.on('move zoom moveend zoomend', scheduleRedraw);
  syncCanvasSize();

  minimapCtx = minimapCanvas.getContext('2d');

  minimapCanvas.addEventListener('click', e => {
    const rect = minimapCanvas.getBoundingClientRect();
    const x = e.clientX - rect.left;
    const y = e.clientY - rect.top;
    const clicked = hitTestBubbles(x, y);
    if (clicked) selectBubble(clicked);
  });

  // Cargar burbujas cercanas también cuando el usuario navega el minimapa manualmente.
  leafletMap.on('moveend', () => {
    const c = leafletMap.getCenter();
    requestNearby(c.lat, c.lng);
  });
}

function scheduleRedraw() {
  if (rafPending) return;
  rafPending = true;
  requestAnimationFrame(() => { rafPending = false; redrawMinimap(); });
}

function redrawMinimap() {
  if (!minimapCtx || !leafletMap) return;
  const ctx  = minimapCtx;
  const sz   = leafletMap.getSize();
  ctx.clearRect(0, 0, sz.x, sz.y);

  if (leafletMap.getZoom() < 14) return;

  const bounds = leafletMap.getBounds().pad(0.1);
  Object.values(bubbles).forEach(b => {
    if (!bounds.contains([b.lat, b.lon])) return;
    const pt = leafletMap.latLngToContainerPoint(L.latLng(b.lat, b.lon));
    drawBubbleMarker(ctx, pt.x, pt.y, b.ca || 0, b.key === currentKey);
  });
}

function drawBubbleMarker(ctx, cx, cy, heading, selected) {
  const FOV_HALF = 27.5 * DEG2RAD;
  const R_OUTER  = selected ? 16 : 11;
  const R_INNER  = selected ? 5  : 3.5;
  const angle = (heading - 90) * DEG2RAD;

  ctx.save();
  ctx.translate(cx, cy);

  ctx.beginPath();
  ctx.moveTo(0, 0);
  ctx.arc(0, 0, R_OUTER, angle - FOV_HALF, angle + FOV_HALF);
  ctx.closePath();
  if (selected) {
    ctx.fillStyle   = 'rgba(255, 119, 0, 0.75)';
    ctx.strokeStyle = 'rgba(200, 80, 0, 0.9)';
  } else {
    ctx.fillStyle   = 'rgba(85, 170, 255, 0.55)';
    ctx.strokeStyle = 'rgba(34, 102, 204, 0.8)';
  }
  ctx.lineWidth = 1;
  ctx.fill();
  ctx.stroke();

  ctx.beginPath();
  ctx.arc(0, 0, R_INNER, 0, Math.PI*2);
  ctx.fillStyle   = selected ? '#ff7700' : '#2266cc';
  ctx.strokeStyle = '#fff';
  ctx.lineWidth   = selected ? 1.5 : 1;
  ctx.fill();
  ctx.stroke();

  ctx.restore();
}

function hitTestBubbles(x, y) {
  const HIT_R = 12;
  let bestKey = null, bestD = Infinity;
  Object.values(bubbles).forEach(b => {
    const pt = leafletMap.latLngToContainerPoint([b.lat, b.lon]);
    const d  = Math.hypot(pt.x - x, pt.y - y);
    if (d < HIT_R && d < bestD) { bestD = d; bestKey = b.key; }
  });
  return bestKey;
}

// ─── Select & display a bubble ────────────────────────────────────────────────
async function selectBubble(key, preserveYaw) {
  if (!bubbles[key]) return;
  currentKey = key;
  const b = bubbles[key];

  await showPanorama(b, preserveYaw || false);
  if (currentKey !== key) return;

  if (leafletMap) leafletMap.panTo([b.lat, b.lon], { animate: true, duration: 0.4 });
  scheduleRedraw();
  updateNav();
  updateStatus();

  notifyHost({
    type: 'bubbleSelected',
    key: b.key,
    lat: b.lat,
    lon: b.lon,
    heading: b.ca || 0,
    pitch: b.pi || 0,
    roll: b.ro || 0
  });

  requestNearby(b.lat, b.lon);
}

// ─── Navigation ───────────────────────────────────────────────────────────────
async function stepDir(dir) {
  const nextKey = findNextSpatial(dir);
  if (!nextKey) {
    setStatus('Sin burbuja en esa dirección.\n' + coordStr(bubbles[currentKey]));
    return;
  }
  await selectBubble(nextKey, true);
}

// ─── Helpers ──────────────────────────────────────────────────────────────────
function coordStr(b) {
  if (!b) return '';
  return `${b.lat.toFixed(6)}, ${b.lon.toFixed(6)}`;
}

function updateStatus() {
  const b = bubbles[currentKey];
  const n = Object.keys(bubbles).length;
  const cached = Object.keys(cubeCache).length;
  setStatus(
    `${n} burbujas cargadas\n` +
    (b ? coordStr(b)+'\n' : '') +
    (b && b.capturedAt ? b.capturedAt.slice(0,7)+'\n' : '') +
    `cache: ${cached} cubemaps`
  );
}

function updateNav() {
  const has = Object.keys(bubbles).length > 0;
  document.getElementById('btnPrev').disabled = !has;
  document.getElementById('btnNext').disabled = !has;
}

function setStatus(msg) { document.getElementById('status').innerText = msg; }

// ─── Keyboard nav ─────────────────────────────────────────────────────────────
window.addEventListener('keydown', e => {
  if (['a','A','ArrowLeft'].includes(e.key))  stepDir(-1);
  if (['d','D','ArrowRight'].includes(e.key)) stepDir(1);
});

// ─── Boot ─────────────────────────────────────────────────────────────────────
window.addEventListener('load', () => {
  initMinimap();
  requestNearby(INITIAL_LAT, INITIAL_LON);
});

// Cuando llegan las primeras burbujas, seleccionar la más cercana al punto inicial.
let bootSelected = false;
const originalIngest = ingestBubbles;
ingestBubbles = function(list) {
  originalIngest(list);
  if (!bootSelected && Object.keys(bubbles).length > 0) {
    bootSelected = true;
    let bestKey=null, bestD=Infinity;
    Object.values(bubbles).forEach(b => {
      const d=(b.lat-INITIAL_LAT)**2+(b.lon-INITIAL_LON)**2;
      if (d<bestD) { bestD=d; bestKey=b.key; }
    });
    if (bestKey) selectBubble(bestKey, false);
  }
};
</script>
</body>
</html>

""";

        /// <summary>
        /// Each argument is written into the script as a bare JavaScript number literal, so it has
        /// to be a finite number. The latitude and longitude centre the minimap at zoom 19 and
        /// start the first nearby request. They also choose the first bubble, the one with the
        /// smallest squared degree distance to them. The heading and pitch become the Pannellum yaw
        /// and pitch only for the first panorama shown; later steps keep the current view instead.
        /// Yaw is measured within the panorama, which is rotated by the bubble's own heading as its
        /// north offset, so a heading of 0 faces that bubble's capture direction rather than true
        /// north.
        /// </summary>
        public static string Build(
            double initialLat,
            double initialLon,
            double initialHeading,
            double initialPitch,
            double radiusMeters)
        {
            // The invariant culture forces a dot as the decimal separator. Under a culture that
            // formats 40.4168 as "40,4168", the line would read const INITIAL_LAT = 40,4168; and
            // the comma would break the whole script. For example, Build(40.4168, -3.7038, 90, 0,
            // 50) yields const INITIAL_LAT = 40.4168; const INITIAL_LON = -3.7038; and a heading
            // of 90. None of the placeholder names contains another, so the order of the chained
            // Replace calls does not change the result. Each call scans the full template and
            // returns a new string.
            return RawTemplate
                .Replace("__INITIAL_LAT__", initialLat.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Replace("__INITIAL_LON__", initialLon.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Replace("__INITIAL_HEADING__", initialHeading.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Replace("__INITIAL_PITCH__", initialPitch.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Replace("__INITIAL_RADIUS__", radiusMeters.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
