// X2's main screen, shown by AppPage in WebView2. Everything it shows comes from X2App.data; what
// it asks for goes to the host as chrome.webview.postMessage({t, ...}).
(() => {
  'use strict';

  // ---- small helpers ------------------------------------------------------------------------
  const $ = (sel, el = document) => el.querySelector(sel);
  const main = $('#main');
  const post = m => window.chrome && chrome.webview && chrome.webview.postMessage(m);
  const media = name => 'https://x2.media/' + encodeURIComponent(name);
  const css = c => '#' + ((c >>> 0) & 0xFFFFFF).toString(16).padStart(6, '0');
  const argb = hex => (0xFF000000 | parseInt(hex.slice(1), 16)) | 0;
  const day = ms => new Date(ms).toLocaleDateString(undefined, { day: 'numeric', month: 'short', year: 'numeric' });
  const size = b => !b ? '' : b < 1048576 ? Math.max(1, Math.floor(b / 1024)) + ' KB' : (b / 1048576).toFixed(1).replace(/\.0$/, '') + ' MB';
  const ICONS = { star: '⭐', 'x2-home': '🏠', book: '📘', heart: '❤️', work: '💼', bag: '🎒', travel: '✈️', idea: '💡', music: '🎵', food: '🍳' };
  const icon = name => ICONS[name] || '📓';

  /** An element: h('div.card', {onclick}, 'text', child…). */
  function h(spec, props, ...kids) {
    const [tag, ...cls] = spec.split('.');
    const el = document.createElement(tag);
    if (cls.length) el.className = cls.join(' ');
    for (const [k, v] of Object.entries(props || {})) {
      if (v == null || v === false) continue;
      if (k.startsWith('on')) el.addEventListener(k.slice(2), v);
      else if (k === 'style') el.style.cssText = v;
      else if (k in el && typeof v !== 'string') el[k] = v;
      else el.setAttribute(k, v === true ? '' : v);
    }
    for (const k of kids.flat()) if (k != null && k !== false) el.append(k.nodeType ? k : String(k));
    return el;
  }
  const btn = (label, onclick, cls) => h('button' + (cls ? '.' + cls : ''), { type: 'button', onclick }, label);

  let toastTimer;
  function toast(text) {
    const t = $('#toast');
    t.textContent = text;
    t.hidden = false;
    clearTimeout(toastTimer);
    toastTimer = setTimeout(() => { t.hidden = true; }, Math.min(6000, Math.max(2200, text.length * 83)));
  }

  /** A small modal: fields [{key, label, value, type, options}] → the values, or null when cancelled. */
  function ask(title, fields, okLabel = 'OK') {
    const dlg = $('#dialog'), form = $('#dialogForm');
    form.replaceChildren(h('h3', null, title));
    const inputs = {};
    for (const f of fields) {
      let input;
      if (f.type === 'select') {
        input = h('select', null, f.options.map(([v, label]) => h('option', { value: v, selected: String(v) === String(f.value) }, label)));
      } else if (f.type === 'checks') {
        input = h('div', null, f.options.map(([v, label, on]) => h('label', null, h('input', { type: 'checkbox', value: v, checked: on }), ' ', label)));
      } else input = h('input', { type: f.type || 'text', value: f.value ?? '' });
      inputs[f.key] = input;
      form.append(f.label ? h('label', null, f.label, h('br'), input) : input);
    }
    const cancel = h('button', { type: 'button' }, 'Cancel');
    form.append(h('div.row', null, h('button.main', null, okLabel), cancel));
    return new Promise(resolve => {
      const done = ok => {
        form.onsubmit = cancel.onclick = dlg.oncancel = null;
        dlg.close();
        if (!ok) return resolve(null);
        const out = {};
        for (const [k, input] of Object.entries(inputs))
          out[k] = input.tagName === 'DIV' ? [...input.querySelectorAll('input:checked')].map(i => Number(i.value)) : input.value;
        resolve(out);
      };
      form.onsubmit = e => { e.preventDefault(); done(true); };
      cancel.onclick = () => done(false);
      dlg.oncancel = e => { e.preventDefault(); done(false); };
      dlg.showModal();
    });
  }
  const askName = async (title, value = '') => { const r = await ask(title, [{ key: 'name', value }]); return r && r.name.trim() ? r.name.trim() : null; };
  const sure = async text => !!(await ask(text, [], 'Yes'));

  // ---- the data -------------------------------------------------------------------------------
  let D = null;                 // the vault as AppPage.Data() builds it
  let at = { name: 'home' };    // the screen showing: home, book, note, results, ribbons, trash, settings
  let back = [];
  let note = null;              // the note open: {id, bookId, title, html, updatedAt, canEdit}
  let dirty = false, saveTimer = 0;
  let results = null, trashRows = null, storageUse = null;

  const book = id => D.books.find(b => b.id === id);
  const childBooks = parent => D.books.filter(b => (b.parentId ?? null) === parent && (b.parentId == null || book(b.parentId)))
    .sort((a, b) => a.sortOrder - b.sortOrder || a.id - b.id);
  const topBooks = () => D.books.filter(b => b.parentId == null || !book(b.parentId)).sort((a, b) => a.sortOrder - b.sortOrder || a.id - b.id);
  const notesIn = id => D.notes.filter(n => n.bookId === id).sort((a, b) => a.sortOrder - b.sortOrder || b.updatedAt - a.updatedAt);
  const pathTo = id => { const p = [], seen = new Set(); for (let b = book(id); b && !seen.has(b.id); b = b.parentId != null ? book(b.parentId) : null) { seen.add(b.id); p.unshift(b); } return p; };
  const shut = id => pathTo(id).some(b => b.locked && !D.unlocked.includes(b.id));
  const homeBook = () => D.books.find(b => b.parentId == null && b.icon === 'x2-home' && !b.hidden);
  const bookOptions = (skip) => D.books.filter(b => !skip || !pathTo(b.id).some(x => x.id === skip))
    .map(b => [b.id, pathTo(b.id).map(x => x.name).join(' / ')]);

  function go(screen, remember = true) {
    if (at.name === 'note' && screen.name !== 'note') leaveNote();
    if (remember && (at.name !== screen.name || at.id !== screen.id)) back.push(at);
    at = screen;
    render();
  }

  function render() {
    if (!D) return;
    document.body.dataset.look = D.look || 'light';
    document.body.classList.toggle('dark', !!D.dark);
    const screens = { home: renderHome, book: renderBook, note: renderNote, results: renderResults, ribbons: renderRibbons, trash: renderTrash, settings: renderSettings };
    main.replaceChildren();
    (screens[at.name] || renderHome)();
    window.scrollTo(0, 0);
  }

  // ---- home -----------------------------------------------------------------------------------
  function bookCard(b) {
    const count = notesIn(b.id).length + childBooks(b.id).length;
    return h('div.card', { onclick: () => go({ name: 'book', id: b.id }) },
      b.banner ? h('img.cover', { src: media(b.banner), alt: '' }) : h('div.swatch', { style: 'background:' + (b.color != null ? css(b.color) : 'var(--accent)') }),
      h('div.name', null, icon(b.icon), ' ', b.name),
      h('div.marks', null, count + (count === 1 ? ' item' : ' items'), b.locked ? ' · 🔒' : '', b.hidden ? ' · hidden' : ''));
  }

  function renderHome() {
    const pc = D.pc, sync = pc.sync || {};
    if (D.banner) main.append(h('img.banner', { src: media(D.banner), alt: '' }));
    const hour = new Date().getHours();
    const hello = (hour < 12 ? 'Good morning' : hour < 18 ? 'Good afternoon' : 'Good evening') + (D.profile.name ? ', ' + D.profile.name : '');
    main.append(h('div.row', { style: 'justify-content:space-between' },
      h('div', null,
        D.showGreeting ? h('div.greeting', null, hello) : null,
        D.showDate ? h('div.muted', null, new Date().toLocaleDateString(undefined, { weekday: 'long', day: 'numeric', month: 'long' })) : null,
        h('div.sync', null, h('span.dot' + (sync.live ? '.live' : '')), sync.on
          ? (sync.problem || (sync.live ? 'In step with your phone' : 'Syncing with your phone') + (sync.last ? ' · last ' + new Date(sync.last).toLocaleTimeString() : ''))
          : D.local ? 'On this PC only' : 'Showing a backup')),
      D.pill ? h('img.pill', { src: media(D.pill), alt: '', onclick: () => D.pillFull && showPicture(D.pillFull) }) : null));
    if (D.nudge) main.append(h('div.nudge', null, h('b', null, D.nudge.title), h('div', null, D.nudge.detail)));

    const home = homeBook();
    if (home && D.quickShown) {
      main.append(h('h2.section', null, 'Your titles'));
      main.append(h('div.titles', null, childBooks(home.id).filter(b => !b.hidden).map(b =>
        h('span.title', { style: 'background:' + (b.color != null ? css(b.color) : 'var(--accent)'), onclick: () => go({ name: 'book', id: b.id }) }, b.name)),
        D.canEdit ? btn('+ Title', async () => { const n = await askName('A new title'); if (n) post({ t: 'newTitle', name: n }); }) : null));
    }
    main.append(h('h2.section', null, 'Books'));
    main.append(h('div.grid', null, topBooks().filter(b => !b.hidden && !(home && D.quickShown && b.id === home.id)).map(bookCard)));
    const hidden = topBooks().filter(b => b.hidden);
    if (hidden.length) main.append(h('h2.section', null, 'Hidden books'), h('div.grid', null, hidden.map(bookCard)));
    main.append(h('div.actions', null,
      D.canEdit ? btn('New book', async () => { const n = await askName('A new book'); if (n) post({ t: 'newBook', name: n }); }, 'main') : null,
      btn('Open a shared file or backup', () => post({ t: 'openFile' }))));
  }

  function showPicture(name) {
    const dlg = $('#dialog'), form = $('#dialogForm');
    form.onsubmit = null;
    form.replaceChildren(h('img', { src: media(name), style: 'max-width:80vw;max-height:80vh', alt: '' }), h('div', null, h('button', null, 'Close')));
    dlg.showModal();
  }

  // ---- a book ---------------------------------------------------------------------------------
  function renderBook() {
    const b = book(at.id);
    if (!b) { at = { name: 'home' }; return renderHome(); }
    if (b.banner) main.append(h('img.banner', { src: media(b.banner), alt: '' }));
    main.append(h('div.muted', null, pathTo(b.id).slice(0, -1).map(x => x.name).join(' / ')));
    main.append(h('h1.screen', null, icon(b.icon), ' ', b.name, b.locked ? ' 🔒' : ''));
    const locked = shut(b.id);
    const edit = D.canEdit;
    main.append(h('div.actions', null,
      edit && !locked ? btn('New note', () => post({ t: 'newNote', bookId: b.id }), 'main') : null,
      edit && !locked ? btn('New document', () => post({ t: 'document', bookId: b.id })) : null,
      edit && !locked ? btn('New book inside', async () => { const n = await askName('A new book inside ' + b.name); if (n) post({ t: 'newBook', name: n, parentId: b.id }); }) : null,
      edit ? btn('Rename', async () => { const n = await askName('Rename the book', b.name); if (n) post({ t: 'renameBook', id: b.id, name: n }); }) : null,
      edit ? btn('Edit', async () => {
        const r = await ask('Edit the book', [
          { key: 'name', label: 'Name', value: b.name },
          { key: 'icon', label: 'Icon', type: 'select', value: b.icon, options: [...new Set([b.icon, ...Object.keys(ICONS)])].map(k => [k, icon(k) + ' ' + k]) },
          { key: 'color', label: 'Colour', type: 'color', value: b.color != null ? css(b.color) : '#8e63ff' }]);
        if (r && r.name.trim()) post({ t: 'editBook', id: b.id, name: r.name.trim(), icon: r.icon, color: argb(r.color) });
      }) : null,
      edit ? btn('Move', async () => {
        const r = await ask('Move the book into', [{ key: 'to', type: 'select', value: b.parentId ?? '', options: [['', 'The top level'], ...bookOptions(b.id)] }]);
        if (r) post({ t: 'moveBook', id: b.id, parentId: r.to === '' ? null : Number(r.to) });
      }) : null,
      edit ? btn(b.locked ? 'Take the lock off' : 'Lock', () => post({ t: 'lockBook', id: b.id, on: !b.locked })) : null,
      edit ? btn(b.hidden ? 'Show' : 'Hide', () => post({ t: 'hideBook', id: b.id, on: !b.hidden })) : null,
      edit ? btn('Banner', () => post({ t: 'banner', id: b.id })) : null,
      edit && b.banner ? btn('No banner', () => post({ t: 'banner', id: b.id, clear: true })) : null,
      btn('Share', () => post({ t: 'share', kind: 'book', id: b.id })),
      edit ? btn('Add a shared file here', () => post({ t: 'openFile', into: b.id })) : null,
      edit ? btn('Delete', async () => { if (await sure('Delete ' + b.name + ' and everything in it?')) { post({ t: 'deleteBook', id: b.id }); goBack(); } }, 'danger') : null));
    if (locked) {
      main.append(h('div.nudge', null, 'This book is locked. ', btn('Unlock', () => post({ t: 'unlockBook', id: b.id }), 'main')));
      return;
    }
    const kids = childBooks(b.id);
    if (kids.length) main.append(h('h2.section', null, 'Books'), h('div.grid', null, kids.map(bookCard)));
    const list = notesIn(b.id);
    main.append(h('h2.section', null, 'Notes'));
    if (!list.length) main.append(h('div.muted', null, 'No notes yet.'));
    main.append(h('div.notes', null, list.map((n, i) => noteRow(n, edit ? (d) => {
      const ids = list.map(x => x.id);
      [ids[i], ids[i + d]] = [ids[i + d], ids[i]];
      post({ t: 'orderNotes', bookId: b.id, ids });
    } : null, i, list.length))));
  }

  function noteRow(n, move, i, count) {
    const ribbons = n.ribbons.map(id => D.ribbons.find(r => r.id === id)).filter(Boolean);
    return h('div.note', { onclick: () => openNote(n.id) },
      n.cover ? h('img', { src: media(n.cover), alt: '' }) : null,
      h('div.text', null,
        h('div', null, ribbons.map(r => h('span.ribbon', { title: r.name, style: 'background:' + css(r.color) })), h('b', null, n.title || 'Untitled')),
        h('div.preview', null, n.preview),
        h('div.marks', null, day(n.updatedAt), n.img ? ' · 🖼 picture' : '', n.pdf ? ' · 📎 file' : '')),
      move && i > 0 ? btn('↑', e => { e.stopPropagation(); move(-1); }) : null,
      move && i < count - 1 ? btn('↓', e => { e.stopPropagation(); move(1); }) : null);
  }

  // ---- a note ---------------------------------------------------------------------------------
  function openNote(id) { post({ t: 'open', id }); }

  function renderNote() {
    if (!note) { at = { name: 'home' }; return renderHome(); }
    const n = D.notes.find(x => x.id === note.id) || {};
    const edit = !!note.canEdit;
    const page = h('div', { id: 'page' });
    const title = h('input', { id: 'noteTitle', value: note.title, placeholder: 'Title', readOnly: !edit, oninput: touched });
    const body = h('div', { id: 'body', contentEditable: edit ? 'true' : 'false', spellcheck: D.pc.spellcheck ? 'true' : 'false', oninput: touched, onclick: bodyClick });
    body.innerHTML = note.html;
    dress(body);
    main.append(h('div.muted', null, pathTo(note.bookId).map(x => x.name).join(' / ')));
    if (edit) main.append(tools(n));
    page.append(title, body);
    main.append(page);
    noteChrome();
  }

  /** What fresh data changes around the open note: its page colour, cover, tools and masks. */
  function noteChrome() {
    const page = $('#page'), n = D.notes.find(x => x.id === note.id);
    if (!page || !n) return;
    page.style.background = n.pageColor != null ? css(n.pageColor) : '';
    const cover = $('img.pageCover', page);
    if (cover) cover.remove();
    if (n.cover) page.prepend(h('img.pageCover', { src: media(n.cover), alt: '' }));
    if ($('#tools') && note.canEdit) $('#tools').replaceWith(tools(n));
    if (D.secretsOpen) for (const k of page.querySelectorAll('kbd.hidden')) { k.classList.remove('hidden'); k.removeAttribute('contenteditable'); }
  }

  // Where the caret was in the note, so a picture or file picked meanwhile goes there.
  let caret = null;
  document.addEventListener('selectionchange', () => {
    const s = getSelection(), body = $('#body');
    if (body && s.rangeCount && body.contains(s.anchorNode)) caret = s.getRangeAt(0).cloneRange();
  });
  function focusCaret(body) {
    // A selection still in the note is where the last tool left it; only one lost to a dialog or
    // the host is put back.
    const s = getSelection(), inside = s.rangeCount && body.contains(s.anchorNode);
    body.focus();
    if (!inside && caret && body.contains(caret.startContainer)) { s.removeAllRanges(); s.addRange(caret); }
  }

  function touched() {
    dirty = true;
    clearTimeout(saveTimer);
    saveTimer = setTimeout(save, 1200);
  }

  function save() {
    clearTimeout(saveTimer);
    if (!note || !dirty) return;
    const m = pending();
    if (m) post(m);
  }

  function leaveNote() {
    save();
    if (note) post({ t: 'close', id: note.id });
    note = null;
  }

  /** The note's unsaved edit as the host stores it, or null; taking it counts as saved. */
  function pending() {
    if (!note || !dirty || !$('#body')) return null;
    dirty = false;
    clearTimeout(saveTimer);
    note.title = $('#noteTitle').value;
    note.html = stored($('#body'));
    return { t: 'save', id: note.id, title: note.title, html: note.html };
  }

  /** Shows the stored html: pictures and files through x2.media, layouts, colours, masks, the contents. */
  function dress(body) {
    for (const img of body.querySelectorAll('img')) {
      if (img.dataset.stored) continue;
      const name = img.getAttribute('src');
      img.dataset.stored = name;
      img.src = media(name);
      const w = parseFloat(img.dataset.w || '1'), x = parseFloat(img.dataset.x ?? '0.5'), r = parseFloat(img.dataset.r || '0');
      img.style.width = (w * 100) + '%';
      img.style.marginLeft = x <= 0.25 ? '0' : 'auto';
      img.style.marginRight = x >= 0.75 ? '0' : 'auto';
      if (r) img.style.transform = 'rotate(' + r + 'deg)';
    }
    for (const e of body.querySelectorAll('embed.file')) {
      const name = e.getAttribute('src'), title = e.dataset.name || name, bytes = Number(e.dataset.size || 0);
      const card = h('div.file' + (/\.pdf$/i.test(name) ? '.pdf' : ''), { contentEditable: 'false', 'data-src': name, 'data-name': title, 'data-size': String(bytes) },
        h('div.row', null, '📎 ', h('b', null, title), h('span.muted', null, size(bytes)),
          btn('Save a copy', () => post({ t: 'saveCopy', name, title, size: bytes }))),
        /\.pdf$/i.test(name) ? h('iframe', { src: media(name), title }) : null);
      e.replaceWith(card);
    }
    for (const el of body.querySelectorAll('[data-bg]')) el.style.background = el.dataset.bg;
    for (const k of body.querySelectorAll('kbd')) {
      if (k.dataset.c) k.style.background = k.dataset.c;
      if (!D.secretsOpen) { k.classList.add('hidden'); k.contentEditable = 'false'; }
    }
    for (const s of body.querySelectorAll('samp')) if (s.dataset.c) s.style.background = s.dataset.c;
    const heads = [...body.querySelectorAll('h1, h2, h3, h4')];
    for (const toc of body.querySelectorAll('nav.toc')) {
      toc.contentEditable = 'false';
      toc.replaceChildren(h('b', null, 'Contents'), ...heads.map(hd => h('div', { style: 'margin-left:' + (Number(hd.tagName[1]) - 1) * 14 + 'px', onclick: () => hd.scrollIntoView({ behavior: 'smooth' }) }, hd.textContent)));
    }
  }

  /** The editor's html back in stored form: stored names, no display-only styles or parts. */
  function stored(body) {
    const c = body.cloneNode(true);
    for (const img of c.querySelectorAll('img')) {
      const keep = ['data-w', 'data-x', 'data-r'].filter(a => img.hasAttribute(a)).map(a => [a, img.getAttribute(a)]);
      const name = img.dataset.stored || decodeURIComponent(img.getAttribute('src').replace(/^https:\/\/x2\.media\//, ''));
      const fresh = document.createElement('img');
      fresh.setAttribute('src', name);
      for (const [a, v] of keep) fresh.setAttribute(a, v);
      img.replaceWith(fresh);
    }
    for (const f of c.querySelectorAll('div.file')) {
      const e = document.createElement('embed');
      e.className = 'file';
      e.setAttribute('src', f.dataset.src);
      e.setAttribute('data-name', f.dataset.name);
      e.setAttribute('data-size', f.dataset.size);
      f.replaceWith(e);
    }
    for (const toc of c.querySelectorAll('nav.toc')) { toc.replaceChildren(); toc.removeAttribute('contenteditable'); }
    for (const el of c.querySelectorAll('[data-bg], kbd, samp')) { el.style.background = ''; if (!el.getAttribute('style')) el.removeAttribute('style'); }
    for (const k of c.querySelectorAll('kbd')) { k.classList.remove('hidden'); if (!k.className) k.removeAttribute('class'); k.removeAttribute('contenteditable'); }
    return c.innerHTML;
  }

  function bodyClick(e) {
    const t = e.target;
    const samp = t.closest('samp');
    if (samp) return post({ t: 'copy', text: samp.textContent, what: 'Copied' });
    const link = t.closest('a[data-note]');
    if (link) return openNote(Number(link.dataset.note));
    if (t.closest('kbd.hidden')) return post({ t: 'secrets' });
    const check = t.closest('p.check');
    if (check && note.canEdit && e.offsetX < 26) { check.classList.toggle('done'); touched(); }
  }

  // The editing tools: a button for each block type and inline style the format has.
  function tools(n) {
    const body = () => $('#body');
    // Each tool acts where the note's selection was, also after a dialog took the focus.
    const cmd = (c, v) => { focusCaret(body()); document.execCommand('styleWithCSS', false, c === 'foreColor'); document.execCommand(c, false, v); touched(); };
    const block = () => {
      const s = getSelection();
      let el = s.anchorNode && (s.anchorNode.nodeType === 1 ? s.anchorNode : s.anchorNode.parentElement);
      while (el && el.parentElement && el.parentElement.id !== 'body' && el.tagName !== 'LI') el = el.parentElement;
      return el && el.id !== 'body' && body().contains(el) ? el : null;
    };
    const para = (cls, attrs) => {
      focusCaret(body());
      // A list item leaves its list first, so it becomes the line asked for.
      const item = block();
      if (item && item.tagName === 'LI') cmd(item.parentElement.tagName === 'OL' ? 'insertOrderedList' : 'insertUnorderedList');
      cmd('formatBlock', 'p');
      const b = block();
      if (!b) return;
      b.className = cls;
      for (const [k, v] of Object.entries(attrs || {})) b.setAttribute(k, v);
      touched();
    };
    const wrap = (tag, attrs) => {
      focusCaret(body());
      const s = getSelection();
      if (!s.rangeCount || s.isCollapsed || !body().contains(s.anchorNode)) return toast('Select some text first.');
      const r = s.getRangeAt(0);
      const el = document.createElement(tag);
      for (const [k, v] of Object.entries(attrs || {})) el.setAttribute(k, v);
      el.append(r.extractContents());
      r.insertNode(el);
      touched();
    };
    // Chromium splits a line around a part that can't be edited, so the masks are editable while it aligns.
    const justify = c => {
      const masks = [...body().querySelectorAll('kbd[contenteditable="false"]')];
      for (const k of masks) k.removeAttribute('contenteditable');
      cmd(c);
      for (const k of masks) k.contentEditable = 'false';
    };
    const insert = html => { focusCaret(body()); document.execCommand('insertHTML', false, html); dress(body()); touched(); };
    const sep = () => h('span.sep');
    return h('div', { id: 'tools' },
      btn('Title', () => cmd('formatBlock', 'h1')), btn('Heading', () => cmd('formatBlock', 'h2')),
      btn('Subheading', () => cmd('formatBlock', 'h3')), btn('Minor', () => cmd('formatBlock', 'h4')),
      btn('Text', () => para('')), btn('Small', () => para('small')), btn('Quote', () => cmd('formatBlock', 'blockquote')),
      btn('• List', () => cmd('insertUnorderedList')), btn('1. List', () => cmd('insertOrderedList')),
      btn('☐ Check', () => para('check')),
      btn('💡 Callout', async () => {
        const r = await ask('A callout', [{ key: 'i', label: 'Icon', value: '💡' },
          { key: 'c', label: 'Colour', type: 'select', value: 'blue', options: ['blue', 'gray', 'brown', 'orange', 'yellow', 'green', 'purple', 'pink', 'red'].map(k => [k, k]) }]);
        if (r) para('callout', { 'data-i': r.i || '💡', 'data-c': r.c, 'data-n': '1' });
      }),
      btn('Divider', () => cmd('insertHorizontalRule')),
      btn('Table', () => insert('<table class="x2" data-head="row"><tr><th>&nbsp;</th><th>&nbsp;</th></tr><tr><td>&nbsp;</td><td>&nbsp;</td></tr></table><p><br></p>')),
      btn('Contents', () => insert('<nav class="toc"></nav><p><br></p>')),
      sep(),
      btn('B', () => cmd('bold')), btn('I', () => cmd('italic')), btn('U', () => cmd('underline')), btn('S', () => cmd('strikeThrough')),
      btn('🔑 Hidden password', () => wrap('kbd')), btn('Copy chip', () => wrap('samp')),
      btn('Link to a note', async () => {
        const r = await ask('Link to a note', [{ key: 'id', type: 'select', options: D.notes.map(x => [x.id, x.title || 'Untitled']) }]);
        if (r) wrap('a', { 'data-note': r.id });
      }),
      btn('Mark', async () => { const r = await ask('Mark colour', [{ key: 'c', type: 'color', value: '#ffee58' }]); if (r) wrap('mark', { style: 'background:' + r.c }); }),
      btn('Colour', async () => { const r = await ask('Text colour', [{ key: 'c', type: 'color', value: '#d32f2f' }]); if (r) cmd('foreColor', r.c); }),
      btn('Size', async () => { const r = await ask('Text size (px)', [{ key: 's', type: 'number', value: '20' }]); if (r && Number(r.s) > 0) wrap('span', { style: 'font-size:' + Math.round(Number(r.s)) + 'px' }); }),
      btn('⯇', () => justify('justifyLeft')), btn('≡', () => justify('justifyCenter')), btn('⯈', () => justify('justifyRight')),
      btn('Line colour', async () => {
        const r = await ask('Line background', [{ key: 'c', type: 'color', value: '#fff3c4' }]);
        focusCaret(body());
        const b = block();
        if (r && b) { b.setAttribute('data-bg', r.c); b.style.background = r.c; touched(); }
      }),
      sep(),
      btn('Picture', () => { save(); post({ t: 'picture' }); }),
      btn('File', () => { save(); post({ t: 'file' }); }),
      btn('🎙 Dictate', () => { body().focus(); post({ t: 'dictate' }); }),
      btn('Page colour', async () => {
        const r = await ask('Page colour', [{ key: 'c', type: 'color', value: n.pageColor != null ? css(n.pageColor) : '#ffffff' }], 'Set');
        if (r) post({ t: 'pageColor', id: note.id, color: argb(r.c) });
      }),
      n.pageColor != null ? btn('No page colour', () => post({ t: 'pageColor', id: note.id, color: null })) : null,
      btn('Cover', () => post({ t: 'cover', id: note.id })),
      n.cover ? btn('No cover', () => post({ t: 'cover', id: note.id, clear: true })) : null,
      btn('Ribbons', async () => {
        const r = await ask('Ribbons on this note', [{ key: 'ids', type: 'checks', options: D.ribbons.map(x => [x.id, x.name, (n.ribbons || []).includes(x.id)]) }]);
        if (r) post({ t: 'noteRibbons', id: note.id, ribbons: r.ids });
      }),
      btn('Move', async () => {
        const r = await ask('Move the note to', [{ key: 'to', type: 'select', value: note.bookId, options: bookOptions() }]);
        if (r) { save(); post({ t: 'moveNote', id: note.id, bookId: Number(r.to) }); note.bookId = Number(r.to); }
      }),
      btn('Share', () => { save(); post({ t: 'share', kind: 'note', id: note.id }); }),
      btn('Delete', async () => { if (await sure('Delete this note?')) { const id = note.id; save(); note = null; post({ t: 'deleteNote', id }); goBack(); } }, 'danger'));
  }

  // ---- search, ribbons, trash, settings ---------------------------------------------------------
  function renderResults() {
    const { q, hits } = results || { q: '', hits: [] };
    main.append(h('h1.screen', null, 'Search: ', q));
    if (!hits.length) main.append(h('div.muted', null, 'Nothing found.'));
    for (const hit of hits) {
      const s = hit.snippet;
      const snip = hit.matchStart >= 0
        ? [s.slice(0, hit.matchStart), h('mark', null, s.substr(hit.matchStart, hit.matchLength)), s.slice(hit.matchStart + hit.matchLength)]
        : [s];
      main.append(h('div.hit', { onclick: () => openNote(hit.id) },
        h('b', null, hit.title || 'Untitled'), h('span.muted', null, '  ', hit.path.join(' / '), ' · ', hit.where),
        h('div', null, snip),
        hit.chips.length ? h('div', null, hit.chips.map(c => h('span.chip', { onclick: e => { e.stopPropagation(); post({ t: 'copy', text: c, what: 'Copied' }); } }, c))) : null));
    }
  }

  function renderRibbons() {
    main.append(h('h1.screen', null, 'Ribbons'));
    const edit = D.canEdit;
    if (edit) main.append(h('div.actions', null, btn('New ribbon', async () => {
      const r = await ask('A new ribbon', [{ key: 'name', label: 'Name' }, { key: 'c', label: 'Colour', type: 'color', value: '#7c4dff' }]);
      if (r && r.name.trim()) post({ t: 'newRibbon', name: r.name.trim(), color: argb(r.c) });
    }, 'main')));
    if (!D.ribbons.length) main.append(h('div.muted', null, 'No ribbons yet.'));
    for (const r of [...D.ribbons].sort((a, b) => a.sortOrder - b.sortOrder)) {
      const carry = D.notes.filter(n => n.ribbons.includes(r.id) && !shut(n.bookId)).sort((a, b) => b.updatedAt - a.updatedAt);
      main.append(h('h2.section', null, h('span.ribbon', { style: 'background:' + css(r.color) }), r.name, ' · ', carry.length,
        edit ? btn('Edit', async () => {
          const x = await ask('Edit the ribbon', [{ key: 'name', label: 'Name', value: r.name }, { key: 'c', label: 'Colour', type: 'color', value: css(r.color) }]);
          if (x && x.name.trim()) post({ t: 'editRibbon', id: r.id, name: x.name.trim(), color: argb(x.c) });
        }) : null,
        edit ? btn('Delete', async () => { if (await sure('Delete the ribbon ' + r.name + '?')) post({ t: 'deleteRibbon', id: r.id }); }, 'danger') : null));
      main.append(h('div.notes', null, carry.map(n => noteRow(n))));
    }
  }

  function renderTrash() {
    main.append(h('h1.screen', null, 'Trash'));
    const rows = trashRows || [];
    if (D.canEdit && rows.length) main.append(h('div.actions', null,
      btn('Empty the trash', async () => { if (await sure('Delete everything in the trash for good?')) post({ t: 'emptyTrash' }); }, 'danger')));
    if (!rows.length) main.append(h('div.muted', null, 'The trash is empty.'));
    main.append(h('div.notes', null, rows.map(r => h('div.note', null,
      h('div.text', null, h('b', null, r.kind === 'book' ? icon(r.icon) + ' ' : '📄 ', r.title || 'Untitled'),
        h('div.marks', null, 'Deleted ' + day(r.deletedAt), r.inside ? ' · ' + r.inside + ' inside' : '', r.where ? ' · from ' + r.where : '')),
      D.canEdit ? btn('Restore', () => post({ t: 'restore', kind: r.kind, id: r.id })) : null,
      D.canEdit ? btn('Delete for good', async () => { if (await sure('Delete ' + (r.title || 'this') + ' for good?')) post({ t: 'deleteForever', kind: r.kind, id: r.id }); }, 'danger') : null))));
  }

  function renderSettings() {
    const pc = D.pc;
    const s = (k, v) => post({ t: 'pc', key: k, value: v });
    const toggle = (label, on, change) => h('label.row', null, h('input', { type: 'checkbox', checked: !!on, onchange: e => change(e.target.checked) }), label);
    main.append(h('h1.screen', null, 'Settings'));

    main.append(h('h2.section', null, 'This PC'),
      h('label.row', null, 'Look ', h('select', { onchange: e => s('theme', e.target.value) },
        [['system', 'Like Windows'], ['light', 'Light'], ['paper', 'Paper'], ['dark', 'Dark'], ['dusk', 'Dusk'], ['black', 'Black']]
          .map(([v, l]) => h('option', { value: v, selected: pc.theme === v }, l)))),
      toggle('Lock X2 with Windows Hello', pc.appLock, v => s('appLock', v)),
      h('label.row', null, 'Lock after ', h('input', { type: 'number', min: 1, max: 60, value: String(pc.lockMinutes), style: 'width:70px',
        onchange: e => s('lockMinutes', Number(e.target.value)) }), ' minutes away'),
      toggle('Ask for Windows Hello before showing hidden passwords', pc.secretsHello, v => s('secretsHello', v)),
      toggle('Check spelling', pc.spellcheck, v => s('spellcheck', v)),
      !D.secretsOpen ? btn('Show hidden passwords', () => post({ t: 'secrets' })) : '');

    if (D.canEdit) {
      const set = (k, v) => post({ t: 'setting', key: k, value: v });
      const pic = (label, key, has) => h('div.row', null, label, btn('Choose', () => post({ t: 'settingPicture', key })),
        has ? btn('Remove', () => post({ t: 'settingPicture', key, clear: true })) : null);
      main.append(h('h2.section', null, 'Shared with your phone'),
        h('label.row', null, 'Your name ', h('input', { value: D.profile.name, onchange: e => set('profile_name', e.target.value.trim() || null) })),
        toggle('Greeting on the home screen', D.showGreeting, v => set('home_show_greeting', v)),
        toggle("Today's date on the home screen", D.showDate, v => set('home_show_date', v)),
        toggle('Your titles on the home screen', D.quickShown, v => set('quick_shown', v)),
        pic('Profile photo ', 'profile_photo', D.profile.photo), pic('Home banner ', 'home_banner', D.banner),
        pic('Pill picture ', 'pill_picture', D.pill), pic('Pill picture, full size ', 'pill_full', D.pillFull));
    }

    const use = storageUse;
    main.append(h('h2.section', null, 'Storage on this PC'),
      use ? h('div', null, `Notes ${size(use.notes) || '0 KB'} · Files ${size(use.files) || '0 KB'} · Backups ${size(use.backups) || '0 KB'} · Page cache ${size(use.cache) || '0 KB'} · Total ${size(use.total) || '0 KB'}`)
        : h('div.muted', null, 'Counting…'));
    if (!use) post({ t: 'storage' });

    main.append(h('h2.section', null, 'Google account'),
      pc.email ? h('div', null, 'Signed in as ', pc.email) : h('div.muted', null, pc.driveConfigured ? 'Not signed in.' : 'Google sign-in is not set up in this copy of X2.'),
      h('div.actions', null,
        pc.email && pc.owner ? btn('Your backups on Google Drive', () => post({ t: 'ownerBackups' })) : null,
        pc.email ? btn('Sign out of Google', () => post({ t: 'signOut' })) : null,
        pc.driveConfigured && !pc.email ? btn('Sign in on the profile screen', () => post({ t: 'profile' })) : null));

    const sync = pc.sync || {};
    main.append(h('h2.section', null, 'Sync and backups'),
      h('div', null, sync.on ? (sync.problem || 'Syncing with your phone' + (sync.live ? ', live' : '')) : D.local ? 'This vault is on this PC only.' : 'Showing a backup' + (pc.backupTime ? ' from ' + day(pc.backupTime) : '') + '.'),
      h('div.actions', null,
        sync.on ? btn('Sync now', () => post({ t: 'sync' })) : !D.local ? btn('Check for a newer backup', () => post({ t: 'sync' })) : null,
        btn('Open a shared file or backup', () => post({ t: 'openFile' })),
        btn('Save a whole backup', () => post({ t: 'share', kind: 'all' })),
        btn('Export as text', () => post({ t: 'export' }))));

    const up = pc.updates || {};
    main.append(h('h2.section', null, 'X2 ' + pc.version),
      h('div.actions', null,
        btn('Check for updates', () => post({ t: 'updates' })),
        up.ready ? btn('Restart to update to ' + up.ready, () => post({ t: 'restart' }), 'main') : null),
      up.oldInstall ? h('div.muted', null, 'An older X2 is still installed. Remove it in Windows Settings > Apps.') : '');

    main.append(h('h2.section', null, 'This PC and X2'),
      h('div.actions', null,
        btn('Lock now', () => post({ t: 'lock' })),
        btn('Profile screen', () => post({ t: 'profile' })),
        btn('Forget this PC', async () => { if (await sure('Remove X2’s notes, backups and keys from this PC?')) post({ t: 'forget' }); }, 'danger')));
  }

  function goBack() {
    const to = back.pop() || { name: 'home' };
    go(to.name === 'note' ? { name: 'home' } : to, false);
  }

  // ---- the bar --------------------------------------------------------------------------------
  $('#homeBtn').onclick = () => { back = []; go({ name: 'home' }, false); };
  for (const b of document.querySelectorAll('#tabs button')) b.onclick = () => {
    if (b.dataset.go === 'trash') post({ t: 'trash' });
    else go({ name: b.dataset.go });
  };
  let searchTimer;
  $('#search').addEventListener('input', e => {
    clearTimeout(searchTimer);
    const q = e.target.value;
    // An emptied box leaves the results, back to where the search began.
    searchTimer = setTimeout(() => { if (q.trim()) post({ t: 'search', q }); else if (at.name === 'results') goBack(); }, 250);
  });
  document.addEventListener('keydown', e => { if (e.key === 'Escape' && !$('#dialog').open && at.name !== 'home') goBack(); });

  // ---- what the host calls ------------------------------------------------------------------------
  window.X2App = {
    data(d, force) {
      D = d;
      // While a note is open the page keeps its own editor; the data only redraws the rest.
      if (at.name === 'note' && note && !force) return noteChrome();
      render();
    },
    goHome() { back = []; go({ name: 'home' }, false); },
    focusSearch() { $('#search').focus(); $('#search').select(); },
    toast,
    results(q, hits) { results = { q, hits }; if (at.name === 'results') render(); else go({ name: 'results' }); },
    trash(rows) { trashRows = rows; if (at.name === 'trash') render(); else go({ name: 'trash' }); },
    storage(use) { storageUse = use; if (at.name === 'settings') render(); },
  };

  window.X2Note = {
    open(n) {
      if (note && note.id !== n.id) leaveNote();
      note = n;
      dirty = false;
      if (at.name === 'note') render(); else go({ name: 'note', id: n.id });
    },
    insert(html) {
      const body = $('#body');
      if (!body || !note) return;
      focusCaret(body);
      document.execCommand('insertHTML', false, html);
      dress(body);
      touched();
    },
    pending,
    changed(n) {
      // A newer copy from the phone replaces what is shown, unless this PC has unsaved edits.
      if (!note || note.id !== n.id || dirty) return;
      Object.assign(note, n);
      render();
    },
  };

  post({ t: 'ready' });
})();
