// Row list of the Scenes and Playlists workbench (imported by Scenes.razor.cs and
// Playlists.razor.cs). rowsEl is the scrolling .lp-wb-body holding the .lp-scn-row
// rows; rangeEl is the span that shows which rows are in view.

const attached = new WeakMap();

function rows(rowsEl) {
  return rowsEl.querySelectorAll('.lp-scn-row');
}

// Writes "first–last / total" of the rows in view into rangeEl, using template
// ({0} first, {1} last, {2} total); a template without {0} falls back to "{0}–{1} / {2}".
function showRange(rowsEl, rangeEl, template) {
  const all = rows(rowsEl);
  if (all.length === 0) { rangeEl.textContent = ''; return; }
  const box = rowsEl.getBoundingClientRect();
  let first = -1, last = -1;
  all.forEach((row, i) => {
    const r = row.getBoundingClientRect();
    if (r.bottom > box.top + 1 && r.top < box.bottom - 1) {
      if (first < 0) first = i;
      last = i;
    }
  });
  if (first < 0) { first = 0; last = 0; }
  const fmt = template && template.includes('{0}') ? template : '{0}–{1} / {2}';
  rangeEl.textContent = fmt
    .replace('{0}', first + 1)
    .replace('{1}', last + 1)
    .replace('{2}', all.length);
}

export function attach(rowsEl, rangeEl, template) {
  if (!rowsEl || !rangeEl) return;
  detach(rowsEl);
  const update = () => showRange(rowsEl, rangeEl, template);
  const observer = new MutationObserver(update);
  observer.observe(rowsEl, { childList: true });
  rowsEl.addEventListener('scroll', update, { passive: true });
  window.addEventListener('resize', update);
  attached.set(rowsEl, { update, observer });
  update();
}

export function scrollToIndex(rowsEl, index) {
  const row = rowsEl && rows(rowsEl)[index];
  if (row) row.scrollIntoView({ block: 'center', behavior: 'smooth' });
}

export function scrollToEdge(rowsEl, toEnd) {
  if (!rowsEl) return;
  rowsEl.scrollTo({ top: toEnd ? rowsEl.scrollHeight : 0, behavior: 'smooth' });
}

export function detach(rowsEl) {
  const a = rowsEl && attached.get(rowsEl);
  if (!a) return;
  rowsEl.removeEventListener('scroll', a.update);
  window.removeEventListener('resize', a.update);
  a.observer.disconnect();
  attached.delete(rowsEl);
}
