// The program folders' map of the code graph page (api/codegraph/view without folder and symbol): the folders that
// api/codegraph/map answers, their links from api/codegraph/map-links, one part at a time. A click on a folder opens
// its graph (code-graph-view.js).
'use strict';

window.CodeGraphMap = (() => {
  async function show() {
    const view = window.CodeGraphView;
    const projectPath = view.state.projectPath;
    try {
      const map = await view.api('map', { projectPath, links: 'none' });
      const parts = await Promise.all(map.groups.map((g) => view.api('map-links', { projectPath, part: g.id })));
      view.banner('');
      // A part's links hold those that come in as well as those that go out: each is drawn once.
      const links = new Map();
      parts.flatMap((p) => p.links).forEach((l) => links.set(l.from + '\n' + l.to, {
        source: l.from,
        target: l.to,
        // Drawn in the colour of its most frequent relation; its title names them all.
        relation: Object.entries(l.byRelation).sort((a, b) => b[1] - a[1])[0][0],
        title: Object.entries(l.byRelation).map(([relation, n]) => relation + ' × ' + n).join(', '),
        width: Math.min(1 + Math.log2(l.count), 6),
      }));
      const italian = view.italian();
      const counts = (files, symbols) => (italian ? `${files} file · ${symbols} simboli` : `${files} files · ${symbols} symbols`);
      const nodes = map.groups.map((g) => ({
        ...g,
        label: g.label || g.id,
        title: `${g.label || g.id}: ${counts(g.files, g.symbols)}`,
        val: 1 + Math.log2(1 + g.files),
      }));
      view.status(`${nodes.length} ${italian ? 'cartelle di programma' : 'program folders'} · ${counts(map.files, map.symbols)}`);
      view.legend(nodes.map((n) => n.kind), [...links.values()].map((l) => l.relation));
      view.draw(nodes, [...links.values()], (node) => node.folder != null && view.openFolder(node.folder));
    } catch (error) {
      view.banner(error.message);
    }
  }

  return { show };
})();
