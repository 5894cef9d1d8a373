// Shared by the app's web panes (home.html, store.html, mods.html).
// Loading: MainWindow maps the virtual host https://fenrania.example/ to the Web folder beside the exe
// (CoreWebView2.SetVirtualHostNameToFolderMapping) and navigates to the page; nothing here goes online.
// Window -> page: PostWebMessageAsJson (or AsString) of one object whose `view` says what to draw; post it
// after NavigationCompleted. Keys may be PascalCase (JsonDefaults) or camelCase: they are read as camelCase.
// Page -> window: one JSON string per action (read with TryGetWebMessageAsString into ModsMessage:
// action, community, text, sort, category, fullName, kind, page).
const $ = id => document.getElementById(id);
const post = m => window.chrome?.webview?.postMessage(JSON.stringify(m));
const esc = s => String(s ?? '').replace(/[&<>"']/g, c => `&#${c.charCodeAt(0)};`);
const camel = v => Array.isArray(v) ? v.map(camel) : v && typeof v === 'object'
  ? Object.fromEntries(Object.entries(v).map(([k, x]) => [k[0].toLowerCase() + k.slice(1), camel(x)])) : v;

/** A button that posts `msg` to the window when clicked. */
const act = (label, msg) => `<button data-msg="${esc(JSON.stringify(msg))}">${esc(label)}</button>`;

/** One mod as a card; works for a store listing and an installed mod alike. */
const modCard = (m, buttons) => `<div class="card">
  ${m.previewUrl || m.iconUrl ? `<img src="${esc(m.previewUrl || m.iconUrl)}" alt="">` : ''}
  <div class="body"><b>${esc(m.name || m.fullName || m.itemId)}</b> <span class="muted">${esc(m.version)}</span>
  <div class="muted">${esc(m.author)}${m.downloads ? ` · ${Number(m.downloads).toLocaleString()} downloads` : ''}</div>
  <div>${esc(m.summary || m.description)}</div></div><div class="actions">${buttons}</div></div>`;

/** Calls render with each message the window sends. */
function onData(render) {
  window.chrome?.webview?.addEventListener('message', e => render(camel(typeof e.data === 'string' ? JSON.parse(e.data) : e.data)));
}

document.addEventListener('click', e => {
  const t = e.target.closest('[data-msg]');
  if (t) post(JSON.parse(t.dataset.msg));
});
