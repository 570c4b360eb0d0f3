using MapSystem.Ogc;
using MapSystem.Ogc.Ows;
using Xunit;

namespace MapSystem.Tests.Ogc;

/// <summary>The rules the OGC jobs rest on: how a layer token is read under a workspace scope, and how WFS-T reads its document.</summary>
public sealed class OgcRulesTests
{
    [Theory]
    [InlineData("ws:a:b", null, "ws", "a:b")]     // split at the first colon only
    [InlineData("layer", null, null, null)]       // without a scope the token must be qualified
    [InlineData("layer", "ws", "ws", "layer")]     // a bare token is read in the scope
    [InlineData("ws:layer", "ws", "ws", "layer")]
    [InlineData("other:layer", "ws", null, null)] // another workspace is out of scope
    public void ScopedLayerTokens(string token, string? scope, string? workspace, string? layer)
    {
        var resolved = OgcShared.ResolveScopedLayer(token, scope);
        Assert.Equal(workspace, resolved?.WorkspaceId);
        Assert.Equal(layer, resolved?.LayerId);
    }

    [Fact]
    public void TransactionReadsAxisOrderAndSkipsEditsWithoutId()
    {
        var ops = WfsTransaction.Parse(
            "<wfs:Transaction xmlns:wfs=\"http://www.opengis.net/wfs/2.0\" xmlns:gml=\"http://www.opengis.net/gml/3.2\">" +
            "<wfs:Insert><places><name>D</name><geom><gml:Point srsName=\"urn:ogc:def:crs:EPSG::4326\"><gml:pos>41 29</gml:pos></gml:Point></geom></places></wfs:Insert>" +
            "<wfs:Update typeNames=\"ws:places\"><wfs:Property><wfs:ValueReference>pop</wfs:ValueReference><wfs:Value>1</wfs:Value></wfs:Property></wfs:Update>" +
            "<wfs:Delete typeNames=\"ws:places\"/></wfs:Transaction>");

        var insert = Assert.IsType<WfsTxInsert>(Assert.Single(ops));
        Assert.Equal("places", insert.TypeName);
        Assert.Equal("D", insert.Attributes["name"]);
        // The urn form of EPSG:4326 is latitude first: the point is 29 E, 41 N.
        Assert.Equal((29.0, 41.0), (insert.Geometry.Coordinate.X, insert.Geometry.Coordinate.Y));
    }
}
