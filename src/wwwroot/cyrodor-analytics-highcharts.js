// Draws the analytics charts with the page's global Highcharts. buildOptions(model) is pure, so it also runs in node.
const GROUPS = {
    column: 'column columnchart',
    bar: 'bar barchart',
    line: 'line linechart',
    area: 'area areachart',
    stacked: 'stackedcolumns stackedcolumn stackedbar',
    columnline: 'columnline columnlinechart columnmap',
    combo: 'combo timeseries rangebarchart',
    dual: 'dualaxes dualaxeschart stepline stepchart',
    pie: 'pie piechart funnel pyramid',
    donut: 'donut donutchart multileveldonut sunburst',
    halfdonut: 'halfdonut semicircledonut semicirclepiechart stockallocation',
    animatedpie: 'animatedpie animatedpiechart radial polarpiechart',
    spider: 'spiderweb radar radarchart',
    ppolar: 'parallelpolar polar',
    apolar: 'advancedpolar advancedpolarchart wind',
    bubbles: 'packedbubbles packedbubble packedbubblechart bubble bubblechart wordcloud',
    sankey: 'sankey chord relationship dependencywheel arcdiagram riskheatmap dependencygraph',
    force: 'forcebars forcedirected force networkgraph scatter',
    bullet: 'bullet bulletchart',
    gauge: 'gauge',
    barrace: 'barrace barracechart histogram sequence',
    masterdetail: 'masterdetail timeseriesrange waterfall waterfallchart',
    musical: 'musical spline musicalscore variancebarlinechart',
    labeledline: 'labeledline linewithlabels stackedarea',
    labeledcolumns: 'labeledcolumns columnwithlabels boxwhisker boxplotgroups violinplotgroups',
    logline: 'logarithmicline logarithmic boxplot streamgraph',
    sparkline: 'sparkline',
    world: 'worldmap geomap map bubblemap',
    saudi: 'saudiheatmap geoheatmapsaudiarabia heatmap',
    malaysia: 'malaysiaheatmap geoheatmapmalaysia choropleth',
    folio: 'folioworldmap foliomap advancedmap'
};
const FAMILY = Object.fromEntries(Object.entries(GROUPS).flatMap(([family, names]) => names.split(' ').map(name => [name, family])));
const MAPS = { world: 'custom/world', folio: 'custom/world', saudi: 'countries/sa/sa-all', malaysia: 'countries/my/my-all' };
const PIES = ['pie', 'donut', 'halfdonut', 'animatedpie'];
const POLAR = ['spider', 'ppolar', 'apolar'];
// Default series type per family, and the C# series types that differ from Highcharts names.
const TYPES = { bar: 'bar', force: 'bar', barrace: 'bar', line: 'line', labeledline: 'line', logline: 'line', sparkline: 'line', masterdetail: 'line', spider: 'line', area: 'area', smoothline: 'spline', smootharea: 'areaspline', scatter: 'scatter', column: 'column' };
const LEGEND = { top: { verticalAlign: 'top' }, left: { align: 'left', verticalAlign: 'middle', layout: 'vertical' }, right: { align: 'right', verticalAlign: 'middle', layout: 'vertical' } };
const KEYS = ['hc-key', 'iso-a2', 'iso-a3', 'hc-a2', 'postal-code', 'fips', 'hasc', 'name', 'woe-name', 'alt-name'];
const prune = o => { if (o && typeof o === 'object') for (const k of Object.keys(o)) o[k] === undefined ? delete o[k] : prune(o[k]); return o; };
const axis = (a = {}) => ({ type: { linear: 'linear', logarithmic: 'logarithmic' }[a.scale], title: { text: a.title || null }, min: a.minimum ?? undefined, max: a.maximum ?? undefined, opposite: a.opposite, reversed: a.reversed, gridLineWidth: a.showGridLines ? 1 : 0, labels: { format: a.labelFormat || undefined } });

export const familyOf = kind => FAMILY[String(kind).toLowerCase()] ?? 'column';

export function buildOptions(model) {
    const f = familyOf(model.kind), p = model.presentation || {}, H = globalThis.Highcharts, dp = p.decimalPlaces ?? 0;
    const fmt = v => v == null ? '' : (p.valuePrefix || '') + (H ? H.numberFormat(v, dp) : (+v).toFixed(dp)) + (p.valueSuffix || '');
    const labelOf = function () { return fmt(this.y ?? this.value); };
    const pt = (c, y, o) => ({ y, custom: { category: c.label, filterValue: c.key }, ...o });
    const rows = model.categories.map((label, i) => ({ label, key: model.categoryValues?.[i] ?? label }));
    const split = model.splitCategories, at = new Map(), cats = [];
    const ci = rows.map(r => at.get(r.key) ?? (at.set(r.key, cats.length), cats.push(r) - 1));
    const pivot = split && !PIES.includes(f) && !MAPS[f] && !['sankey', 'barrace', 'bubbles'].includes(f);
    const ser = (s, j, vals, name = s.name) => ({ name, t: s.type, j, yAxis: s.yAxis, color: pivot ? undefined : s.color || undefined, visible: s.visible, labels: s.showDataLabels, vals });
    const sers = pivot
        ? model.series.flatMap((s, j) => [...new Set(split)].map(v => ser(s, j, cats.map((_, c) => s.data.find((_, r) => ci[r] === c && split[r] === v) ?? null), model.series.length > 1 ? `${s.name} · ${v}` : v)))
        : model.series.map((s, j) => ser(s, j, s.data));
    const points = pivot ? cats : rows, first = sers[0];
    const line = { marker: { enabled: f !== 'sparkline' && p.showMarkers }, lineWidth: p.lineWidth || undefined, fillOpacity: p.useGradient ? 0.9 : 0.4 };
    const o = {
        chart: { backgroundColor: p.backgroundColor || undefined, animation: p.animate, spacing: p.compact || f === 'sparkline' ? [4, 4, 4, 4] : undefined, polar: POLAR.includes(f) || undefined, inverted: f === 'bullet' || undefined },
        title: { text: f === 'sparkline' ? null : model.title || null },
        subtitle: { text: p.subtitle || null },
        colors: p.colors?.length ? p.colors : undefined,
        legend: { enabled: !!p.showLegend && f !== 'sparkline' && f !== 'bullet', ...LEGEND[p.legendPosition] },
        tooltip: { enabled: p.showTooltip, shared: p.sharedTooltip, valueDecimals: dp, valuePrefix: p.valuePrefix || undefined, valueSuffix: p.valueSuffix || undefined },
        exporting: { enabled: !!p.showExport },
        plotOptions: { series: { animation: p.animate, allowPointSelect: p.enablePointSelection }, line, spline: line, area: line, areaspline: line },
        series: []
    };
    if (f === 'musical' || p.enableSonification)
        o.exporting = { enabled: true, buttons: { contextButton: { enabled: !!p.showExport }, play: { text: '♫ Play', onclick() { this.toggleSonify?.(); } } } };
    if (MAPS[f]) {
        const features = H?.maps?.[MAPS[f]]?.features || [], keyOf = {};
        for (const k of KEYS) for (const { properties: q } of features) String(q[k] ?? '').split('|').forEach(v => v && (keyOf[v.toLowerCase()] ??= q['hc-key']));
        const data = rows.map((c, r) => pt(c, undefined, { 'hc-key': keyOf[String(c.key).toLowerCase()] ?? String(c.key).toLowerCase(), name: c.label, value: first.vals[r], z: f === 'folio' ? first.vals[r] : undefined }));
        o.chart.map = MAPS[f];
        o.mapNavigation = { enabled: true, buttonOptions: { verticalAlign: 'bottom' } };
        const s = { name: first.name, joinBy: 'hc-key', data, color: first.color, dataLabels: { enabled: !!p.showDataLabels, format: '{point.name}' } };
        if (f === 'folio') o.series = [{ type: 'map', name: 'Map', showInLegend: false, enableMouseTracking: false }, { ...s, type: 'mapbubble', minSize: 6, maxSize: '12%' }];
        else { o.colorAxis = { maxColor: first.color || p.colors?.[0] }; o.series = [{ ...s, type: 'map', color: undefined }]; }
        return prune(o);
    }
    if (PIES.includes(f)) {
        const inner = f === 'pie' || f === 'animatedpie' ? undefined : `${p.donutInnerSize || 50}%`;
        o.plotOptions.pie = {
            innerSize: inner, showInLegend: true, animation: f === 'animatedpie' && p.animate !== false ? { duration: 2000 } : undefined,
            dataLabels: { enabled: true, formatter() { return this.name + (p.showDataLabels ? ': ' + fmt(this.y) : ''); } },
            ...(f === 'halfdonut' ? { startAngle: -90, endAngle: 90, center: ['50%', '75%'], size: '110%' } : {})
        };
        const whole = rows.map((c, r) => pt(c, first.vals[r], { name: split ? `${c.label} · ${split[r]}` : c.label }));
        o.series = split
            ? [{ type: 'pie', name: first.name, size: '60%', innerSize: inner, dataLabels: { distance: -30 }, data: cats.map((c, k) => pt(c, rows.reduce((t, _, r) => t + (ci[r] === k ? first.vals[r] ?? 0 : 0), 0), { name: c.label })) },
                { type: 'pie', name: first.name, size: '100%', innerSize: '60%', data: whole }]
            : [{ type: 'pie', name: first.name, data: whole }];
        return prune(o);
    }
    if (f === 'sankey' || f === 'force' && model.relationships) {
        const rel = model.relationships || rows.map((c, r) => ({ from: c.key, to: model.splitValues?.[r] ?? split?.[r] ?? first.name, weight: first.vals[r], categoryIndex: r, fromLabel: c.label, toLabel: split?.[r] ?? first.name }));
        const nodes = new Map();
        const data = rel.map(r => {
            const c = pt(rows[r.categoryIndex] ?? { label: r.fromLabel, key: r.from }, undefined).custom;
            nodes.set(r.from, { id: r.from, name: r.fromLabel, custom: c });
            if (!nodes.has(r.to)) nodes.set(r.to, { id: r.to, name: r.toLabel });
            return { from: r.from, to: r.to, weight: r.weight, custom: c };
        });
        o.series = [{ type: f === 'sankey' ? 'sankey' : 'networkgraph', name: first?.name, data, nodes: [...nodes.values()], dataLabels: f === 'force' ? { enabled: true, linkFormat: '' } : undefined, marker: f === 'force' ? { radius: 12 } : undefined }];
        return prune(o);
    }
    if (f === 'gauge') {
        o.pane = { center: ['50%', '75%'], size: '130%', startAngle: -90, endAngle: 90, background: { innerRadius: '60%', outerRadius: '100%', shape: 'arc' } };
        o.yAxis = { ...axis(p.yAxis), min: p.gaugeMinimum ?? 0, max: p.gaugeMaximum ?? undefined, lineWidth: 0, gridLineWidth: 0, minorTickInterval: null, tickPositions: [p.gaugeMinimum ?? 0, p.gaugeMaximum], labels: { y: 16 } };
        const solid = sers.length === 1 && points.length === 1, colors = o.colors || H?.getOptions().colors || [];
        // One solid arc for a single value; otherwise a needle per category and calculation.
        o.series = sers.map((s, j) => ({ type: solid ? 'solidgauge' : 'gauge', name: s.name, color: s.color, wrap: false, data: points.map((c, i) => pt(c, s.vals[i], { name: c.label, dial: solid ? undefined : { backgroundColor: colors[(j * points.length + i) % colors.length] } })), dataLabels: { enabled: solid, formatter: labelOf, borderWidth: 0, y: -24, style: { fontSize: '1.4em' } } }));
        return prune(o);
    }
    if (f === 'bubbles') {
        o.plotOptions.packedbubble = { minSize: '30%', maxSize: '120%', layoutAlgorithm: { splitSeries: !!split, gravitationalConstant: 0.02, enableSimulation: false }, dataLabels: { enabled: true, format: '{point.name}' } };
        const bubble = (s, r) => pt(rows[r], undefined, { name: split?.[r] ?? rows[r].label, value: s.vals[r] });
        // With a split, each category is a cluster of bubbles named by the split values.
        o.series = split
            ? cats.map((c, k) => ({ type: 'packedbubble', name: c.label, data: rows.flatMap((_, r) => ci[r] === k ? [bubble(first, r)] : []) }))
            : sers.map(s => ({ type: 'packedbubble', name: s.name, color: s.color, visible: s.visible, data: s.vals.map((_, r) => bubble(s, r)) }));
        return prune(o);
    }
    // Cartesian and polar kinds.
    const refs = (n, last) => (p.referenceLines || []).filter(r => Math.min(r.yAxis || 0, last) === n).map(r => ({ value: r.value, color: r.color || '#c62828', width: 2, zIndex: 5, label: { text: r.name } }));
    const yAxes = [axis(p.yAxis)];
    if (f === 'logline') yAxes[0].type = 'logarithmic';
    if (!POLAR.includes(f) && f !== 'bullet' && (f === 'dual' || sers.some(s => s.yAxis === 1))) yAxes.push(axis(p.secondaryYAxis));
    yAxes.forEach((a, n) => a.plotLines = refs(n, yAxes.length - 1));
    o.xAxis = { ...axis(p.xAxis), type: undefined, categories: points.map(c => c.label) };
    o.yAxis = yAxes;
    o.plotOptions.series.stacking = { normal: 'normal', stack: 'normal', percent: 'percent' }[p.stacking] || (['stacked', 'force'].includes(f) ? 'normal' : undefined);
    const typeOf = s => s.t !== 'automatic' && TYPES[s.t] || (s.j && ['columnline', 'dual'].includes(f) ? 'line' : s.j && (f === 'combo' || f === 'musical') ? 'spline' : TYPES[f] || 'column');
    const dataLabels = s => ({ enabled: !!(s.labels || p.showDataLabels || f === 'labeledline' || f === 'labeledcolumns'), formatter: labelOf });
    o.series = sers.map(s => ({ type: typeOf(s), name: s.name, yAxis: yAxes.length > 1 ? (f === 'dual' && s.j ? 1 : s.yAxis) : 0, color: s.color, visible: s.visible, dataLabels: dataLabels(s), data: s.vals.map((y, i) => pt(points[i], y)) }));
    if (f === 'spider' || f === 'apolar') {
        Object.assign(o.xAxis, { tickmarkPlacement: 'on', lineWidth: 0 });
        Object.assign(yAxes[0], { gridLineInterpolation: f === 'spider' ? 'polygon' : undefined, lineWidth: 0, min: p.yAxis?.minimum ?? 0 });
        o.plotOptions.series = { ...o.plotOptions.series, pointPlacement: 'on', groupPadding: 0, pointPadding: 0 };
    }
    // A spider web draws a line per category over the calculations as spokes.
    if (f === 'spider') [o.xAxis.categories, o.series] = [sers.map(s => s.name), points.map((c, i) => ({ type: 'line', name: c.label, dataLabels: dataLabels({}), data: sers.map(s => pt(c, s.vals[i])) }))];
    // Advanced polar: a ring of bubbles sized by the calculation per series, and a caption comparing the series' totals.
    if (f === 'apolar') {
        Object.assign(yAxes[0], { min: 0, max: sers.length + 1, tickInterval: 1, labels: { enabled: false } });
        o.tooltip.pointFormat = '{series.name}: <b>{point.z}</b>';
        o.series = sers.map((s, k) => ({ type: 'bubble', name: s.name, color: s.color, visible: s.visible, data: s.vals.map((z, i) => pt(points[i], k + 1, { x: i, z })) }));
        o.caption = { text: sers.map(s => [s.name, s.vals.reduce((t, v) => t + (v ?? 0), 0)]).sort((a, b) => b[1] - a[1]).map(([n, t]) => `${n}: ${fmt(t)}`).join(' · ') };
    }
    if (f === 'sparkline') {
        o.xAxis.visible = false;
        yAxes[0].visible = false;
        o.chart.height = 40;
        o.credits = { enabled: false };
    }
    if (f === 'bullet') {
        o.plotOptions.bullet = { pointPadding: 0.25, borderWidth: 0, targetOptions: { width: '140%' } };
        o.series = [{ type: 'bullet', name: first.name, color: first.color, dataLabels: dataLabels(first), data: points.map((c, i) => pt(c, first.vals[i], { target: sers[1]?.vals[i] ?? undefined })) }];
    }
    if (f === 'barrace') {
        // Every step holds each category once, so sorting by name never adds a point.
        const frames = (split ? [...new Set(split)] : [null]).map(v => ({ label: v, data: cats.map((c, k) => pt(c, first.vals[rows.findIndex((_, r) => ci[r] === k && (!split || split[r] === v))] ?? null, { name: c.label })) }));
        o.xAxis = { ...o.xAxis, type: 'category', categories: undefined };
        o.series = [{ type: 'bar', name: first.name, color: first.color, colorByPoint: true, dataLabels: { ...dataLabels(first), enabled: true }, dataSorting: { enabled: true, matchByName: true }, data: frames.at(-1).data }];
        if (split) o.subtitle.text = frames.at(-1).label;
        o._race = frames;
    }
    if (f === 'masterdetail') {
        o.xAxis.minRange = 1;
        o._master = {
            chart: { backgroundColor: o.chart.backgroundColor, zooming: { type: 'x' } },
            title: { text: null }, legend: { enabled: false }, tooltip: { enabled: false }, exporting: { enabled: false }, colors: o.colors,
            xAxis: { categories: o.xAxis.categories, labels: { enabled: false } }, yAxis: { title: { text: null }, labels: { enabled: false }, gridLineWidth: 0 },
            plotOptions: { series: { animation: false, enableMouseTracking: false, marker: { enabled: false }, lineWidth: 1 } },
            series: o.series.map(s => ({ type: 'area', name: s.name, color: s.color, data: s.data.map(d => d.y) }))
        };
    }
    return prune(o);
}

const live = new Map();

export function render(containerId, model, dotNetRef) {
    destroy(containerId);
    const H = globalThis.Highcharts, el = document.getElementById(containerId);
    if (!H || !el) return;
    const o = buildOptions(model), { _master: master, _race: race } = o, state = { charts: [] };
    delete o._master;
    delete o._race;
    const steps = race?.length > 1, play = steps && model.presentation?.animate !== false;
    // Highcharts writes into the point objects it is given, so each step is drawn from a copy.
    const copy = i => race[i].data.map(d => ({ ...d })), at = play ? 0 : race?.length - 1;
    if (steps) [o.series[0].data, o.subtitle.text] = [copy(at), race[at].label];
    if (dotNetRef) Object.assign(o.plotOptions.series, { cursor: 'pointer', point: { events: { click() { const c = this.options.custom; if (c) dotNetRef.invokeMethodAsync('OnPointSelected', c); } } } });
    live.set(containerId, state);
    el.replaceChildren();
    if (master) {
        const [detail, overview] = [0, 1].map(() => el.appendChild(document.createElement('div')));
        overview.style.height = '90px';
        detail.style.height = Math.max(el.clientHeight - 90, 150) + 'px';
        master.chart.events = {
            selection(e) {
                const { min, max } = e.xAxis[0];
                state.charts[0].xAxis[0].setExtremes(min, max);
                this.xAxis[0].removePlotBand('range');
                this.xAxis[0].addPlotBand({ id: 'range', from: min, to: max, color: 'rgba(0, 0, 0, 0.1)' });
                return false;
            }
        };
        state.charts.push(H.chart(detail, o), H.chart(overview, master));
    }
    // A sparkline is a table: a row per calculation with its name and a small trend line.
    else if (familyOf(model.kind) === 'sparkline') {
        const table = el.appendChild(document.createElement('table'));
        table.className = 'analytics-sparklines';
        for (const s of o.series) { const row = table.insertRow(); row.insertCell().textContent = s.name; state.charts.push(H.chart(row.insertCell(), { ...o, series: [s] })); }
    }
    else {
        const box = steps ? el.appendChild(document.createElement('div')) : el;
        if (steps) box.style.height = el.clientHeight - 40 + 'px';
        state.charts.push(MAPS[familyOf(model.kind)] ? H.mapChart(box, o) : H.chart(box, o));
    }
    // Bar race: a play/pause button and a slider over the steps.
    if (steps) {
        const bar = el.appendChild(document.createElement('div')), button = bar.appendChild(document.createElement('button')), slider = bar.appendChild(document.createElement('input')), chart = state.charts[0];
        bar.className = 'analytics-race';
        Object.assign(slider, { type: 'range', min: 0, max: race.length - 1, value: at });
        button.type = 'button';
        const show = i => { slider.value = i; chart.series[0].setData(copy(i), true, { duration: 600 }); chart.setSubtitle({ text: race[i].label }); };
        const pause = () => { clearInterval(state.timer); state.timer = null; button.textContent = '▶'; };
        const start = () => { if (+slider.value === race.length - 1) show(0); button.textContent = '❚❚'; state.timer = setInterval(() => +slider.value < race.length - 1 ? show(+slider.value + 1) : pause(), 1200); };
        button.onclick = () => state.timer ? pause() : start();
        slider.oninput = () => { pause(); show(+slider.value); };
        play ? start() : pause();
    }
}

export function destroy(containerId) {
    const state = live.get(containerId);
    if (!state) return;
    clearInterval(state.timer);
    // With data sorting on, Highcharts removes each point after a delay, when the chart is gone.
    state.charts.forEach(chart => { chart.series.forEach(s => s.options.dataSorting = undefined); chart.destroy(); });
    live.delete(containerId);
}
