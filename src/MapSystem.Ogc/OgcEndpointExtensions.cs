/*
 * Registers every OGC endpoint family on the route builder: the OGC API parts share the /ogc
 * prefix, while WMTS, WMS, WFS and WCS each get their own, and the builder is returned for
 * chaining.
 */
using MapSystem.Ogc.Ows;
using Microsoft.AspNetCore.Routing;

namespace MapSystem.Ogc;

public static class OgcEndpointExtensions
{
    public static IEndpointRouteBuilder MapMapSystemOgc(this IEndpointRouteBuilder app)
    {
        OgcApiEndpoints.MapOgcApi(app, "/ogc");
        TileJsonEndpoints.MapTileJson(app, "/ogc");
        OgcStyleEndpoints.MapOgcStyles(app, "/ogc");
        RecordsEndpoints.MapOgcRecords(app, "/ogc");
        Processes.ProcessesEndpoints.MapOgcProcesses(app, "/ogc");
        WmtsEndpoints.MapWmts(app, "/wmts");
        WmsEndpoints.MapWms(app, "/wms");
        WfsEndpoints.MapWfs(app, "/wfs");
        WcsEndpoints.MapWcs(app, "/wcs");
        // This call takes no prefix argument.
        AdvancedOwsEndpoints.MapAdvancedOws(app);
        return app;
    }
}
