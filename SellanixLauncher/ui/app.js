// The launcher's page: draws what the host sends and sends back what the player does.
'use strict';

const S = {};                       // the host's state parts, as last received
let screen = 'loading';
const $ = id => document.getElementById(id);

// ---------------------------------------------------------------- the bridge

function send(o) { window.external.sendMessage(JSON.stringify(o)); }
function cmd(c, fields) { send(Object.assign({ t: 'cmd', c }, fields || {})); }

window.onerror = (msg, src, line) => { try { send({ t: 'log', s: 'error: ' + msg + ' (' + src + ':' + line + ')' }); } catch (e) { } };
window.addEventListener('unhandledrejection', e => send({ t: 'log', s: 'error: ' + e.reason }));

window.external.receiveMessage(text => {
  let m;
  try { m = JSON.parse(text); } catch (e) { send({ t: 'log', s: 'bad message from the host' }); return; }
  try { receive(m); } catch (e) { send({ t: 'log', s: 'error: ' + m.t + ': ' + (e.stack || e) }); }
});
send({ t: 'ready' });

function receive(m) {
  switch (m.t) {
    case 'hello': break;
    case 'state':
      for (const k of Object.keys(m)) {
        if (k === 't') continue;
        if (k === 'rando' && m.rando && !m.rando.schema && S.rando && S.rando.schema) m.rando.schema = S.rando.schema;
        S[k] = m[k];
        (parts[k] || (() => { }))();
      }
      break;
    case 'go': show(m.s, true); break;
    case 'toast': toast(m.html, m.sfx); break;
    case 'sfx': sound(m.id); break;
    case 'copy': copy(m.text); break;
    case 'choice': choice(m); break;
    case 'ask': ask(m); break;
    case 'check': checkLine(m); break;
    case 'work': work(m); break;
    case 'log': { const pre = $('work-log'); pre.textContent += m.lines.join('\n') + '\n'; pre.scrollTop = pre.scrollHeight; break; }
    case 'bench': bench(m); break;
  }
}

// ---------------------------------------------------------------- small helpers

function el(tag, props, ...kids) {
  const e = document.createElement(tag);
  for (const [k, v] of Object.entries(props || {})) {
    if (k === 'on') for (const [ev, f] of Object.entries(v)) e.addEventListener(ev, f);
    else if (k === 'html') e.innerHTML = v;
    else if (v !== undefined && v !== null && v !== false) e[k] = v;
  }
  for (const kid of kids) if (kid !== null && kid !== undefined) e.append(kid);
  return e;
}
function button(label, f, cls) { return el('button', { textContent: label, className: cls || '', on: { click: f } }); }
function fill(id, ...kids) { const e = $(id); e.replaceChildren(...kids.filter(k => k)); return e; }
function text(id, t) { $(id).textContent = t == null ? '' : t; }

// An act: "go:X" opens a screen, "open:X" opens a place, any other is a command.
function act(a) {
  if (!a) return;
  if (a.startsWith('go:')) show(a.slice(3));
  else if (a.startsWith('open:')) cmd('open', { arg: a.slice(5) });
  else cmd(a);
}

// ---------------------------------------------------------------- screens

const entry = {
  settings: () => cmd('settings.list'),
  saves: () => cmd('saves.list'),
  mods: () => cmd('mods.list', { tab: S.mods ? S.mods.tab : 'browse', q: $('mods-q').value }),
  rando: () => cmd('rando.open'),
};

function show(name, fromHost) {
  if (!$('s-' + name)) return;
  for (const s of document.querySelectorAll('main > section')) s.hidden = s.id !== 's-' + name;
  if (name !== screen) send({ t: 'log', s: 'shows ' + name });
  screen = name;
  cmd('screen', { s: name });
  if (!fromHost && entry[name]) entry[name]();
}

for (const b of document.querySelectorAll('[data-go]')) b.addEventListener('click', () => show(b.dataset.go));
for (const b of document.querySelectorAll('[data-cmd]')) b.addEventListener('click', () => cmd(b.dataset.cmd));

// ---------------------------------------------------------------- toasts, dialogs, sound, clipboard

function toast(html, kind) {
  const t = el('div', { className: 'toast ' + (kind || ''), html });
  $('toasts').append(t);
  setTimeout(() => t.remove(), 6000);
  if (kind) sound(kind);
}

function copy(t) {
  const area = el('textarea', { value: t });
  document.body.append(area);
  area.select();
  try { document.execCommand('copy'); } catch (e) { }
  area.remove();
  if (navigator.clipboard) navigator.clipboard.writeText(t).catch(() => { });
  toast('Copied');
}

function dialog(title, body, buttons) {
  text('dlg-title', title);
  fill('dlg-body', body);
  fill('dlg-buttons', ...buttons);
  $('dialog').hidden = false;
}
function closeDialog() { $('dialog').hidden = true; }

// A question with buttons: every button answers, with the id and ctx received.
function ask(m) {
  dialog(m.title, el('div', { html: m.html }), m.buttons.map(b =>
    button(b.label, () => { closeDialog(); cmd(m.reply, { id: b.id, ctx: m.ctx }); }, b.main ? 'main' : '')));
}

// A choice from a list; Cancel sends nothing.
function choice(m) {
  const name = 'choice' + Date.now();
  const list = el('div', {}, el('div', { html: m.text }), ...m.options.map(o =>
    el('label', {}, el('input', { type: 'radio', name, value: o.id, checked: o.sel }), ' ' + o.name,
      o.sub ? el('span', { className: 'muted', textContent: ' · ' + o.sub }) : null)));
  dialog(m.title, list, [
    button(m.ok || 'Choose', () => {
      const picked = list.querySelector('input:checked');
      if (!picked) return;
      closeDialog();
      cmd(m.reply, { id: picked.value, ctx: m.ctx });
    }, 'main'),
    button('Cancel', closeDialog)]);
}

const music = new Audio();
music.loop = true;
let mediaV = null;
function media() {
  const m = S.media || {};
  const logo = $('logo');
  logo.hidden = !m.art;
  if (m.art) logo.src = 'img/game/Logo_USEU_00.png?v=' + m.v;
  if (m.music && mediaV !== m.v) { music.src = 'audio/saria.wav?v=' + m.v; volumes(); music.play().catch(() => { }); }
  if (!m.music) music.pause();
  mediaV = m.v;
}
function volumes() {
  const s = S.sound || { music: 0.4, sfx: 0.7, muted: false };
  music.volume = s.muted ? 0 : s.music;
}
function sound(id) {
  const s = S.sound || { sfx: 0.7 };
  if (!(S.media || {}).sfx || s.muted) return;
  const a = new Audio('audio/' + id + '.wav?v=' + S.media.v);
  a.volume = s.sfx;
  a.play().catch(() => { });
}
document.addEventListener('click', () => { if ((S.media || {}).music && music.paused && music.src) music.play().catch(() => { }); }, { once: true });
function sendSound(change) {
  const s = Object.assign({ music: 0.4, sfx: 0.7, muted: false }, S.sound, change);
  S.sound = s;
  volumes();
  cmd('sound', s);
}

// ---------------------------------------------------------------- welcome: dropping and picking

const drop = $('dropzone');
document.addEventListener('dragover', e => e.preventDefault());
document.addEventListener('drop', e => e.preventDefault());
drop.addEventListener('dragover', e => { e.preventDefault(); drop.classList.add('over'); });
drop.addEventListener('dragleave', () => drop.classList.remove('over'));
drop.addEventListener('drop', e => {
  e.preventDefault();
  drop.classList.remove('over');
  const uris = (e.dataTransfer.getData('text/uri-list') || '').split(/\r?\n/).filter(l => l.startsWith('file://'));
  if (uris.length) send({ t: 'drop', files: uris });
  else text('check', 'That drop carried no file address: choose the file or folder with the buttons instead.');
});
$('pick-file').onclick = () => send({ t: 'pick' });
$('pick-folder').onclick = () => send({ t: 'pick', kind: 'folder' });
function checkLine(m) {
  const c = $('check');
  c.className = m.st === 'bad' ? 'bad' : 'muted';
  c.textContent = m.st === 'checking' ? 'Reading ' + m.name + '…' : m.st === 'bad' ? m.msg : '';
}

// ---------------------------------------------------------------- reveal, work, done

$('build').onclick = () => { $('work-log').textContent = ''; cmd('build'); };
$('forget').onclick = () => { cmd('forget'); show('welcome'); };
$('done-play').onclick = () => cmd('play');
$('showgame').onclick = () => cmd('showgame');

function work(m) {
  text('work-eb', m.eb); text('work-title', m.title); text('work-lead', m.error ? m.error.msg : m.lead);
  $('work-bar').style.width = Math.round((m.frac || 0) * 100) + '%';
  fill('work-path', ...(m.path || []).map(p => el('li', { className: p.st || '', textContent: p.name })));
  fill('work-steps', ...(m.steps || []).map(s => el('li', { className: s.st }, el('span', { textContent: s.name }), el('span', { textContent: s.right || '' }))));
  text('work-note', m.note);
  const b = [];
  if (m.canStop) b.push(button('Stop', () => dialog(m.stopTitle || 'Stop?', el('p', { textContent: m.stopText || '' }),
    [button('Stop', () => { closeDialog(); cmd('stop'); }, 'danger'), button('Keep going', closeDialog, 'main')])));
  if (m.error) {
    b.push(button(m.retry || 'Try again', () => { $('work-log').textContent = ''; cmd('retry'); }, 'main'));
    b.push(button('Copy the report', () => cmd('report')));
    b.push(button('Back', () => cmd('workback')));
  }
  fill('work-buttons', ...b);
}

// ---------------------------------------------------------------- the host's state parts

const parts = {
  sound: () => { const s = S.sound; $('muted').checked = !!s.muted; volumes(); parts.settings(); },
  color: () => { document.documentElement.style.setProperty('--accent', S.color); $('color').value = S.color; },
  media,
  pill: () => {
    const p = S.pill || {};
    const b = $('pill');
    b.textContent = p.text || '';
    b.dataset.dot = p.dot || '';
    b.disabled = !p.act;
    b.onclick = () => act(p.act);
  },
  home: () => {
    const h = S.home;
    if (!h) return;
    text('home-eb', h.eb); text('home-title', h.title); text('home-meta', h.meta);
    const b = $('home-button');
    b.textContent = h.button; b.disabled = !!h.off; b.onclick = () => act(h.act);
    fill('home-links', ...(h.links || []).map(l => el('li', {},
      l.act ? el('a', { href: '#', html: l.html, on: { click: e => { e.preventDefault(); act(l.act); } } }) : el('span', { html: l.html }))));
    const n = h.news;
    fill('home-news', n ? el('div', {}, el('h2', { textContent: n.title }),
      ...n.items.map(i => el('p', {}, el('b', { textContent: i.b }), ' ', el('span', { textContent: i.p }))),
      n.more ? button('See all changes', () => act('open:changes')) : null) : null);
  },
  files: () => fill('home-files', ...(S.files || []).map(saveCard)),
  reveal: () => {
    const r = S.reveal;
    $('reveal-found').innerHTML = r.found;
    fill('reveal-rows', ...r.rows.map(row => el('div', { className: 'row' + (row.bad ? ' bad' : '') },
      el('span', { textContent: row.label }),
      el('span', { className: 'value' }, row.value, row.small ? el('div', { className: 'muted', textContent: row.small }) : null),
      button(row.actLabel || 'Change', () => cmd('choose', { id: row.act })))));
    text('reveal-under', r.under);
    $('build').disabled = !r.canBuild;
  },
  done: () => { text('done-eb', S.done.eb); text('done-lead', S.done.lead); },
  settings: settings,
  bench: benchCard,
  texpack: texpack,
  gameopts: gameopts,
  saves: saves,
  mods: mods,
  rando: rando,
  randoMade: () => { const e = document.querySelector('[data-seed="' + CSS.escape(S.randoMade) + '"]'); if (e) e.scrollIntoView(); },
};

function saveCard(f) {
  if (f.empty) return el('div', { className: 'card' }, el('b', { textContent: f.label }), el('p', { className: 'muted', textContent: 'Empty' }));
  return el('div', { className: 'card' + (f.last ? ' last' : '') },
    f.pic ? el('img', { src: f.pic, alt: '' }) : el('div', { className: 'pic' }),
    el('b', { textContent: f.label }), el('div', { className: 'muted', textContent: [f.when, f.meta].filter(x => x).join(' · ') }));
}

// ---------------------------------------------------------------- settings

$('color').onchange = e => { S.color = e.target.value; parts.color(); cmd('color', { hex: e.target.value }); };
$('muted').onchange = e => sendSound({ muted: e.target.checked });

function settings() {
  if (!S.settings) return;
  const snd = S.sound || {};
  fill('settings-rows', ...S.settings.map(r => {
    if (r.h) return el('h2', { className: 'h', textContent: r.h });
    if (r.kind === 'slider') {
      const key = r.id === 'music' ? 'music' : 'sfx';
      return el('div', { className: 'row' }, el('span', { textContent: r.label }),
        el('input', { type: 'range', min: 0, max: 100, value: Math.round((snd[key] == null ? 0.5 : snd[key]) * 100),
          on: { change: e => sendSound({ [key]: e.target.value / 100 }) } }));
    }
    return el('div', { className: 'row' + (r.off ? ' off' : '') }, el('span', { textContent: r.label }),
      el('span', { className: 'value', textContent: r.value }),
      el('button', { textContent: r.actLabel, className: r.danger ? 'danger' : '', disabled: !!r.off, on: { click: () => cmd('setting', { id: r.id }) } }));
  }));
}

function benchCard() {
  const b = S.bench;
  fill('bench-card', b ? el('div', {}, el('h2', { textContent: 'Benchmark' }),
    el('p', { className: 'muted', textContent: b.last || 'The game plays a few places and measures them, then suggests settings.' }),
    el('button', { textContent: 'Find my best settings', className: 'main', disabled: !(b.available && b.ready), on: { click: () => cmd('bench') } })) : null);
}

function texpack() {
  const p = S.texpack;
  if (!p || p.have === 'nogame') { fill('texpack-card'); return; }
  fill('texpack-card', el('div', {}, el('h2', { textContent: 'Remastered textures' }),
    el('p', { className: 'muted', textContent: (p.have === 'installed' ? 'Installed' : p.have === 'partial' ? 'Part of it is here' : 'Not installed') + (p.size ? ' · ' + p.size : '') }),
    p.busy ? el('div', {}, el('div', { className: 'bar' }, el('i', { style: 'width:' + Math.round(p.frac * 100) + '%' })), el('p', { textContent: p.line }),
      button('Stop', () => cmd('texpackstop'))) : button(p.have === 'installed' ? 'Remove or check' : 'Get them', () => cmd('texpack'))));
}

let goptTab = null;
function gameopts() {
  const g = S.gameopts;
  if (!g) { fill('gameopts'); return; }
  if (!goptTab || !g.tabs.some(t => t.id === goptTab)) goptTab = g.tabs[0].id;
  fill('gameopts', el('h2', { textContent: 'Game options' }), el('p', { className: 'muted', textContent: g.note }),
    el('p', { className: 'tabs' }, ...g.tabs.map(t => button(t.name, () => { goptTab = t.id; gameopts(); }, t.id === goptTab ? 'on' : ''))),
    ...(g.data[goptTab] || []).map(sec => el('div', {}, el('h3', { textContent: sec.h }), ...sec.rows.map(r =>
      el('div', { className: 'row', title: r.help || '' }, el('span', { textContent: r.label + (r.restart ? ' *' : '') }),
        r.kind === 'slider'
          ? el('input', { type: 'range', min: r.lo, max: r.hi, step: r.step, value: r.v, disabled: g.locked, on: { change: e => cmd('gopt.value', { key: r.key, value: Number(e.target.value) }) } })
          : el('button', { textContent: r.value, disabled: g.locked, on: { click: () => cmd('gopt.choose', { key: r.key }) } }),
        el('span', { className: 'value', textContent: r.kind === 'slider' ? r.value : '' }))))));
}

// ---------------------------------------------------------------- benchmark

$('brun-stop').onclick = () => cmd('benchstop');
$('bres-apply').onclick = () => cmd('benchapply');
$('bres-compare').onclick = () => cmd('bench.compare');

function graph(times, second) {
  const svg = document.createElementNS('http://www.w3.org/2000/svg', 'svg');
  svg.setAttribute('class', 'graph');
  svg.setAttribute('viewBox', '0 0 220 60');
  const all = (times || []).concat(second || []);
  const top = Math.max(1, ...all);
  for (const [list, cls] of [[times, ''], [second, 'b']]) {
    if (!list || !list.length) continue;
    const line = document.createElementNS('http://www.w3.org/2000/svg', 'polyline');
    line.setAttribute('points', list.map((t, i) => (i * 220 / Math.max(1, list.length - 1)).toFixed(1) + ',' + (60 - t * 56 / top).toFixed(1)).join(' '));
    if (cls) line.setAttribute('class', cls);
    svg.append(line);
  }
  return svg;
}

function bench(m) {
  if (m.phase === 'running') {
    if (screen !== 'brun') show('brun', true);
    text('brun-time', m.elapsed);
    text('brun-step', m.step);
    const pic = $('brun-pic');
    pic.hidden = !m.pic; if (m.pic) pic.src = m.pic;
  } else if (m.phase === 'stopped') {
    show('settings');
  } else if (m.phase === 'done') {
    text('bres-eb', m.eb);
    $('bres-verdict').innerHTML = m.verdict;
    // Each column's figures carry its name; a comparison's first column is the settings in use.
    const first = m.first || (m.second ? 'Your settings' : '');
    fill('bres-places', ...m.places.map(p => el('div', { className: 'card' }, el('b', { textContent: p.name }),
      el('div', { textContent: (first ? first + ': ' : '') + p.fps + ' fps · low ' + p.low }),
      p.fps2 != null ? el('div', { textContent: (m.second ? m.second + ': ' : '') + p.fps2 + ' fps · low ' + p.low2 }) : null,
      graph(p.graph, p.graph2))));
    const head = m.first || m.second ? el('tr', {}, el('th'), el('th', { textContent: 'Now' }), el('th', { textContent: 'Suggested' })) : null;
    fill('bres-recs', head, ...m.recs.map(r => el('tr', { className: r.same ? 'muted' : '' },
      el('td', { textContent: r.name }), el('td', { textContent: r.from }), el('td', { textContent: r.same ? 'stays' : r.to }))));
    $('bres-apply').hidden = !m.apply;
    const c = $('bres-compare');
    c.hidden = !m.compare; c.textContent = m.compare || '';
    show('bres', true);
  }
}

// ---------------------------------------------------------------- saves

function saves() {
  const s = S.saves;
  text('saves-eb', s.eb); text('saves-found', s.found);
  fill('saves-items', ...s.items.map(saveCard));
}

// ---------------------------------------------------------------- mods

$('tab-browse').onclick = () => cmd('mods.list', { tab: 'browse', q: $('mods-q').value });
$('tab-mine').onclick = () => cmd('mods.list', { tab: 'mine' });
$('mods-q').onchange = e => cmd('mods.list', { tab: 'browse', q: e.target.value });
$('mods-more').onclick = () => cmd('mods.more');

function mods() {
  const m = S.mods;
  $('tab-browse').className = m.tab === 'browse' ? 'on' : '';
  $('tab-mine').className = m.tab === 'mine' ? 'on' : '';
  $('mods-note').innerHTML = m.loaded ? m.note : 'Loading…';
  $('mods-more').hidden = !m.more;
  const labels = { get: 'Get', update: 'Update', on: 'Switch off', off: 'Switch on', kit: 'Get', start: 'Start', page: 'Its page' };
  fill('mods-items', ...m.items.map(i => el('div', { className: 'mod' },
    i.img ? el('img', { src: i.img, alt: '' }) : null,
    el('div', { className: 'body' }, el('b', { textContent: i.name }), el('div', { className: 'muted', textContent: i.sub }),
      i.desc ? el('div', { className: 'desc', textContent: i.desc }) : null),
    el('div', {},
      i.state === 'busy' || (i.state === 'page' && !i.page) ? null : button(labels[i.state] || i.state, () => cmd(i.state === 'page' ? 'mods.page' : 'mods.main', { id: i.id }), i.state === 'get' || i.state === 'update' ? 'main' : ''),
      i.removable ? button('Remove', () => cmd('mods.remove', { id: i.id }), 'danger') : null,
      i.page && i.state !== 'page' ? button('Page', () => cmd('mods.page', { id: i.id })) : null))));
}

// ---------------------------------------------------------------- randomizer

$('rando-seed').oninput = e => cmd('rando.seed', { text: e.target.value });
$('rando-reseed').onclick = () => cmd('rando.reseed');
$('rando-reset').onclick = () => cmd('rando.reset');
$('rando-decode').onclick = () => cmd('rando.decode', { text: $('rando-string').value });
$('rando-make').onclick = () => cmd('rando.make');
$('rando-stop').onclick = () => cmd('rando.stop');
$('rando-off').onclick = () => cmd('rando.off');
$('rando-page').onclick = e => { e.preventDefault(); cmd('rando.page'); };

const cosmetics = { music: ['off', 'shuffle'], sfx: ['off', 'shuffle'], colors: ['off', 'random'] };

function rando() {
  const r = S.rando;
  text('rando-note', r.note);
  if (!r.tool) { $('rando-body').hidden = true; fill('rando-tool'); return; }
  const t = r.tool;
  fill('rando-tool', t.have ? null : t.busy
    ? el('div', {}, el('div', { className: 'bar' }, el('i', { style: 'width:' + Math.round(t.frac * 100) + '%' })), el('p', { textContent: t.line }))
    : el('p', {}, 'OOTRR ' + t.version + ' is not here yet. ', button('Get the randomizer (' + t.size + ')', () => cmd('rando.install'), 'main')),
    r.schemaError ? el('p', { className: 'bad', textContent: r.schemaError }) : null);
  $('rando-body').hidden = !t.have || !r.schema;
  text('rando-problem', r.problem);
  const seed = $('rando-seed');
  if (document.activeElement !== seed) seed.value = r.seed;
  $('rando-make').disabled = r.busy || !r.game;
  $('rando-stop').hidden = !r.busy;
  text('rando-line', r.line);
  fill('rando-cos', ...Object.entries(cosmetics).map(([k, vals]) => el('div', { className: 'row' }, el('span', { textContent: k === 'sfx' ? 'Sounds' : k[0].toUpperCase() + k.slice(1) }),
    el('select', { on: { change: e => cmd('rando.cos', { key: k, value: e.target.value }) } },
      ...vals.map(v => el('option', { value: v, textContent: v, selected: r.cos[k] === v }))))),
    el('div', { className: 'row' }, el('span', { textContent: 'Title screen' }),
      el('input', { type: 'checkbox', checked: r.cos.title, on: { change: e => cmd('rando.cos', { key: 'title', value: e.target.checked ? 'on' : 'off' }) } })));
  fill('rando-seeds', ...r.seeds.map(s => el('div', { className: 'row' },
    el('span', { textContent: s.seed }), el('span', { className: 'value', textContent: s.sub + (s.cos ? ' · ' + s.cos : '') }),
    s.on ? null : button('Use', () => cmd('rando.use', { id: s.id }), 'main'),
    button('Copy settings', () => cmd('rando.copy', { id: s.id })),
    button('Folder', () => cmd('rando.folder', { id: s.id })),
    s.spoiler ? button('Spoiler', () => cmd('rando.spoiler', { id: s.id })) : null,
    button('Remove', () => cmd('rando.remove', { id: s.id }), 'danger'))));
  for (const [i, s] of r.seeds.entries()) $('rando-seeds').children[i].dataset.seed = s.id;
  if (!r.schema || !r.rows) return;
  const sc = r.schema;
  fill('rando-presets', el('p', {}, 'Presets: ', ...sc.presets.map(p => el('button', { textContent: p.name, title: p.tip,
    className: r.preset === p.id ? 'on' : '', on: { click: () => cmd('rando.preset', { id: p.id }) } })),
    r.changed ? el('span', { className: 'muted', textContent: ' · ' + r.changed + ' changed' }) : null));
  fill('rando-settings', ...sc.groups.map(g => el('div', {}, el('h2', { textContent: g.label, title: g.tip }),
    ...sc.settings.filter(s => s.group === g.id).map(s => randoSetting(s, r.rows[s.id])).filter(x => x))));
}

function randoSetting(s, row) {
  if (!row || row.st === 'hidden') return null;
  const held = row.st === 'held';
  const set = value => cmd('rando.set', { id: s.id, value });
  let input;
  if (s.kind === 'toggle') input = el('input', { type: 'checkbox', checked: row.v === true, disabled: held || (s.noOn && row.v !== true), on: { change: e => set(e.target.checked) } });
  else if (s.kind === 'choice') input = el('select', { disabled: held, on: { change: e => set(e.target.value) } },
    ...s.choices.map(c => el('option', { value: c.id, textContent: c.label + (c.live ? '' : ' (not in this version)'), disabled: !c.live, selected: row.v === c.id })));
  else if (s.kind === 'number') input = el('input', { type: 'number', min: s.min, max: row.max != null ? row.max : s.max, step: s.step, value: row.v, disabled: held,
    on: { change: e => set(Math.round(Number(e.target.value))) } });
  else if (s.kind === 'multi') input = el('span', {}, ...s.choices.map(c => el('label', {}, el('input', { type: 'checkbox', value: c.id,
    checked: (row.v || []).includes(c.id), disabled: held || !c.live, on: { change: e => {
      const now = new Set(row.v || []);
      if (e.target.checked) now.add(c.id); else now.delete(c.id);
      set(s.choices.map(x => x.id).filter(x => now.has(x)));
    } } }), ' ' + c.label + ' ')));
  else return null;
  return el('div', { className: 'setting' + (held ? ' held' : ''), title: s.tip || '' },
    el('label', { textContent: s.label + (s.unsupported ? ' (unsupported)' : '') }), input,
    el('span', { className: 'muted', textContent: held ? (row.why || '') : s.kind === 'number' ? row.show : '' }));
}
