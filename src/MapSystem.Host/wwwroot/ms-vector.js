// The 3D map viewer (MapViewer3D): a tilted MapLibre GL scene over the OpenStreetMap basemap, with each
// layer's features loaded from OGC API Features (polygons extruded, lines, points). Scenes are kept by handle.
window.mapSystem3d = (() => {
    const scenes = {};
    let count = 0;
    const kinds = (...types) => ['match', ['geometry-type'], types, true, false];
    // [minLon, minLat, maxLon, maxLat] of every coordinate in a GeoJSON value.
    const extend = (b, c) => {
        if (typeof c[0] === 'number') { b[0] = Math.min(b[0], c[0]); b[1] = Math.min(b[1], c[1]); b[2] = Math.max(b[2], c[0]); b[3] = Math.max(b[3], c[1]); }
        else c.forEach(x => extend(b, x));
        return b;
    };
    const fly = (map, b) => { if (b && b[0] <= b[2]) map.fitBounds([[b[0], b[1]], [b[2], b[3]]], { padding: 40, pitch: 55, maxZoom: 16 }); };
    return {
        initScene(elementId, lon, lat) {
            const map = new maplibregl.Map({
                container: elementId, center: [lon, lat], zoom: 5, pitch: 55,
                style: {
                    version: 8,
                    sources: { base: { type: 'raster', tiles: ['https://tile.openstreetmap.org/{z}/{x}/{y}.png'], tileSize: 256, attribution: '&copy; OpenStreetMap' } },
                    layers: [{ id: 'base', type: 'raster', source: 'base' }],
                },
            });
            map.addControl(new maplibregl.NavigationControl({ visualizePitch: true }), 'top-left');
            const handle = 'scene' + (++count);
            scenes[handle] = { map, bounds: {}, ready: new Promise(r => map.once('load', r)) };
            return handle;
        },
        // Loads the features at url as layer id and returns how many there are.
        async loadLayer(handle, id, url, color) {
            const s = scenes[handle];
            const data = await (await fetch(url, { headers: { Accept: 'application/geo+json' } })).json();
            await s.ready;
            s.map.addSource(id, { type: 'geojson', data });
            s.map.addLayer({ id: id + '/fill', type: 'fill-extrusion', source: id, filter: kinds('Polygon', 'MultiPolygon'),
                paint: { 'fill-extrusion-color': color, 'fill-extrusion-height': 30, 'fill-extrusion-opacity': 0.7 } });
            s.map.addLayer({ id: id + '/line', type: 'line', source: id, filter: kinds('LineString', 'MultiLineString'),
                paint: { 'line-color': color, 'line-width': 2 } });
            s.map.addLayer({ id: id + '/point', type: 'circle', source: id, filter: kinds('Point', 'MultiPoint'),
                paint: { 'circle-color': color, 'circle-radius': 4, 'circle-stroke-color': '#fff', 'circle-stroke-width': 1 } });
            const features = data.features || [];
            s.bounds[id] = features.reduce((b, f) => f.geometry && f.geometry.coordinates ? extend(b, f.geometry.coordinates) : b, [180, 90, -180, -90]);
            return features.length;
        },
        setLayerVisible(handle, id, visible) {
            const map = scenes[handle].map;
            ['/fill', '/line', '/point'].forEach(k => map.getLayer(id + k) && map.setLayoutProperty(id + k, 'visibility', visible ? 'visible' : 'none'));
        },
        focusLayer(handle, id) {
            fly(scenes[handle].map, scenes[handle].bounds[id]);
        },
        focusData(handle) {
            const all = Object.values(scenes[handle].bounds).filter(b => b[0] <= b[2]);
            if (all.length) fly(scenes[handle].map, all.reduce((a, b) => [Math.min(a[0], b[0]), Math.min(a[1], b[1]), Math.max(a[2], b[2]), Math.max(a[3], b[3])]));
        },
        dispose(handle) {
            scenes[handle]?.map.remove();
            delete scenes[handle];
        },
    };
})();
