// node --test tests/js: the Highcharts options that cyrodor-analytics-highcharts.js builds from the renderer's model.
import test from 'node:test';
import assert from 'node:assert/strict';
import { readFileSync } from 'node:fs';
import { buildOptions, familyOf } from '../../src/wwwroot/cyrodor-analytics-highcharts.js';

const series = (name, data, o = {}) => ({ name, type: 'automatic', yAxis: 0, color: null, visible: true, showDataLabels: false, data, ...o });
const model = (kind, o = {}, p = {}) => ({
    kind, title: 'Orders', categories: ['Saudi Arabia', 'Malaysia'], categoryValues: ['sa', 'my'], splitCategories: null, relationships: null,
    series: [series('Amount', [5, 7]), series('Quantity', [1, 2])], ...o,
    presentation: { showLegend: true, legendPosition: 'bottom', showTooltip: true, showExport: true, animate: true, showMarkers: true, stacking: 'none', decimalPlaces: 2, lineWidth: 2, donutInnerSize: 50, xAxis: {}, yAxis: { showGridLines: true }, secondaryYAxis: { opposite: true }, referenceLines: [], ...p }
});
const custom = o => o.series.flatMap(s => s.data.map(d => d.custom));

test('every name of a chart kind maps to the family of its picker name', () => {
    const body = readFileSync(new URL('../../src/Contracts/Enums.cs', import.meta.url), 'utf8').split('public enum AnalyticsChartKind')[1].split('}')[0];
    const kinds = body.split('\n').map(line => [...line.matchAll(/(\w+) = (\w+)/g)]).filter(m => m.length)
        .map(m => ({ picker: m.find(([, , v]) => /^\d+$/.test(v))[1].toLowerCase(), names: m.map(([, n]) => n.toLowerCase()) }))
        .filter(k => !['table', 'keynumber', 'groupedtable'].includes(k.picker));
    assert.equal(kinds.length, 31);
    assert.equal(new Set(kinds.map(k => familyOf(k.picker))).size, 31);
    for (const k of kinds) for (const name of k.names) assert.equal(familyOf(name), familyOf(k.picker), name);
});

test('presentation options reach a column chart', () => {
    const o = buildOptions(model('column', { series: [series('Amount', [5, 7], { color: '#123456', showDataLabels: true }), series('Quantity', [1, 2], { type: 'smoothline', yAxis: 1, visible: false })] }, {
        subtitle: 'By country', colors: ['#d62728'], legendPosition: 'top', sharedTooltip: true, showExport: false, animate: false, stacking: 'percent', decimalPlaces: 1, valuePrefix: '$', valueSuffix: ' k',
        yAxis: { title: 'Revenue', scale: 'logarithmic', minimum: 1, maximum: 100, reversed: true, showGridLines: false, labelFormat: '{value}%' }, secondaryYAxis: { title: 'Units', opposite: true },
        referenceLines: [{ name: 'Target', value: 6, yAxis: 0, color: '#00f' }]
    }));
    assert.deepEqual([o.title.text, o.subtitle.text, o.colors, o.legend.verticalAlign, o.tooltip.shared, o.tooltip.valuePrefix, o.exporting.enabled, o.chart.animation, o.plotOptions.series.stacking], ['Orders', 'By country', ['#d62728'], 'top', true, '$', false, false, 'percent']);
    assert.deepEqual(o.yAxis.map(a => [a.title.text, a.type, a.min, a.max, a.reversed, a.gridLineWidth, a.labels.format, a.opposite]), [['Revenue', 'logarithmic', 1, 100, true, 0, '{value}%', undefined], ['Units', undefined, undefined, undefined, undefined, 0, undefined, true]]);
    assert.deepEqual(o.yAxis[0].plotLines.map(l => [l.value, l.label.text, l.color]), [[6, 'Target', '#00f']]);
    assert.deepEqual(o.series.map(s => [s.type, s.yAxis, s.color, s.visible, s.dataLabels.enabled]), [['column', 0, '#123456', true, true], ['spline', 1, undefined, false, false]]);
    assert.equal(o.series[0].dataLabels.formatter.call({ y: 5 }), '$5.0 k');
});

test('each family draws its own Highcharts shape', () => {
    const one = { series: [series('Amount', [5, 7])] };
    const shape = (kind, o, p) => { const r = buildOptions(model(kind, o, p)); return r.series.map(s => `${s.type}:${s.data?.length ?? 0}`).join(' ') + (r.chart.polar ? ' polar' : '') + (r.chart.map ? ' ' + r.chart.map : ''); };
    assert.equal(shape('pie', one), 'pie:2');
    assert.equal(shape('donut', { ...one, splitCategories: ['S', 'C'] }), 'pie:2 pie:2');
    assert.equal(shape('spiderweb', one), 'line:1 line:1 polar');
    assert.equal(shape('gauge', one, { gaugeMaximum: 10 }), 'gauge:2');
    assert.equal(shape('bullet'), 'bullet:2');
    assert.equal(shape('packedbubbles', { ...one, splitCategories: ['S', 'C'] }), 'packedbubble:1 packedbubble:1');
    assert.equal(shape('saudiheatmap', one), 'map:2 countries/sa/sa-all');
    assert.equal(shape('folioworldmap', one), 'map:0 mapbubble:2 custom/world');
    assert.equal(shape('musical'), 'column:2 spline:2');
    assert.equal(shape('dualaxes'), 'column:2 line:2');
    assert.equal(buildOptions(model('bullet')).series[0].data[1].target, 2);
    assert.equal(buildOptions(model('logarithmicline', one)).yAxis[0].type, 'logarithmic');
    assert.ok(buildOptions(model('masterdetail', one))._master);
});

test('every point carries the clicked category label and raw key', () => {
    const one = { series: [series('Amount', [5, 7])] }, keys = [{ category: 'Saudi Arabia', filterValue: 'sa' }, { category: 'Malaysia', filterValue: 'my' }];
    for (const kind of ['column', 'pie', 'gauge', 'packedbubbles', 'worldmap', 'barrace', 'spiderweb'])
        assert.deepEqual(custom(buildOptions(model(kind, one))).slice(0, 2), keys, kind);
    const sankey = buildOptions(model('sankey', { ...one, relationships: [{ from: 'sa', to: 'S', weight: 5, categoryIndex: 0, fromLabel: 'Saudi Arabia', toLabel: 'Shipped' }] }));
    assert.deepEqual(custom(sankey), [keys[0]]);
    assert.deepEqual(sankey.series[0].nodes.map(n => n.name), ['Saudi Arabia', 'Shipped']);
});

test('gauge, bar race, sparkline, advanced polar and spider web draw what the workspace says', () => {
    const three = { categories: ['Saudi Arabia', 'Malaysia', 'Saudi Arabia'], categoryValues: ['sa', 'my', 'sa'], splitCategories: ['S', 'S', 'C'], series: [series('Amount', [5, 7, 9])] };
    assert.deepEqual(buildOptions(model('gauge', {}, { gaugeMaximum: 30 })).yAxis.tickPositions, [0, 30]);
    assert.deepEqual(buildOptions(model('barrace', three))._race.map(f => [f.label, f.data.map(d => `${d.name}:${d.y}`)]), [['S', ['Saudi Arabia:5', 'Malaysia:7']], ['C', ['Saudi Arabia:9', 'Malaysia:null']]]);
    const spark = buildOptions(model('sparkline'));
    assert.deepEqual([spark.series.map(s => s.name), spark.chart.height], [['Amount', 'Quantity'], 40]);
    const polar = buildOptions(model('advancedpolar', three));
    assert.deepEqual(polar.series.map(s => [s.type, s.name, s.data.map(d => `${d.x}/${d.y}/${d.z}`).join(' ')]), [['bubble', 'S', '0/1/5 1/1/7'], ['bubble', 'C', '0/2/9 1/2/null']]);
    assert.deepEqual([polar.plotOptions.series.stacking, polar.caption.text], [undefined, 'S: 12.00 · C: 9.00']);
    const spider = buildOptions(model('spiderweb'));
    assert.deepEqual([spider.xAxis.categories, spider.series.map(s => [s.name, s.data.map(d => d.y)])], [['Amount', 'Quantity'], [['Saudi Arabia', [5, 1]], ['Malaysia', [7, 2]]]]);
});
