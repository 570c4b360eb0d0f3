// The map viewer's vector-tile layers: Leaflet.VectorGrid draws /maps/{ws:layer}/{z}/{x}/{y}.pbf with the
// symbolizers of the layer's style.json (the style's own ones, else its first rule's).
window.mapSystem = Object.assign(window.mapSystem || {}, {
    async addVectorLayer(map, id, url, styleUrl) {
        window.mapSystem.removeVectorLayer(map, id);
        const placeholder = map.msLayers[id] = {};
        const style = await fetch(styleUrl).then(r => r.ok ? r.json() : {}).catch(() => ({}));
        const rule = (style.rules || [])[0] || {};
        const fill = style.fill || rule.fill, line = style.line || rule.line, point = style.point || rule.point;
        const look = {
            fill: !!(fill || point),
            fillColor: (fill || point || {}).color || '#0052cc',
            fillOpacity: fill ? fill.opacity : 0.8,
            stroke: !!line || !fill,
            color: (line || fill || point || {}).color || '#0052cc',
            weight: line ? line.width : 1,
            dashArray: line && line.dash ? line.dash.join(',') : null,
            radius: point ? point.radius : 3,
        };
        // The MVT layer is named after the catalogue layer (the part after "ws:").
        const layerName = id.substring(id.indexOf(':') + 1);
        // Removed or replaced while the style loaded: nothing to add.
        if (map.msLayers[id] !== placeholder) return;
        map.msLayers[id] = L.vectorGrid.protobuf(url, {
            rendererFactory: L.canvas.tile,
            maxZoom: 22,
            vectorTileLayerStyles: { [layerName]: look },
        }).addTo(map);
    },
    removeVectorLayer(map, id) {
        if (map.msLayers[id] instanceof L.Layer) map.removeLayer(map.msLayers[id]);
        delete map.msLayers[id];
    },
});
