// Torsaren E3 console page: reads the token from /api/health, polls /api/state and posts commands.
'use strict';
const CHANNELS = ['hdmi', 'sdi', 'pip', 'uvc'];
const PHASES = ['Idle', 'Connecting', 'Authenticating', 'Online', 'Reconnecting', 'AuthFailed', 'Offline'];
const $ = id => document.getElementById(id);
let token = '', signals = [], snapshot = {}, lastState = {}, filled = '', streamsShown = '';

function selection() { return { channel: Number($('channel').value), bank: Number($('bank').value) }; }

// Resolves a signals.json path the way E3RuntimeBridge.E3Value does.
function value(path) {
  const s = selection();
  path = path.split('channel.').join('channels.' + CHANNELS[s.channel - 1] + '.')
    .split('.bank.').join(s.bank === 1 ? '.main.' : '.sub.');
  let node = snapshot;
  for (const part of path.split('.')) node = node !== null && typeof node === 'object' ? node[part] : undefined;
  return node;
}

function text(v) { return v === undefined || v === null ? '' : typeof v === 'object' ? JSON.stringify(v) : String(v); }

function cell(row, content) { const td = row.insertCell(); td.textContent = text(content); return td; }

async function post(body) {
  $('result').textContent = body.action + '...';
  let reply;
  try {
    const response = await fetch('/api/command', {
      method: 'POST',
      headers: { 'Content-Type': 'application/json', 'X-E3-Token': token },
      body: JSON.stringify(Object.assign(selection(), body))
    });
    reply = await response.json().catch(() => ({}));
    if (!reply.status) reply.status = 'FAIL';
    if (!reply.message) reply.message = reply.error || 'HTTP ' + response.status;
  } catch (e) {
    reply = { status: 'FAIL', message: 'Console unreachable.' };
  }
  $('result').textContent = body.action + ': ' + reply.status + ' - ' + reply.message;
  $('result').className = reply.status;
  await poll();
  return reply;
}

function fields(form) {
  const data = {};
  for (const el of form.elements) if (el.name) data[el.name] = el.type === 'checkbox' ? el.checked : el.type === 'number' ? Number(el.value) : el.value;
  return data;
}

// Fills the video and record forms from the snapshot once per channel and bank.
function fill() {
  const s = selection(), key = s.channel + '/' + s.bank, video = (value('channel.video') || {})[s.bank === 1 ? 'main' : 'sub'], rec = snapshot.recordSettings;
  if (filled === key || !video || !rec) return;
  filled = key;
  const v = $('video').elements, r = $('recordSettings').elements;
  v.codec.value = video.codec; v.rateControl.value = video.mode;
  v.bitrate.value = text(video.mode === 'VBR' ? video.maxBitrate : video.bitrate);
  v.width.value = text(video.picWidth); v.height.value = text(video.picHeight);
  v.fps.value = text(video.fps); v.gop.value = text(video.gop);
  r.format.value = rec.format; r.prefix.value = text(rec.file_prefix); r.split.value = rec.limit_type;
  if (rec.limit_type === 'time-loop') r.limit.value = rec.limit_time / 60;
  if (rec.limit_type === 'size-loop') r.limit.value = rec.limit_size;
  if (snapshot.hostname) $('rename').elements.name.value = snapshot.hostname;
}

// The stream rows are rebuilt only when they change, so a click is not lost to a poll.
function renderStreams(list) {
  if (JSON.stringify(list) === streamsShown) return;
  streamsShown = JSON.stringify(list);
  const streams = $('streams');
  while (streams.rows.length > 1) streams.deleteRow(1);
  list.forEach((stream, i) => {
    const row = streams.insertRow(), page = Math.floor(i / 6) + 1, slot = i % 6 + 1;
    for (const v of [page, slot, stream.id, stream.name, stream.type, stream.status, stream.enable]) cell(row, v);
    const actions = row.insertCell();
    for (const start of [true, false]) {
      const button = document.createElement('button');
      button.textContent = start ? 'Start' : 'Stop';
      button.onclick = () => post({ action: 'stream', page: page, row: slot, id: String(stream.id), start: start });
      actions.appendChild(button);
    }
  });
}

function render(state) {
  lastState = state;
  snapshot = state.snapshot || {};
  $('notice').textContent = state.runtimeNotice || '';
  $('state').textContent = (state.online ? 'Online' : PHASES[state.connection] || 'Offline') +
    (state.authenticated ? ', authenticated' : '') + (state.busy ? ', busy' : '') + (state.uncertain ? ', uncertain' : '');
  $('state').className = state.online ? 'PASS' : 'FAIL';
  $('message').textContent = [state.endpoint, state.error ? 'error ' + state.error : '', state.message,
    state.updatedUtc ? 'updated ' + state.updatedUtc : ''].filter(Boolean).join(' | ');

  const values = $('values');
  values.textContent = '';
  for (const signal of signals) {
    const row = values.insertRow();
    cell(row, signal.label).className = 'label';
    cell(row, value(signal.path));
  }

  renderStreams(value('channel.streams') || []);

  const events = $('events');
  events.textContent = '';
  for (const e of (state.events || []).slice().reverse()) {
    const li = document.createElement('li');
    li.className = e.status;
    li.textContent = e.timestampUtc + ' ' + e.action + ': ' + e.status + ' - ' + e.message;
    events.appendChild(li);
  }
  fill();
}

async function poll() {
  try { render(await (await fetch('/api/state')).json()); }
  catch (e) { $('state').textContent = 'Console unreachable'; $('state').className = 'FAIL'; }
}

// Each form's id is the action it posts.
for (const id of ['connect', 'requestMode', 'video', 'recordSettings', 'rename']) {
  $(id).onsubmit = event => { event.preventDefault(); post(Object.assign({ action: id }, fields($(id)))); };
}
for (const button of document.querySelectorAll('button[data-action]')) {
  button.onclick = () => post(button.dataset.start ? { action: button.dataset.action, start: button.dataset.start === 'true' }
    : { action: button.dataset.action });
}
$('channel').onchange = $('bank').onchange = () => { filled = ''; render(lastState); };

(async () => {
  token = (await (await fetch('/api/health')).json()).token;
  signals = await (await fetch('signals.json')).json();
  await poll();
  setInterval(poll, 1000);
})();
