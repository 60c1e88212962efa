// The code graph page (api/codegraph/view). It reads projectPath, folder and symbol from its address and draws with
// force-graph what api/codegraph/graph answers: a click on a file opens or closes it (expand) with its classes (open),
// a click on a symbol shows its card and opens or closes it (open). Without folder and symbol it draws the program folders' map
// (code-graph-map.js), whose folders open here.
'use strict';

window.CodeGraphView = (() => {
  const address = new URLSearchParams(location.search);
  const state = {
    projectPath: address.get('projectPath') || '',
    folder: address.get('folder') || '',
    symbol: address.get('symbol') || '',
    expanded: new Set(),
    opened: new Set(),
  };
  const italian = () => document.documentElement.lang === 'it';
  const palette = ['#4e79a7', '#f28e2b', '#59a14f', '#e15759', '#76b7b2', '#edc948', '#b07aa1', '#ff9da7', '#9c755f', '#bab0ac'];
  const colors = new Map();
  const colorOf = (name) => {
    if (!colors.has(name)) colors.set(name, palette[colors.size % palette.length]);
    return colors.get(name);
  };
  const element = (id) => document.getElementById(id);
  let graph = null;
  let opening = null;
  let fit = false;

  // GET api/codegraph/<route>; an error answer throws its message.
  async function api(route, params) {
    const answer = await fetch('/api/codegraph/' + route + '?' + new URLSearchParams(params));
    const body = await answer.json().catch(() => ({}));
    if (!answer.ok) throw new Error(body.error || body.title || answer.status + ' ' + answer.statusText);
    return body;
  }

  function banner(text) {
    element('cg-banner').textContent = text || '';
    element('cg-banner').classList.toggle('hidden', !text);
  }

  function status(text) {
    element('cg-status').textContent = text;
  }

  // The legend: a swatch for each kind (node) and relation (link) drawn.
  function legend(kinds, relations) {
    const root = element('cg-legend');
    root.replaceChildren();
    const add = (name, css) => {
      const item = document.createElement('span');
      item.className = css;
      const swatch = document.createElement('span');
      swatch.className = 'cg-swatch';
      swatch.style.background = colorOf(name);
      item.append(swatch, name);
      root.append(item);
    };
    [...new Set(kinds)].forEach((k) => add(k, 'cg-kind'));
    [...new Set(relations)].forEach((r) => add(r, 'cg-relation'));
  }

  // The one force-graph of the page, fit to #cg-graph, its nodes labelled with their name.
  function draw(nodes, links, onClick) {
    const box = element('cg-graph');
    if (!graph) {
      graph = new ForceGraph(box)
        .nodeColor((n) => colorOf(n.kind))
        .linkColor((l) => colorOf(l.relation))
        .linkDirectionalArrowLength(4)
        .linkDirectionalArrowRelPos(1)
        .onEngineStop(() => fit && graph.zoomToFit(400, 30))
        .nodeCanvasObjectMode(() => 'after')
        .nodeCanvasObject((n, ctx, scale) => {
          ctx.font = 12 / scale + 'px sans-serif';
          ctx.textAlign = 'center';
          ctx.textBaseline = 'top';
          ctx.fillStyle = getComputedStyle(document.body).getPropertyValue('--cg-text');
          ctx.fillText(n.label, n.x, n.y + 5);
        });
      window.addEventListener('resize', () => graph.width(box.clientWidth).height(box.clientHeight));
    }
    // Nodes drawn before keep their place.
    const before = new Map(graph.graphData().nodes.map((n) => [n.id, n]));
    nodes.forEach((n) => Object.assign(n, before.has(n.id) ? { x: before.get(n.id).x, y: before.get(n.id).y } : {}));
    // A new drawing is fit to the page once it settles; a change to it keeps the zoom.
    fit = !nodes.some((n) => before.has(n.id));
    graph.width(box.clientWidth).height(box.clientHeight)
      .nodeLabel((n) => n.title)
      .linkLabel((l) => l.title)
      .linkWidth((l) => l.width)
      .onNodeClick(onClick)
      .onBackgroundClick(() => element('cg-card').classList.add('hidden'))
      .graphData({ nodes, links });
  }

  // A symbol's card: qualified name, signature, file and line, summary.
  function card(node) {
    const root = element('cg-card');
    root.replaceChildren();
    const line = (css, text) => {
      if (!text) return;
      const div = document.createElement('div');
      div.className = css;
      div.textContent = text;
      root.append(div);
    };
    line('cg-name', node.qualifiedName || node.name);
    line('cg-signature', node.signature);
    line('cg-where', node.path ? node.path + (node.line ? ':' + node.line : '') : '');
    line('cg-summary', node.summary);
    root.classList.remove('hidden');
  }

  async function load() {
    try {
      const answer = await api('graph', {
        projectPath: state.projectPath,
        folder: state.folder,
        expand: [...state.expanded].join(','),
        open: [...state.opened].join(','),
        symbol: state.symbol,
      });
      banner('');
      const nodes = answer.nodes.map((n) => ({
        ...n,
        label: n.name + (n.kind === 'file' ? (n.expanded ? ' −' : ' +') : n.hidden > 0 && !n.expanded ? ' +' + n.hidden : ''),
        title: n.kind + ': ' + (n.qualifiedName || n.name),
        val: n.kind === 'file' ? 3 : 1,
      }));
      const links = answer.links.map((l) => ({
        ...l,
        title: l.relation + ' · ' + l.confidence + (l.count > 1 ? ' × ' + l.count : ''),
        width: Math.min(1 + Math.log2(l.count), 4),
      }));
      const files = nodes.filter((n) => n.kind === 'file').length;
      status(italian()
        ? `${files} file · ${nodes.length - files} simboli · ${links.length} collegamenti`
        : `${files} files · ${nodes.length - files} symbols · ${links.length} links`);
      legend(nodes.map((n) => n.kind), links.map((l) => l.relation));
      // A file just opened opens its classes (the roots under it) with it, so their calls show.
      const roots = opening ? nodes.filter((n) => n.parentId === 'file:' + opening && !state.opened.has(n.id)) : [];
      opening = null;
      if (roots.length) {
        roots.forEach((n) => state.opened.add(n.id));
        return load();
      }
      draw(nodes, links, (node) => {
        if (node.kind === 'file' && state.expanded.delete(node.path)) {
          nodes.filter((n) => n.path === node.path).forEach((n) => state.opened.delete(n.id));
        } else if (node.kind === 'file') {
          state.expanded.add(node.path);
          opening = node.path;
        } else {
          card(node);
          if (!state.opened.delete(node.id) && node.hidden > 0) state.opened.add(node.id);
        }
        load();
      });
    } catch (error) {
      banner(error.message);
    }
  }

  // The graph of one folder, as the address folder=<folder> gives it.
  function openFolder(folder) {
    state.folder = folder;
    address.set('folder', folder);
    history.replaceState(null, '', '?' + address);
    element('cg-card').classList.add('hidden');
    load();
  }

  document.addEventListener('DOMContentLoaded', () => {
    if (state.folder || state.symbol) load();
    else window.CodeGraphMap.show();
  });

  return { state, italian, api, banner, status, legend, draw, openFolder };
})();
