/*
 * Renders the style management page: a table of every layer in every catalog workspace with its
 * assigned style, a library of every workspace's styles, and a panel for adding a style. New
 * styles always go into the first workspace in the catalog. They can come from an INSPIRE theme,
 * from uploaded or pasted SLD text, or from DefaultDoc, which then opens the designer. Form state
 * sits in fields that the render tree binds and the handlers read. Each render re-reads ICatalog,
 * while every change is written through ICatalogWriter. Previews come from Swatches, which reads
 * the style's JSON definition or its legacy MapLibre JSON.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Styles;
using MapSystem.Styles.Inspire;

namespace MapSystem.Host.Components.Pages;

/// <summary>
/// Only users in the Admin or Editor role can open the page.
/// </summary>
[Authorize(Roles = "Admin,Editor")]
[Route("/styles")]
public class Styles : ComponentBase
{
    /// <summary>
    /// One row of the layer table. Title is already resolved, with the layer id as fallback, and
    /// DefaultStyle is null when the layer has no assigned style.
    /// </summary>
    private record LayerVm(string WsId, string LayerId, string Title, string? DefaultStyle);
    /// <summary>
    /// Pairs a style with its workspace id, which the edit, download and delete actions need to
    /// build their paths.
    /// </summary>
    private record StyleRow(string WsId, StyleConfig Style);
    /// <summary>
    /// Kind is "fill", "line" or "point". Width is used only for lines and is 0 for the other
    /// kinds.
    /// </summary>
    private record Swatch(string Kind, string Color, double Width);

    [Inject] private IStyleService StyleSvc { get; set; } = null!;
    [Inject] private InspireStyleLibrary Inspire { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ICatalogWriter Writer { get; set; } = null!;
    [Inject] private ICatalog Catalog { get; set; } = null!;
    [Inject] private Localizer L { get; set; } = null!;

    /// <summary>
    /// Theme code used both for the live preview and by AddInspire. It changes only through the
    /// theme select.
    /// </summary>
    private string _theme = "AD";
    /// <summary>
    /// _busy disables the add buttons while a write runs. _adding only toggles whether the add
    /// panel is shown.
    /// </summary>
    private bool _busy, _adding;
    /// <summary>
    /// _addType picks the add panel's branch, and any value other than "inspire" or "sld" renders
    /// the manual form. _styleId is shared by the SLD and manual forms, so an id typed in one
    /// survives switching to the other.
    /// </summary>
    private string _addType = "inspire", _styleId = "", _sldText = "";
    private string? _msg;
    /// <summary>
    /// Starting document for manual and layer-generated styles. It has the fill, line and point
    /// objects that Swatches reads, so a new style previews as three swatches; the line width of
    /// 1.5 is drawn 2px high.
    /// </summary>
    private const string DefaultDoc = """{"fill":{"color":"#0052cc","opacity":0.35},"line":{"color":"#0052cc","width":1.5},"point":{"color":"#0052cc","radius":3}}""";

    /// <summary>
    /// Target of every add action. When it is null the add button is disabled and a hint replaces
    /// the add panel.
    /// </summary>
    private Workspace? DefaultWorkspace => Catalog.Workspaces.FirstOrDefault();
    /// <summary>
    /// Returns an empty sequence for an unknown workspace id, so the option loop renders nothing.
    /// </summary>
    private IEnumerable<StyleConfig> StylesOf(string wsId) => Catalog.GetWorkspace(wsId)?.Styles ?? Enumerable.Empty<StyleConfig>();

    /// <summary>
    /// Sequence numbers are fixed literals per call site so the diff can match frames between
    /// renders. Loop bodies reuse the same numbers on every iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "h1");
        builder.AddAttribute(1, "class", "ms-page-title");
        builder.AddContent(2, L["Stiller"]);
        builder.CloseElement();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "ms-toolbar");
        builder.AddMarkupContent(6, "<span class=\"ms-spacer\"></span>\n    ");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "ms-btn ms-btn-primary");
        // Toggling hides or shows the panel but keeps the typed id, SLD text and message.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _adding = !_adding));
        builder.AddAttribute(10, "disabled", DefaultWorkspace is null);
        builder.AddContent(11, _adding ? L["Kapat"] : L["Stil Ekle"]);
        builder.CloseElement();
        builder.CloseElement();

        // The hint wins over the add panel even when _adding is still true.
        if (DefaultWorkspace is null)
        {
            builder.OpenElement(12, "section");
            builder.AddAttribute(13, "class", "ms-panel");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "ms-muted");
            builder.AddContent(16, L["Önce bir çalışma alanı/katman oluşturun."]);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_adding)
        {
            builder.OpenElement(17, "section");
            builder.AddAttribute(18, "class", "ms-panel");
            builder.AddAttribute(19, "style", "max-width:780px");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "ms-panel-head");
            builder.OpenElement(22, "h2");
            builder.AddContent(23, L["Yeni stil"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(25, "label");
            builder.AddAttribute(26, "class", "ms-field");
            builder.AddAttribute(27, "style", "max-width:280px");
            builder.OpenElement(28, "span");
            builder.AddContent(29, L["Stil türü"]);
            builder.CloseElement();
            builder.OpenElement(31, "select");
            builder.AddAttribute(32, "class", "ms-input");
            builder.AddAttribute(33, "value", BindConverter.FormatValue(_addType));
            // The binder plus SetUpdatesAttributeName gives two-way binding. Picking a type
            // re-renders with that type's form.
            builder.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _addType = v, _addType));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(35, "option");
            builder.AddAttribute(36, "value", "inspire");
            builder.AddContent(37, L["INSPIRE varsayılanı"]);
            builder.CloseElement();
            builder.OpenElement(39, "option");
            builder.AddAttribute(40, "value", "sld");
            builder.AddContent(41, L["SLD içe aktar"]);
            builder.CloseElement();
            builder.OpenElement(43, "option");
            builder.AddAttribute(44, "value", "manual");
            builder.AddContent(45, L["Manuel"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (_addType == "inspire")
            {
                builder.OpenElement(46, "label");
                builder.AddAttribute(47, "class", "ms-field");
                builder.AddAttribute(48, "style", "max-width:420px");
                builder.OpenElement(49, "span");
                builder.AddContent(50, L["Tema"]);
                builder.CloseElement();
                builder.OpenElement(52, "select");
                builder.AddAttribute(53, "class", "ms-input");
                builder.AddAttribute(54, "value", BindConverter.FormatValue(_theme));
                builder.AddAttribute(55, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _theme = v, _theme));
                builder.SetUpdatesAttributeName("value");
                // Option values are theme codes, which the binder writes into _theme.
                foreach (var t in Inspire.Themes)
                {
                    builder.OpenElement(56, "option");
                    builder.AddAttribute(57, "value", t.Code);
                    builder.AddContent(58, t.Code);
                    builder.AddMarkupContent(59, " — ");
                    builder.AddContent(60, t.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(61, "div");
                builder.AddAttribute(62, "class", "ms-preview-box");
                builder.OpenElement(63, "span");
                builder.AddAttribute(64, "class", "ms-label");
                builder.AddContent(65, L["Önizleme"]);
                builder.CloseElement();
                // The preview is built from a new default style on each render and is stored only
                // when Ekle is clicked.
                builder.AddContent(67, RenderSwatches(InspireStyle()));
                builder.CloseElement();

                builder.OpenElement(68, "button");
                builder.AddAttribute(69, "class", "ms-btn ms-btn-primary");
                builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddInspire));
                builder.AddAttribute(71, "disabled", _busy);
                builder.AddContent(72, L["Ekle"]);
                builder.CloseElement();
            }
            else if (_addType == "sld")
            {
                builder.OpenElement(73, "label");
                builder.AddAttribute(74, "class", "ms-field");
                builder.OpenElement(75, "span");
                builder.AddContent(76, L["Stil id"]);
                builder.CloseElement();
                builder.OpenElement(78, "input");
                builder.AddAttribute(79, "class", "ms-input");
                builder.AddAttribute(80, "placeholder", L["örn. yollar-sld"]);
                builder.AddAttribute(81, "value", BindConverter.FormatValue(_styleId));
                builder.AddAttribute(82, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _styleId = v, _styleId));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(84, "label");
                builder.AddAttribute(85, "class", "ms-field");
                builder.OpenElement(86, "span");
                builder.AddContent(87, L["SLD dosyası (.sld / .xml)"]);
                builder.CloseElement();
                builder.OpenComponent<InputFile>(89);
                // A chosen file fills _sldText, and also _styleId if that is still blank, through
                // LoadSldFile.
                builder.AddComponentParameter(90, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, LoadSldFile));
                builder.AddComponentParameter(91, "accept", ".sld,.xml");
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(93, "label");
                builder.AddAttribute(94, "class", "ms-field");
                builder.OpenElement(95, "span");
                builder.AddContent(96, L["veya SLD içeriğini yapıştırın"]);
                builder.CloseElement();
                builder.OpenElement(98, "textarea");
                builder.AddAttribute(99, "class", "ms-input ms-input-wide");
                builder.AddAttribute(100, "rows", "8");
                builder.AddAttribute(101, "placeholder", "&lt;StyledLayerDescriptor ...&gt; ... &lt;/StyledLayerDescriptor&gt;");
                builder.AddAttribute(102, "value", BindConverter.FormatValue(_sldText));
                // Binding on onchange commits the text when the textarea loses focus, so the Ekle
                // button's disabled state updates only then.
                builder.AddAttribute(103, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _sldText = v, _sldText));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(105, "button");
                builder.AddAttribute(106, "class", "ms-btn ms-btn-primary");
                builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSld));
                // Enabled only when both the raw id and the SLD text are non-blank. AddSld slugs
                // the id afterwards.
                builder.AddAttribute(108, "disabled", _busy || string.IsNullOrWhiteSpace(_styleId) || string.IsNullOrWhiteSpace(_sldText));
                builder.AddContent(109, L["Ekle"]);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(110, "label");
                builder.AddAttribute(111, "class", "ms-field");
                builder.AddAttribute(112, "style", "max-width:420px");
                builder.OpenElement(113, "span");
                builder.AddContent(114, L["Stil adı (id)"]);
                builder.CloseElement();
                builder.OpenElement(116, "input");
                builder.AddAttribute(117, "class", "ms-input");
                builder.AddAttribute(118, "placeholder", L["örn. yol-stili"]);
                builder.AddAttribute(119, "value", BindConverter.FormatValue(_styleId));
                builder.AddAttribute(120, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _styleId = v, _styleId));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(122, "p");
                builder.AddAttribute(123, "class", "ms-muted");
                builder.AddContent(124, L["İsimli, yeniden kullanılabilir bir stil oluşturulur ve tasarımcı açılır; sonra bu stili istediğiniz kadar katmana atayabilirsiniz."]);
                builder.CloseElement();

                builder.OpenElement(126, "button");
                builder.AddAttribute(127, "class", "ms-btn ms-btn-primary");
                builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateManual));
                // Only blank input disables the button. CreateManual also rejects input that slugs
                // to an empty id.
                builder.AddAttribute(129, "disabled", _busy || string.IsNullOrWhiteSpace(_styleId));
                builder.AddContent(130, L["Oluştur ve düzenle"]);
                builder.CloseElement();
            }

            // Shown under whichever form is active, for successes and errors alike.
            if (_msg is not null)
            {
                builder.OpenElement(131, "div");
                builder.AddAttribute(132, "class", "ms-inline-msg ok");
                builder.AddContent(133, _msg);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(134, "section");
        builder.AddAttribute(135, "class", "ms-panel");
        builder.OpenElement(136, "div");
        builder.AddAttribute(137, "class", "ms-panel-head");
        builder.OpenElement(138, "h2");
        builder.AddContent(139, L["Katman Stilleri"]);
        builder.CloseElement();
        builder.CloseElement();
        // Layers() is evaluated again by the loop below, so both passes query the catalog.
        if (!Layers().Any())
        {
            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "ms-empty");
            builder.AddContent(142, L["Yayında katman yok. Katman ekledikçe burada stilini düzenleyebilirsiniz."]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(143, "table");
            builder.AddAttribute(144, "class", "ms-table");
            builder.OpenElement(145, "thead");
            builder.OpenElement(146, "tr");
            builder.OpenElement(147, "th");
            builder.AddContent(148, L["Katman"]);
            builder.CloseElement();
            builder.OpenElement(149, "th");
            builder.AddContent(150, L["Önizleme"]);
            builder.CloseElement();
            builder.OpenElement(151, "th");
            builder.AddContent(152, L["Atanan stil"]);
            builder.CloseElement();
            builder.AddMarkupContent(153, "<th></th>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(155, "tbody");
            // Rows cover the layers of all workspaces, not only the default one.
            foreach (var l in Layers())
            {
                builder.OpenElement(156, "tr");
                builder.OpenElement(157, "td");
                builder.AddContent(158, l.Title);
                builder.AddContent(159, " ");
                builder.OpenElement(160, "span");
                builder.AddAttribute(161, "class", "ms-mono ms-muted");
                builder.AddContent(162, l.WsId);
                builder.AddContent(163, ":");
                builder.AddContent(164, l.LayerId);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(166, "td");
                builder.AddContent(167, RenderSwatches(StyleOf(l.WsId, l.DefaultStyle)));
                builder.CloseElement();

                builder.OpenElement(169, "td");
                builder.OpenElement(170, "select");
                builder.AddAttribute(171, "class", "ms-input");
                // An empty value matches the "no style" option below. Each real option also
                // carries its own selected flag.
                builder.AddAttribute(172, "value", l.DefaultStyle ?? "");
                builder.AddAttribute(173, "aria-label", L["Atanan stil"] + ": " + l.Title);
                // No binder here: a change goes straight to AssignStyle, and the empty option's
                // value becomes null there, which clears the assignment.
                builder.AddAttribute(174, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => AssignStyle(l.WsId, l.LayerId, e.Value?.ToString())));
                builder.OpenElement(175, "option");
                // Adds the attribute with no value, so this option's value is the empty string.
                builder.AddAttribute(176, "value");
                builder.AddContent(177, L["— stil yok —"]);
                builder.CloseElement();
                foreach (var f in StylesOf(l.WsId))
                {
                    builder.OpenElement(178, "option");
                    builder.AddAttribute(179, "value", f.Id);
                    builder.AddAttribute(180, "selected", f.Id == l.DefaultStyle);
                    // The pattern matches only a non-null, non-empty title, and the style id is
                    // shown otherwise. Titles fall back to the "tr" entry.
                    builder.AddContent(181, f.Title.Resolve(Localizer.UiLang, "tr") is { Length: > 0 } t ? t : f.Id);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(183, "td");
                builder.OpenElement(184, "button");
                builder.AddAttribute(185, "class", "ms-btn ms-btn-sm");
                // Passes the row's current default style id, which EditLayerStyle checks against
                // the catalog again.
                builder.AddAttribute(186, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditLayerStyle(l.WsId, l.LayerId, l.DefaultStyle)));
                builder.AddContent(187, L["Düzenle"]);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(189, "section");
        builder.AddAttribute(190, "class", "ms-panel");
        builder.OpenElement(191, "div");
        builder.AddAttribute(192, "class", "ms-panel-head");
        builder.OpenElement(193, "h2");
        builder.AddContent(194, L["Stil Kütüphanesi"]);
        builder.CloseElement();
        builder.CloseElement();
        if (!Library().Any())
        {
            builder.OpenElement(195, "div");
            builder.AddAttribute(196, "class", "ms-empty");
            builder.AddContent(197, L["Henüz stil yok."]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(198, "table");
            builder.AddAttribute(199, "class", "ms-table");
            builder.OpenElement(200, "thead");
            builder.OpenElement(201, "tr");
            builder.OpenElement(202, "th");
            builder.AddContent(203, L["Stil"]);
            builder.CloseElement();
            builder.OpenElement(204, "th");
            builder.AddContent(205, L["Önizleme"]);
            builder.CloseElement();
            builder.OpenElement(206, "th");
            builder.AddContent(207, L["Tür"]);
            builder.CloseElement();
            builder.AddMarkupContent(208, "<th></th>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(210, "tbody");
            // Lists the styles of all workspaces, each paired with its workspace id.
            foreach (var s in Library())
            {
                builder.OpenElement(211, "tr");
                builder.OpenElement(212, "td");
                builder.AddContent(213, s.Style.Title.Resolve(Localizer.UiLang, "tr") is { Length: > 0 } t ? t : s.Style.Id);
                builder.AddMarkupContent(214, "\n                        ");
                builder.OpenElement(215, "span");
                builder.AddAttribute(216, "class", "ms-mono ms-muted");
                builder.AddContent(217, s.Style.Id);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(219, "td");
                builder.AddContent(220, RenderSwatches(s.Style));
                builder.CloseElement();

                builder.OpenElement(222, "td");
                // IsInspireDefault takes precedence over Sld, and a style with neither is labeled
                // MapSystem.
                builder.AddContent(223, s.Style.IsInspireDefault ? "INSPIRE" : s.Style.Sld != null ? "SLD" : "MapSystem");
                builder.CloseElement();

                builder.OpenElement(225, "td");
                builder.OpenElement(226, "div");
                builder.AddAttribute(227, "class", "ms-row-actions");
                builder.OpenElement(228, "a");
                builder.AddAttribute(229, "class", "ms-btn ms-btn-sm");
                // Same designer path that CreateManual and EditLayerStyle navigate to: workspace
                // id, then style id.
                builder.AddAttribute(230, "href", "styles/style/" + s.WsId + "/" + s.Style.Id);
                builder.AddContent(231, L["Düzenle"]);
                builder.CloseElement();
                // The download link appears only for styles that carry SLD text.
                if (s.Style.Sld != null)
                {
                    builder.OpenElement(232, "a");
                    builder.AddAttribute(233, "class", "ms-btn ms-btn-sm");
                    builder.AddAttribute(234, "href", $"api/workspaces/{s.WsId}/styles/{s.Style.Id}/sld");
                    builder.AddAttribute(235, "target", "_blank");
                    builder.AddAttribute(236, "download", s.Style.Id + ".sld");
                    builder.AddContent(237, L["SLD indir"]);
                    builder.CloseElement();
                }
                builder.OpenElement(238, "button");
                builder.AddAttribute(239, "class", "ms-btn ms-btn-sm ms-btn-danger");
                // Deletes at once, with no confirmation step. Layers whose DefaultStyleId named
                // this style keep that id, StyleOf then returns null, and their preview shows a
                // dash.
                builder.AddAttribute(240, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteStyle(s.WsId, s.Style.Id)));
                builder.AddContent(241, L["Sil"]);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Flattens workspaces into layer rows. Titles fall back to the workspace's default language
    /// and then to the layer id, unlike style titles, which fall back to "tr".
    /// </summary>
    private IEnumerable<LayerVm> Layers() => Catalog.Workspaces.SelectMany(w =>
        w.Layers.Select(l => new LayerVm(w.Id, l.Id,
            l.Title.Resolve(Localizer.UiLang, w.DefaultLanguage) is { Length: > 0 } t ? t : l.Id, l.DefaultStyleId)));

    private IEnumerable<StyleRow> Library() => Catalog.Workspaces.SelectMany(w =>
        w.Styles.Select(s => new StyleRow(w.Id, s)));

    /// <summary>
    /// Returns null for a null style id, an unknown workspace or a missing style. RenderSwatches
    /// renders each of these as a dash.
    /// </summary>
    private StyleConfig? StyleOf(string wsId, string? styleId) =>
        styleId is null ? null :
        Catalog.GetWorkspace(wsId)?.FindStyle(styleId);

    /// <summary>
    /// Builds a new, unsaved style object on each call.
    /// </summary>
    private StyleConfig InspireStyle() => Inspire.CreateDefaultStyle(_theme);

    // Renklendirme şeridi için stilin fill/line/point değerlerini ayıkla.
    // Önce motor-bağımsız document'a bakılır; boşsa eski MapLibre json'una.
    private List<Swatch> Swatches(StyleConfig? s)
    {
        var list = new List<Swatch>();
        // A null style gives an empty list, which renders as a dash.
        if (s is null) return list;

        if (!string.IsNullOrWhiteSpace(s.Definition))
        {
            try
            {
                // Text that is not a JSON object, or that fails to parse, skips to the legacy
                // path.
                if (JsonNode.Parse(s.Definition) is JsonObject doc)
                {
                    // A missing color falls back to #888888 and a missing line width to 2.
                    // DefaultDoc yields fill, line of width 1.5, and point, all #0052cc.
                    if (doc["fill"] is JsonObject f)
                        list.Add(new Swatch("fill", f["color"]?.GetValue<string>() ?? "#888888", 0));
                    if (doc["line"] is JsonObject ln)
                        list.Add(new Swatch("line", ln["color"]?.GetValue<string>() ?? "#888888", ln["width"]?.GetValue<double>() ?? 2));
                    if (doc["point"] is JsonObject pt)
                        list.Add(new Swatch("point", pt["color"]?.GetValue<string>() ?? "#888888", 0));
                    // A definition without any fill, line or point object still falls through to
                    // the legacy JSON.
                    if (list.Count > 0) return list;
                }
            }
            catch { }
        }

        // Geriye uyum: eski MapLibre json'u
        var json = s.LegacyStyleJson;
        // With no legacy JSON but SLD text present, the SLD is converted on each call, and a
        // conversion error leaves the list empty.
        if (string.IsNullOrEmpty(json) && !string.IsNullOrEmpty(s.Sld))
            try { json = StyleSvc.GetStyleJson(s, "src", "src"); } catch { }
        if (string.IsNullOrEmpty(json)) return list;
        try
        {
            // Only the "layers" array is read. Fill, line and circle layers become swatches, with
            // circle mapped to point, and other layer types are ignored.
            if (JsonNode.Parse(json)?["layers"] is JsonArray arr)
                foreach (var lyr in arr)
                {
                    var type = lyr?["type"]?.GetValue<string>();
                    var paint = lyr?["paint"] as JsonObject;
                    if (type == "fill") list.Add(new Swatch("fill", paint?["fill-color"]?.GetValue<string>() ?? "#888888", 0));
                    else if (type == "line") list.Add(new Swatch("line", paint?["line-color"]?.GetValue<string>() ?? "#888888", paint?["line-width"]?.GetValue<double>() ?? 2));
                    else if (type == "circle") list.Add(new Swatch("point", paint?["circle-color"]?.GetValue<string>() ?? "#888888", 0));
                }
        }
        catch { }
        // Returns the swatches from the legacy scan, or an empty list when neither source produced
        // any.
        return list;
    }

    /// <summary>
    /// Sequence numbers come from a running counter starting at 3. Each swatch uses three: element,
    /// class and style. The first swatch takes 3 to 5 and the second 6 to 8.
    /// </summary>
    private RenderFragment RenderSwatches(StyleConfig? s) => builder =>
    {
        var sw = Swatches(s);
        if (sw.Count == 0) { builder.AddContent(0, "—"); return; }
        builder.OpenElement(1, "span");
        builder.AddAttribute(2, "class", "ms-swatches");
        int i = 3;
        foreach (var x in sw)
        {
            builder.OpenElement(i++, "span");
            if (x.Kind == "fill") { builder.AddAttribute(i++, "class", "ms-sw-fill"); builder.AddAttribute(i++, "style", "background:" + x.Color); }
            else if (x.Kind == "line") { builder.AddAttribute(i++, "class", "ms-sw-line"); builder.AddAttribute(i++, "style", $"background:{x.Color};height:{Math.Max(2, x.Width)}px"); }
            else { builder.AddAttribute(i++, "class", "ms-sw-pt"); builder.AddAttribute(i++, "style", "background:" + x.Color); }
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Writes a new default style for the selected theme into the first workspace. The message is
    /// built from the theme code.
    /// </summary>
    private async Task AddInspire()
    {
        if (DefaultWorkspace is null) return;
        // The finally block resets _busy even if the write throws, and the exception still
        // propagates.
        _busy = true; _msg = null;
        try { await Writer.UpsertStyleAsync(DefaultWorkspace.Id, Inspire.CreateDefaultStyle(_theme)); _msg = "'" + _theme + "' " + L["INSPIRE stili eklendi."]; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Stores pasted or uploaded SLD as a new style in the first workspace, keyed by the slugged
    /// id, with the id also used as its "tr" title.
    /// </summary>
    private async Task AddSld()
    {
        if (DefaultWorkspace is null) return;
        _busy = true; _msg = null;
        try
        {
            var id = Slug(_styleId);
            var s = new StyleConfig { Id = id, Title = new() { ["tr"] = id }, Sld = _sldText };
            // On a duplicate the method returns early with a message, and the finally block still
            // clears _busy.
            if (Catalog.GetWorkspace(DefaultWorkspace.Id)?.FindStyle(id) is not null) { _msg = L["Bu stil adı zaten var."]; return; }
            // Converting up front stores legacy JSON for previews. If conversion fails the style
            // is saved with SLD only, and Swatches tries the conversion again on each render.
            try { s.LegacyStyleJson = StyleSvc.GetStyleJson(s, "src", "src"); } catch { }
            await Writer.UpsertStyleAsync(DefaultWorkspace.Id, s);
            // Inputs are cleared only after a successful write.
            _msg = "'" + id + "' " + L["SLD stili eklendi."]; _styleId = _sldText = "";
        }
        finally { _busy = false; }
    }

    private async Task LoadSldFile(InputFileChangeEventArgs e)
    {
        try
        {
            // Reads at most 20 * 1024 * 1024 = 20,971,520 bytes. A larger file or a read error
            // ends in the catch block, which sets the message.
            using var reader = new StreamReader(e.File.OpenReadStream(maxAllowedSize: 20 * 1024 * 1024));
            _sldText = await reader.ReadToEndAsync();
            // Only a blank id is filled from the file name: "Roads Map.sld" gives "roads-map".
            if (string.IsNullOrWhiteSpace(_styleId)) _styleId = Slug(Path.GetFileNameWithoutExtension(e.File.Name));
            _msg = "'" + e.File.Name + "' " + L["yüklendi."];
        }
        catch (Exception ex) { _msg = L["Dosya okunamadı:"] + " " + ex.Message; }
    }

    /// <summary>
    /// Validation runs before _busy is set. The id is slugged while the title keeps the trimmed
    /// text, so "Yol Stili" gets id "yol-stili" and title "Yol Stili".
    /// </summary>
    private async Task CreateManual()
    {
        if (DefaultWorkspace is null) return;
        var wsId = DefaultWorkspace.Id;
        var id = Slug(_styleId);
        // Rejects input that holds no letters or digits, such as "!!!", because Slug turns it into
        // an empty string.
        if (string.IsNullOrEmpty(id)) { _msg = L["Geçerli bir stil adı girin."]; return; }
        if (Catalog.GetWorkspace(wsId)?.FindStyle(id) is not null) { _msg = L["Bu stil adı zaten var."]; return; }
        _busy = true; _msg = null;
        try
        {
            await Writer.UpsertStyleAsync(wsId, new StyleConfig
            {
                Id = id,
                Title = new() { ["tr"] = string.IsNullOrWhiteSpace(_styleId) ? id : _styleId.Trim() },
                Definition = DefaultDoc,
                UpdatedUtc = DateTimeOffset.UtcNow
            });
            // Navigation runs only after the write completes. If the write throws, the page stays
            // and _busy is still reset.
            Nav.NavigateTo($"styles/style/{wsId}/{id}");
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Opens the designer for the layer's assigned style when that style exists. Otherwise it
    /// creates a style from DefaultDoc unless one with the derived id already exists, assigns it to
    /// the layer and opens that. A default style id that points to a deleted style takes the
    /// second path.
    /// </summary>
    private async Task EditLayerStyle(string wsId, string layerId, string? styleId)
    {
        // A blank id, or one whose style is missing, falls through to create-or-reuse.
        if (!string.IsNullOrWhiteSpace(styleId) && Catalog.GetWorkspace(wsId)?.FindStyle(styleId) is not null)
        {
            Nav.NavigateTo($"styles/style/{wsId}/{styleId}?layer={layerId}");
            return;
        }
        // Layer "roads" gives "roads-style". An existing style with that id is reused rather than
        // overwritten.
        var newId = Slug(layerId + "-style");
        if (Catalog.GetWorkspace(wsId)?.FindStyle(newId) is null)
            await Writer.UpsertStyleAsync(wsId, new StyleConfig
            {
                Id = newId,
                Title = new() { ["tr"] = layerId },
                Definition = DefaultDoc,
                UpdatedUtc = DateTimeOffset.UtcNow
            });
        // Assigns before navigating, so the layer already points at the style when the designer
        // opens.
        await AssignStyle(wsId, layerId, newId);
        Nav.NavigateTo($"styles/style/{wsId}/{newId}?layer={layerId}");
    }

    private async Task AssignStyle(string wsId, string layerId, string? styleId)
    {
        // Changes the layer object returned by the catalog in place, then writes it back.
        var l = Catalog.GetWorkspace(wsId)?.FindLayer(layerId);
        // An unknown workspace or layer returns without writing anything.
        if (l is null) return;
        l.DefaultStyleId = string.IsNullOrWhiteSpace(styleId) ? null : styleId;
        // Adds the new default to StyleIds if it is missing. A previous default is never removed
        // here, and clearing the default leaves StyleIds unchanged.
        if (l.DefaultStyleId is not null && !l.StyleIds.Contains(l.DefaultStyleId)) l.StyleIds.Add(l.DefaultStyleId);
        await Writer.UpsertLayerAsync(wsId, l);
    }

    private async Task DeleteStyle(string wsId, string styleId)
    {
        await Writer.DeleteStyleAsync(wsId, styleId);
    }

    /// <summary>
    /// Trims, lowercases letters and digits invariantly, turns every other character into '-', then
    /// trims dashes at both ends. Runs of dashes are not collapsed: " A  b! " gives "a--b". Null
    /// gives "", and non-ASCII letters are kept.
    /// </summary>
    private static string Slug(string? s) =>
        new string((s ?? "").Trim().Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-').ToArray()).Trim('-');
}
