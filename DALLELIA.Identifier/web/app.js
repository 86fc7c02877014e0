// Giao diện nhân viên: gọi /api/app/* và /api/dev/v1/* (chuyển tiếp tới Bridge) với mã UI của trang.
const ui = document.querySelector('meta[name="dallelia-ui"]').content;
const $ = id => document.getElementById(id);
let settings = {}, session = null, card = null, flags = null;

async function api(method, path, body) {
  $('err').textContent = '';
  const r = await fetch(path, {
    method, headers: { 'x-ui': ui, 'content-type': 'application/json' },
    body: body === undefined ? undefined : JSON.stringify(body)
  });
  const j = await r.json().catch(() => ({}));
  if (!r.ok || j.ok === false) {
    $('err').textContent = j.message || j.error || ('Lỗi ' + r.status);
    if (!r.ok) throw new Error($('err').textContent);
  }
  return j;
}
const dev = (path, body) => api('POST', '/api/dev/v1/session/' + session + path, body ?? {});
const act = fn => () => fn().catch(() => {});

async function loadInfo() {
  const i = await api('GET', '/api/app/info');
  const b = i.bridge, u = i.update;
  $('status').textContent = `Phiên bản ${i.version} (build ${i.build}) · Đầu đọc: ${b.source}/${b.mode ?? '—'} ` +
    `${b.running ? 'đang chạy' : 'không chạy'}${b.last_error ? ' – ' + b.last_error : ''} · ` +
    `Cập nhật: ${u.state}${u.message ? ' – ' + u.message : ''}`;
  settings = i.settings;
  const f = $('settings');
  for (const [k, v] of Object.entries(settings)) {
    const el = f.elements[k];
    if (!el) continue;
    if (el.type === 'checkbox') el.checked = v; else el.value = v ?? '';
  }
}

function mask(n) { return settings.mask_id && n ? '********' + n.slice(-4) : n; }

function show(s) {
  if (!s) return;
  flags = s.flags;
  $('flags').textContent = flags.summary;
  if (s.card) {
    card = s.card;
    const rows = [['Số CCCD', mask(card.so_cccd)], ['Họ tên', card.ho_ten], ['Ngày sinh', card.ngay_sinh],
      ['Giới tính', card.gioi_tinh], ['Quê quán', card.que_quan], ['Thường trú', card.noi_thuong_tru],
      ['Ngày cấp', card.ngay_cap], ['Hết hạn', card.ngay_het_han], ['Nguồn', card.nguon]];
    $('card').innerHTML = '';
    for (const [k, v] of rows) {
      const p = document.createElement('div');
      p.textContent = k + ': ' + (v ?? '—');
      $('card').append(p);
    }
  }
  $('photo').hidden = !s.has_photo;
  if (s.has_photo) $('photo').src = `/api/dev/v1/session/${session}/photo?ui=${ui}&t=${Date.now()}`;
}

// Kết luận theo mức mặc định: cờ sinh trắc học lỗi là không đạt.
function verdict(f, mode) {
  if (!f || f.f1 !== 'Passed' || f.f1a === 'Failed' || f.f1b === 'Failed') return 'Không đạt';
  const a = f.f1a === 'Passed', b = f.f1b === 'Passed';
  const ok = { off: true, '1a': a, '1b': b, any: a || b, both: a && b }[mode];
  return ok ? 'Đạt' : 'Không đạt';
}

$('s-start').onclick = act(async () => {
  session = (await api('POST', '/api/dev/v1/session/start')).session;
  card = flags = null;
  $('card').textContent = $('hint').textContent = $('result').textContent = '';
  $('flags').textContent = '—';
  $('photo').hidden = true;
  await api('POST', '/api/app/busy?v=1');
});
$('s-card').onclick = act(async () => show(await dev('/card', { access_code: $('access').value || null })));
$('s-qr').onclick = act(async () => show(await dev('/qr')));
async function face(skip) {
  const r = await dev('/face', skip ? { skip: true } : {});
  $('hint').textContent = r.hint ? r.hint + ' – chụp lại' : '';
  show(r.session ?? r);
}
$('s-face').onclick = act(() => face(false));
$('s-face-skip').onclick = act(() => face(true));
$('s-finger').onclick = act(async () => show((await dev('/finger')).session));
$('s-finger-skip').onclick = act(async () => show((await dev('/finger', { skip: true })).session));
$('s-end').onclick = act(async () => {
  const rec = await api('POST', '/api/app/record', {
    don_vi: settings.don_vi, can_bo: settings.can_bo, thu_tuc: $('thu-tuc').value,
    muc: settings.mode_default, cccd4: (card?.so_cccd ?? '').slice(-4),
    ket_luan: verdict(flags, settings.mode_default), co: flags?.summary ?? '', mo_phong: settings.simulation
  });
  await dev('/end');
  await api('POST', '/api/app/busy?v=0');
  $('result').textContent = `Biên bản ${rec.id}: ${rec.ket_luan}`;
  session = null;
  await loadRecords();
});

async function loadRecords() {
  const r = await api('GET', '/api/app/records');
  $('chain').textContent = `Chuỗi băm: ${r.chain.count} bản ghi hợp lệ` +
    (r.chain.error ? ` – bản ghi lỗi đầu tiên: ${r.chain.error}` : ' – nguyên vẹn');
  $('records').innerHTML = '';
  for (const x of r.records) {
    const tr = document.createElement('tr');
    for (const v of [x.id, x.at, x.thu_tuc, '…' + x.cccd4, x.ket_luan, x.co]) {
      const td = document.createElement('td');
      td.textContent = v;
      tr.append(td);
    }
    $('records').append(tr);
  }
}
$('r-load').onclick = act(loadRecords);
$('r-find').onclick = act(async () => {
  $('record').textContent = JSON.stringify(await api('GET', '/api/app/records/' + encodeURIComponent($('r-id').value.trim())), null, 2);
});

$('settings').onsubmit = e => {
  e.preventDefault();
  const s = {};
  for (const el of e.target.elements) {
    if (!el.name) continue;
    s[el.name] = el.type === 'checkbox' ? el.checked : el.type === 'number' ? Number(el.value) : el.value;
  }
  act(async () => { await api('PUT', '/api/app/settings', s); await loadInfo(); })();
};

$('upd-check').onclick = act(async () => { await api('POST', '/api/app/update/check'); await loadInfo(); });
$('upd-apply').onclick = act(async () => { await api('POST', '/api/app/update/apply'); await loadInfo(); });
$('bridge-restart').onclick = act(async () => { await api('POST', '/api/app/bridge/restart'); await loadInfo(); });

const es = new EventSource('/api/dev/v1/events?ui=' + ui);
es.onmessage = m => {
  const e = JSON.parse(m.data), p = document.createElement('div');
  p.textContent = `${new Date().toLocaleTimeString()} ${e.kind} ${e.State ?? e.state ?? ''} ${e.Step ?? ''} ${e.Message ?? ''}`;
  $('events').prepend(p);
  while ($('events').childElementCount > 100) $('events').lastChild.remove();
};

act(loadInfo)();
act(loadRecords)();
