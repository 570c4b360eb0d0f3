// The map pages' Leaflet interop (MapViewer, the style designer's preview). The .NET side passes
// [lon, lat] and boxes as [minLon, minLat, maxLon, maxLat]; Leaflet takes [lat, lng].
window.mapSystem = Object.assign(window.mapSystem || {}, {
    // A map on the element with the given id, over the basemap tile template; the returned map object
    // is what the other calls get back.
    initRasterMap(elementId, center, zoom, basemap) {
        const map = L.map(elementId).setView([center[1], center[0]], zoom);
        if (basemap) L.tileLayer(basemap, { maxZoom: 19, attribution: '&copy; OpenStreetMap' }).addTo(map);
        map.msLayers = {};
        return map;
    },
    initPreview(elementId, center, zoom, basemap) {
        return window.mapSystem.initRasterMap(elementId, center, zoom, basemap);
    },
    addRasterLayer(map, id, url) {
        window.mapSystem.removeRasterLayer(map, id);
        map.msLayers[id] = L.tileLayer(url, { maxZoom: 22 }).addTo(map);
    },
    removeRasterLayer(map, id) {
        if (map.msLayers[id]) map.removeLayer(map.msLayers[id]);
        delete map.msLayers[id];
    },
    // A click asks the page (MapViewer.OnMapClickAsync) for the features under it.
    bindIdentify(map, dotnet) {
        map.on('click', e => dotnet.invokeMethodAsync('OnMapClickAsync', e.latlng.lng, e.latlng.lat, map.getZoom()));
    },
    showInfoPopup(map, lng, lat, html) {
        L.popup({ maxWidth: 360 }).setLatLng([lat, lng]).setContent(html).openOn(map);
    },
    fitRaster(map, b) {
        map.fitBounds([[b[1], b[0]], [b[3], b[2]]]);
    },
    // The preview layer's tile template changes with the edited style; the layer is redrawn.
    setPreviewUrl(map, url) {
        if (map.msPreview) map.msPreview.setUrl(url);
        else map.msPreview = L.tileLayer(url, { maxZoom: 22 }).addTo(map);
    },
    disposeRaster(map) {
        map.remove();
    },
});
