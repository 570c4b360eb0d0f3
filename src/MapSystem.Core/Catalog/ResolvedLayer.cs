namespace MapSystem.Core.Catalog;

using MapSystem.Core.Domain;

/// <summary>
/// 经 <see cref="LayerCatalog"/> 解析出来的"layer + 所属 workspace + 数据源"完整快照。
/// 业务代码通过它拿到 DefaultLanguage（workspace.serveLang）、可用协议集合、渲染器类型等。
/// </summary>
/// <param name="Workspace">图层所属 workspace。</param>
/// <param name="Layer">图层实例配置。</param>
/// <param name="DataStore">数据源实例配置。</param>
public sealed record ResolvedLayer(Workspace Workspace, LayerConfig Layer, DataStoreConfig DataStore)
{
    /// <summary>workspace 的服务端默认语言，来自 workspace.serveLang。</summary>
    public string DefaultLanguage => Workspace.DefaultLanguage;

    /// <summary>
    /// 该层是否可对外提供指定协议：状态必须 published，所属 workspace 必须启用该协议，
    /// 且 layer 自身的 protocols 必须包含该协议。任何一条不满足 → false。
    /// </summary>
    public bool IsServable(ServiceProtocols protocol)
    {
        // The checks short-circuit left to right, so the workspace and layer protocol lookups run
        // only for published layers.
        return Layer.Status == LayerStatus.Published
            && Workspace.IsServiceEnabled(protocol)
            && Layer.HasProtocol(protocol);
    }

    /// <summary>
    /// Layer 的默认样式；未配置 defaultStyleId 时返回 null。
    /// 否则交由 workspace 按 styleId 查找。
    /// </summary>
    public StyleConfig? DefaultStyle
    {
        get
        {
            var id = Layer.DefaultStyleId;
            // FindStyle never sees a null id. A null result can also come from FindStyle, so it
            // does not prove DefaultStyleId is unset.
            return id is null ? null : Workspace.FindStyle(id);
        }
    }
}
