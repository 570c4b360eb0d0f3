/*
 * Edits one catalog style as a structured MapStyle model and previews the unsaved design live on a
 * raster map. OnParametersSet loads the style and its definition, lists WMS layers as preview
 * candidates and picks one; the first render then builds the JavaScript map through ReinitPreview.
 * Every form control writes into the shared _model and then calls Apply, which serializes the
 * model and gives the browser a tile URL that carries it, so the preview redraws with each edit.
 * Import replaces the model with SLD, GL or YSLD content, and SaveAsync writes the serialized
 * model back through the catalog writer and returns to the style list.
 */
using Microsoft.AspNetCore.Components;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Core.Runtime;
using MapSystem.Ogc;
using MapSystem.Styles.Gl;
using MapSystem.Styles.Sld;
using MapSystem.Styles.Ysld;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Globalization;
using System.Text.Json;

namespace MapSystem.Host.Components.Pages;

/// <summary>
/// Only users in the Admin or Editor role reach this page. The two route segments bind to Ws and
/// StyleId, and a change of either runs OnParametersSet again, which reloads the style and the
/// model.
/// </summary>
[Authorize(Roles = "Admin,Editor")]
[Route("/styles/style/{Ws}/{StyleId}")]
public class StyleDesigner : ComponentBase, IAsyncDisposable
{
    /// <summary>Önizleme için katman seçenekleri (col workspace:layer, başlık, extent).</summary>
    private record PreviewLayer(string Col, string Title, double[]? Bounds);

    /// <summary>
    /// Ws and StyleId come from the route. Ws also prefixes the preview layer values, and it is the
    /// workspace that the save writes into.
    /// </summary>
    [Parameter] public string Ws { get; set; } = "";
    [Parameter] public string StyleId { get; set; } = "";
    /// <summary>
    /// StyleIconStore lists and saves uploaded point icons; the names it returns are used as IconId
    /// values and as the path segment under /style-icons/.
    /// </summary>
    [Inject] private StyleIconStore Icons { get; set; } = default!;
    [Inject] private ISystemSettingsService Settings { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// LayerBoundsService supplies a layer extent when the catalog extent of the preview layer was
    /// not valid.
    /// </summary>
    [Inject] private LayerBoundsService Bounds { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ICatalogWriter Writer { get; set; } = default!;
    [Inject] private ICatalog Catalog { get; set; } = default!;
    [Inject] private Localizer L { get; set; } = default!;

    /// <summary>
    /// _style stays null when the workspace or the style is not found; BuildRenderTree then shows
    /// only the not-found message, and OnAfterRenderAsync skips the map.
    /// </summary>
    private StyleConfig? _style;
    /// <summary>
    /// _map is the handle to the JavaScript preview map. It is null until ReinitPreview creates it
    /// and again after DisposeMapAsync, and Apply does nothing while it is null.
    /// </summary>
    private IJSObjectReference? _map;
    /// <summary>
    /// _model is the working style that every control edits in place. LoadFromDefinition and
    /// ImportAsync replace it wholesale, and BuildStyleJson serializes it for both the preview and
    /// the save.
    /// </summary>
    private MapStyle _model = new();
    /// <summary>
    /// _tab is one of base, rules or import, and it picks which tab fragment renders.
    /// </summary>
    private string _tab = "base";
    private string _title = "";
    /// <summary>
    /// _previewLayer holds a workspace:layer value taken from _previewLayers, or an empty string
    /// when there is no preview.
    /// </summary>
    private string _previewLayer = "";
    /// <summary>
    /// _busy disables the save button while SaveAsync runs.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// _fillPattern mirrors Model.Fill.Pattern for the select on the base tab, with an empty string
    /// meaning no pattern; OnFillPatternChanged copies it back into the model.
    /// </summary>
    private string _fillPattern = "";
    private List<string> _iconList = new();
    private string? _iconMsg;
    private string? _importMessage;
    /// <summary>
    /// Filter parse errors are keyed by rule index. Because the keys are positions, removing or
    /// moving a rule clears the whole map rather than leaving errors on the wrong cards.
    /// </summary>
    private readonly Dictionary<int, string?> _filterErrors = new();
    /// <summary>
    /// _fieldNames feeds the layer-fields datalist that the filter and label field inputs use for
    /// suggestions.
    /// </summary>
    private List<string> _fieldNames = new();
    private List<PreviewLayer> _previewLayers = new();
    private MapStyle Model => _model;
    /// <summary>
    /// Rules turns a null rule list into an empty one on first access, so the rules tab and the
    /// rule handlers can index it without null checks.
    /// </summary>
    private List<StyleRule> Rules { get => _model.Rules ??= new(); }

    /// <summary>Stil tanımının kayıt ve önizleme için JSON ayarları (camelCase, null alanlar yazılmaz).</summary>
    private static readonly JsonSerializerOptions StyleJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Page-scoped CSS, emitted as a raw style element at the end of every render in both the found
    /// and the not-found branches.
    /// </summary>
    private const string DesignerCss = """
        <style>
            .ms-sd-top { display:flex; flex-wrap:wrap; gap:16px; align-items:end; padding:0 0 12px; }
            .ms-sd-title { display:flex; flex-direction:column; gap:2px; margin-right:auto; }
            .ms-sd-inline { min-width:220px; margin:0; }
            .ms-sd-inline .ms-input { width:100%; }
            .ms-sd-actions { display:flex; gap:8px; }
            .ms-sd-tabs { display:flex; gap:4px; border-bottom:1px solid var(--ms-border); margin-bottom:14px; }
            .ms-sd-tab { border:0; background:none; padding:8px 14px; cursor:pointer; font:inherit; color:var(--ms-muted);
                         border-bottom:2px solid transparent; }
            .ms-sd-tab:hover { color:inherit; }
            .ms-sd-tab.active { color:inherit; font-weight:600; border-bottom-color:var(--ms-accent); }
            .ms-sd-body { display:grid; grid-template-columns:repeat(auto-fit, minmax(300px, 1fr)); gap:14px; align-items:start; }
            .ms-sd-body .ms-field { min-width:0; margin-bottom:10px; }
            .ms-sd-body .ms-field .ms-input,
            .ms-sd-body .ms-field input[type="range"] { width:100%; min-width:0; box-sizing:border-box; }
            .ms-sd-body .ms-field input[type="color"] { width:48px; height:32px; padding:2px; }
            .ms-sd-map { margin-top:16px; height:52vh; min-height:320px; position:relative;
                         border:1px solid var(--ms-border); border-radius:8px; overflow:hidden; }
            .ms-sd-map .ms-map { position:absolute; inset:0; }
            .ms-rule-card { margin-bottom:0; }
            .ms-rule-head { display:flex; justify-content:space-between; align-items:center; gap:8px; flex-wrap:wrap; margin-bottom:8px; }
            .ms-rule-actions { display:flex; gap:4px; flex-shrink:0; }
            .ms-rule-zoom { display:grid; grid-template-columns:1fr 1fr; gap:10px; }
            .ms-zoom-row { display:grid; grid-template-columns:1fr 1fr; gap:10px; }
        </style>
        """;

    /// <summary>
    /// Builds the page by hand. When _style is null it shows a not-found message; otherwise it
    /// shows the top bar, the tab strip, the active tab, the shared datalist and the map container.
    /// Sequence numbers are fixed per call site so that Blazor's diffing can match elements between
    /// renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (_style is null)
        {
            b.OpenElement(0, "h1"); b.AddAttribute(1, "class", "ms-page-title"); b.AddContent(2, L["Stil Tasarımcısı"]); b.CloseElement();
            b.AddMarkupContent(3, "\n");
            b.OpenElement(4, "div"); b.AddAttribute(5, "class", "ms-empty");
            b.AddContent(6, L["Stil bulunamadı:"]); b.AddContent(7, " ");
            b.OpenElement(8, "span"); b.AddAttribute(9, "class", "ms-mono");
            // Ws and StyleId are shown exactly as given in the route, so the user can see which
            // lookup failed.
            b.AddContent(10, Ws); b.AddContent(11, " / "); b.AddContent(12, StyleId); b.CloseElement();
            b.AddMarkupContent(13, "\n");
            b.OpenElement(14, "div"); b.AddAttribute(15, "style", "margin-top:10px");
            b.OpenElement(16, "a"); b.AddAttribute(17, "class", "ms-btn"); b.AddAttribute(18, "href", "styles"); b.AddContent(19, L["Stiller"]); b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        else
        {
            b.OpenElement(20, "div"); b.AddAttribute(21, "class", "ms-sd");
            b.AddContent(22, TopBar());
            b.AddMarkupContent(23, "\n\n");
            b.OpenElement(24, "div"); b.AddAttribute(25, "class", "ms-sd-tabs");
            b.AddContent(26, TabButton("base", L["Temel stil"]));
            b.AddMarkupContent(27, "\n");
            // The rules tab label carries the current rule count, for example "(3)" with three
            // rules, or 0 before the list exists.
            b.AddContent(28, TabButton("rules", $"{L["Koşullu kurallar"]} ({Model.Rules?.Count ?? 0})"));
            b.AddMarkupContent(29, "\n");
            b.AddContent(30, TabButton("import", L["Stil içe aktar"]));
            b.CloseElement();
            // Only one of the three tab fragments renders at a time, so unsaved edits must live in
            // _model and not in the inputs of a hidden tab.
            if (_tab == "base") b.AddContent(31, BaseTab());
            if (_tab == "rules") b.AddContent(32, RulesTab());
            if (_tab == "import") b.AddContent(33, ImportTab());
            // The datalist id layer-fields is referenced by the list attribute of the rule filter
            // inputs and the label field inputs, which offer these names as suggestions.
            b.OpenElement(34, "datalist"); b.AddAttribute(35, "id", "layer-fields");
            foreach (var name in _fieldNames)
            {
                b.OpenElement(36, "option"); b.AddAttribute(37, "value", name); b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(38, "\n\n");
            // designer-preview is the element that mapSystem.initPreview attaches to in
            // ReinitPreview, so this container must be in the DOM before the first
            // OnAfterRenderAsync.
            b.AddMarkupContent(39, "<div class=\"ms-sd-map\"><div id=\"designer-preview\" class=\"ms-map\"></div></div>");
            b.CloseElement();
        }
        b.AddMarkupContent(40, DesignerCss);
    }

    // ---- sayfa bölümleri ----

    /// <summary>Başlık, stil adı, önizleme katmanı ve kaydet/vazgeç düğmeleri.</summary>
    private RenderFragment TopBar() => b =>
    {
        b.OpenElement(0, "div"); b.AddAttribute(1, "class", "ms-sd-top");
        b.OpenElement(2, "div"); b.AddAttribute(3, "class", "ms-sd-title");
        b.OpenElement(4, "h1"); b.AddAttribute(5, "class", "ms-page-title"); b.AddAttribute(6, "style", "margin:0");
        b.AddContent(7, L["Stil Tasarımcısı"]); b.CloseElement();
        b.AddMarkupContent(8, "\n");
        b.OpenElement(9, "span"); b.AddAttribute(10, "class", "ms-mono ms-muted");
        b.AddContent(11, Ws); b.AddContent(12, " / "); b.AddContent(13, StyleId); b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(14, "\n");
        b.OpenElement(15, "label"); b.AddAttribute(16, "class", "ms-field ms-sd-inline");
        b.OpenElement(17, "span"); b.AddContent(18, L["Stil adı"]); b.CloseElement();
        b.AddMarkupContent(19, "\n");
        b.OpenElement(20, "input"); b.AddAttribute(21, "class", "ms-input"); b.AddAttribute(22, "value", _title);
        // The title is bound without calling Apply. It reaches the preview only on the next model
        // change, through BuildStyleJson, which copies it into _model.Name.
        b.AddAttribute(23, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _title = v, _title));
        b.SetUpdatesAttributeName("value");
        b.CloseElement(); b.CloseElement();
        b.AddMarkupContent(24, "\n");
        b.OpenElement(25, "label"); b.AddAttribute(26, "class", "ms-field ms-sd-inline");
        b.OpenElement(27, "span"); b.AddContent(28, L["Önizleme katmanı"]); b.CloseElement();
        b.AddMarkupContent(29, "\n");
        b.OpenElement(30, "select"); b.AddAttribute(31, "class", "ms-input"); b.AddAttribute(32, "value", _previewLayer);
        // Changing the preview layer runs ReinitPreview instead of Apply, because the map must be
        // rebuilt for the new layer and its extent.
        b.AddAttribute(33, "onchange", BindText(_previewLayer, v => _previewLayer = v, ReinitPreview));
        b.SetUpdatesAttributeName("value");
        // The empty option value stands for no preview; ReinitPreview then disposes the map and
        // returns early.
        b.OpenElement(34, "option"); b.AddAttribute(35, "value"); b.AddContent(36, L["— önizleme yok —"]); b.CloseElement();
        foreach (var p in _previewLayers)
        {
            b.OpenElement(37, "option"); b.AddAttribute(38, "value", p.Col); b.AddContent(39, p.Title); b.CloseElement();
        }
        b.CloseElement(); b.CloseElement();
        b.AddMarkupContent(40, "\n");
        b.OpenElement(41, "div"); b.AddAttribute(42, "class", "ms-sd-actions");
        b.OpenElement(43, "button"); b.AddAttribute(44, "class", "ms-btn ms-btn-primary");
        // SaveAsync is wired directly to the button, and _busy keeps the button disabled only
        // while that call runs.
        b.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        b.AddAttribute(46, "disabled", _busy);
        b.AddContent(47, L["Kaydet"]); b.CloseElement();
        b.AddMarkupContent(48, "\n");
        // Cancel is a plain link back to the style list; nothing in _model is written.
        b.OpenElement(49, "a"); b.AddAttribute(50, "class", "ms-btn"); b.AddAttribute(51, "href", "styles"); b.AddContent(52, L["Vazgeç"]); b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    };

    /// <summary>Sekme düğmesi; etkin sekme vurgulanır.</summary>
    private RenderFragment TabButton(string tab, string text) => b =>
    {
        // The active class is added only to the button whose tab matches _tab. A click just sets
        // _tab, and the event callback re-renders the page.
        b.OpenElement(0, "button"); b.AddAttribute(1, "class", "ms-sd-tab " + (_tab == tab ? "active" : ""));
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tab = tab));
        b.AddContent(3, text); b.CloseElement();
    };

    /// <summary>Temel stil: dolgu, çizgi, nokta ve etiket panelleri.</summary>
    private RenderFragment BaseTab() => b =>
    {
        b.OpenElement(0, "div"); b.AddAttribute(1, "class", "ms-sd-body");

        b.OpenElement(2, "div"); b.AddAttribute(3, "class", "ms-panel");
        // Turning the toggle on creates a default FillSymbolizer. Turning it off sets Fill to
        // null, so its color, opacity, pattern and zoom range are lost rather than hidden.
        b.AddContent(4, Toggle(Model.Fill is not null, on => Model.Fill = on ? Model.Fill ?? new FillSymbolizer() : null, L["Dolgu (poligon)"], true));
        if (Model.Fill is { } f)
        {
            b.AddContent(5, ColorField(L["Dolgu rengi"], f.Color, v => f.Color = v));
            b.AddMarkupContent(6, "\n");
            // Opacity runs from 0 to 1 in steps of 0.05 and is shown with two decimals, for
            // example 0.35.
            b.AddContent(7, RangeField(L["Opaklık"], f.Opacity.ToString("0.00"), "0", "1", "0.05", f.Opacity, v => f.Opacity = v));
            b.AddMarkupContent(8, "\n");
            b.OpenElement(9, "label"); b.AddAttribute(10, "class", "ms-field");
            b.OpenElement(11, "span"); b.AddContent(12, L["Dolgu deseni"]); b.AddContent(13, " ");
            b.OpenElement(14, "span"); b.AddAttribute(15, "class", "ms-muted");
            b.AddContent(16, "("); b.AddContent(17, L["tarama"]); b.AddContent(18, ")"); b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(19, "\n");
            // This select binds to _fillPattern rather than to the fill itself;
            // OnFillPatternChanged then writes the choice into the fill, turning the plain option
            // into null.
            b.OpenElement(20, "select"); b.AddAttribute(21, "class", "ms-input"); b.AddAttribute(22, "value", _fillPattern);
            b.AddAttribute(23, "onchange", BindText(_fillPattern, v => _fillPattern = v, OnFillPatternChanged));
            b.SetUpdatesAttributeName("value");
            b.AddContent(24, PatternOptions());
            b.CloseElement(); b.CloseElement();
            // The spacing and thickness sliders appear only while a pattern is chosen. Spacing
            // runs from 4 to 32 px and thickness from 0.5 to 6 px.
            if (!string.IsNullOrEmpty(_fillPattern))
            {
                b.AddContent(25, RangeField(L["Desen aralığı"], f.PatternSpacing.ToString("0") + " px", "4", "32", "1", f.PatternSpacing, v => f.PatternSpacing = v));
                b.AddMarkupContent(26, "\n");
                b.AddContent(27, RangeField(L["Desen kalınlığı"], f.PatternSize.ToString("0.0") + " px", "0.5", "6", "0.5", f.PatternSize, v => f.PatternSize = v));
            }
            // Each base symbolizer carries its own zoom range, edited through ZoomRange.
            b.AddContent(28, ZoomRange(f));
        }
        b.CloseElement();

        b.AddMarkupContent(29, "\n\n");
        b.OpenElement(30, "div"); b.AddAttribute(31, "class", "ms-panel");
        b.AddContent(32, Toggle(Model.Line is not null, on => Model.Line = on ? Model.Line ?? new LineSymbolizer() : null, L["Çizgi"], true));
        if (Model.Line is { } l)
        {
            b.AddContent(33, ColorField(L["Çizgi rengi"], l.Color, v => l.Color = v));
            b.AddMarkupContent(34, "\n");
            b.AddContent(35, RangeField(L["Kalınlık"], l.Width.ToString(), "0.5", "20", "0.5", l.Width, v => l.Width = v));
            b.AddMarkupContent(36, "\n");
            // The true argument makes DashField show the example form 6,3 next to its label.
            b.AddContent(37, DashField(l, true));
            b.AddContent(38, ZoomRange(l));
        }
        b.CloseElement();

        b.AddMarkupContent(39, "\n\n");
        b.OpenElement(40, "div"); b.AddAttribute(41, "class", "ms-panel");
        b.AddContent(42, Toggle(Model.Point is not null, on => Model.Point = on ? Model.Point ?? new PointSymbolizer() : null, L["Nokta"], true));
        if (Model.Point is { } p)
        {
            b.AddContent(43, ColorField(L["Nokta rengi"], p.Color, v => p.Color = v));
            b.AddMarkupContent(44, "\n");
            b.AddContent(45, IconSelect(p));
            // Without an icon, the point uses a vector shape. With an icon, the shape select is
            // replaced by a 32 px thumbnail loaded from /style-icons/ by the icon id.
            if (string.IsNullOrEmpty(p.IconId))
            {
                b.AddContent(46, ShapeSelect(p));
            }
            else
            {
                b.OpenElement(47, "div"); b.AddAttribute(48, "class", "ms-field");
                b.OpenElement(49, "span"); b.AddContent(50, L["Önizleme"]); b.CloseElement();
                b.AddMarkupContent(51, "\n");
                b.OpenElement(52, "img"); b.AddAttribute(53, "src", "/style-icons/" + p.IconId);
                b.AddAttribute(54, "style", "width:32px;height:32px;object-fit:contain;border:1px solid #ccc;border-radius:4px");
                b.CloseElement(); b.CloseElement();
            }
            b.OpenElement(55, "div"); b.AddAttribute(56, "class", "ms-field");
            b.OpenElement(57, "span"); b.AddContent(58, L["İkon yükle (PNG/SVG)"]); b.CloseElement();
            b.AddMarkupContent(59, "\n");
            // A file uploaded here is saved through StyleIconStore and assigned to this base
            // point; UploadIconAsync holds the size checks.
            b.OpenComponent<InputFile>(60);
            b.AddComponentParameter(61, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, UploadIconAsync));
            b.AddComponentParameter(62, "accept", ".png,.svg,.jpg,.jpeg,.gif,.webp");
            b.AddComponentParameter(63, "aria-label", L["İkon yükle (PNG/SVG)"]);
            b.CloseComponent();
            if (_iconMsg is not null)
            {
                b.OpenElement(64, "span"); b.AddAttribute(65, "class", "ms-muted"); b.AddContent(66, _iconMsg); b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(67, "\n");
            // When an icon is chosen, Radius also serves as the icon size. Only the label changes;
            // the value stays in Radius, from 1 to 100.
            b.AddContent(68, RangeField(string.IsNullOrEmpty(p.IconId) ? L["Yarıçap"] : L["İkon boyutu"], p.Radius.ToString(), "1", "100", "1", p.Radius, v => p.Radius = v));
            b.AddContent(69, ZoomRange(p));
        }
        b.CloseElement();

        b.AddMarkupContent(70, "\n\n");
        b.OpenElement(71, "div"); b.AddAttribute(72, "class", "ms-panel");
        b.AddContent(73, Toggle(Model.Label is not null, on => Model.Label = on ? Model.Label ?? new LabelSymbolizer() : null, L["Etiket (metin)"], true));
        if (Model.Label is { } lb)
        {
            b.AddContent(74, LabelFields(lb));
            b.AddContent(75, ZoomRange(lb));
        }
        b.CloseElement();

        b.CloseElement();
    };

    /// <summary>Koşullu kurallar: açıklama, kural ekleme ve kural kartları.</summary>
    private RenderFragment RulesTab() => b =>
    {
        b.OpenElement(0, "div"); b.AddAttribute(1, "class", "ms-hint"); b.AddAttribute(2, "style", "margin:8px 0");
        b.AddContent(3, L["Her kural bir filtreyle eşleşen objeleri kendi stiliyle boyar. Filtre örneği:"]);
        b.AddMarkupContent(4, "\n");
        // The sample filter is raw markup, so its angle brackets are written as entities.
        b.AddMarkupContent(5, "<code>max_speed = 10 AND active &lt;&gt; 1</code>\n");
        b.OpenElement(6, "div"); b.AddAttribute(7, "style", "margin-top:4px");
        b.AddContent(8, L["Filtre boş bırakılıp yalnızca zoom aralığı da verilebilir: kural o zoom aralığında TÜM objelere uygulanır. Temel stildeki zoom aralığı ise katmanın hangi ölçekten itibaren görüneceğini belirler (ör. min zoom 6 → z3'te hiçbir şey çizilmez)."]);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(9, "\n");
        b.OpenElement(10, "div"); b.AddAttribute(11, "class", "ms-actions-row"); b.AddAttribute(12, "style", "margin-bottom:10px");
        b.OpenElement(13, "button"); b.AddAttribute(14, "class", "ms-btn");
        // AddRule appends a new rule at the end of the list, and the rule then shows up as the
        // last card.
        b.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRule));
        b.AddContent(16, "+ "); b.AddContent(17, L["Kural ekle"]); b.CloseElement();
        b.CloseElement();
        b.OpenElement(18, "div"); b.AddAttribute(19, "class", "ms-sd-body");
        // One card is rendered per rule, in list order. The handlers on each card capture its
        // index, so the list position is what ties a card to its rule.
        for (var i = 0; i < Rules.Count; i++)
            b.AddContent(20, RuleCard(i));
        if (Rules.Count == 0)
        {
            b.OpenElement(21, "div"); b.AddAttribute(22, "class", "ms-empty");
            b.AddContent(23, L["Henüz kural yok. Temel stil tüm objelere uygulanır."]); b.CloseElement();
        }
        b.CloseElement();
    };

    /// <summary>Tek bir kuralın düzenleme kartı.</summary>
    private RenderFragment RuleCard(int idx) => b =>
    {
        // The rule is read by index at render time, and the handlers below close over idx. A card
        // therefore acts on whatever rule sits at that position when the click arrives.
        var rule = Rules[idx];
        b.OpenElement(0, "div"); b.AddAttribute(1, "class", "ms-panel ms-rule-card");
        // The left border takes the first color found among line, point and fill; for example, a
        // rule with only a red point gets a red border. With none of them set, the outline CSS
        // variable is used.
        b.AddAttribute(2, "style", "border-left:3px solid " + (rule.Line?.Color ?? rule.Point?.Color ?? rule.Fill?.Color ?? "var(--ms-outline)"));

        b.OpenElement(3, "div"); b.AddAttribute(4, "class", "ms-rule-head");
        // An empty or whitespace title shows as Kural plus the 1-based position, so the third
        // untitled rule reads "Kural 3".
        b.OpenElement(5, "strong"); b.AddContent(6, string.IsNullOrWhiteSpace(rule.Title) ? $"{L["Kural"]} {idx + 1}" : rule.Title); b.CloseElement();
        b.AddMarkupContent(7, "\n");
        b.OpenElement(8, "span"); b.AddAttribute(9, "class", "ms-rule-actions");
        b.OpenElement(10, "button"); b.AddAttribute(11, "class", "ms-btn ms-btn-sm"); b.AddAttribute(12, "title", L["Yukarı"]);
        // Up is disabled on the first card and down on the last; MoveRule also checks the bounds
        // itself.
        b.AddAttribute(13, "disabled", idx == 0);
        b.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveRule(idx, -1)));
        b.AddMarkupContent(15, "↑"); b.CloseElement();
        b.AddMarkupContent(16, "\n");
        b.OpenElement(17, "button"); b.AddAttribute(18, "class", "ms-btn ms-btn-sm"); b.AddAttribute(19, "title", L["Aşağı"]);
        b.AddAttribute(20, "disabled", idx == Rules.Count - 1);
        b.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveRule(idx, 1)));
        b.AddMarkupContent(22, "↓"); b.CloseElement();
        b.AddMarkupContent(23, "\n");
        b.OpenElement(24, "button"); b.AddAttribute(25, "class", "ms-btn ms-btn-sm"); b.AddAttribute(26, "title", L["Sil"]);
        b.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveRule(idx)));
        b.AddMarkupContent(28, "✕"); b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(29, "\n\n");
        b.OpenElement(30, "label"); b.AddAttribute(31, "class", "ms-field");
        b.OpenElement(32, "span"); b.AddContent(33, L["Başlık"]); b.CloseElement();
        b.AddMarkupContent(34, "\n");
        b.OpenElement(35, "input"); b.AddAttribute(36, "class", "ms-input"); b.AddAttribute(37, "value", rule.Title);
        // Title edits go through BindText and so call Apply, since a rule title is part of the
        // serialized model.
        b.AddAttribute(38, "onchange", BindText(rule.Title, v => rule.Title = v));
        b.SetUpdatesAttributeName("value");
        b.CloseElement(); b.CloseElement();

        b.AddMarkupContent(39, "\n\n");
        b.OpenElement(40, "label"); b.AddAttribute(41, "class", "ms-field");
        b.OpenElement(42, "span"); b.AddContent(43, L["Filtre (koşul)"]); b.CloseElement();
        b.AddMarkupContent(44, "\n");
        b.OpenElement(45, "input"); b.AddAttribute(46, "class", "ms-input"); b.AddAttribute(47, "list", "layer-fields");
        b.AddAttribute(48, "placeholder", "max_speed = 10 AND active <> 1");
        b.AddAttribute(49, "value", rule.Filter);
        // After the filter text is set, ValidateAndApply parses it, stores any error under this
        // index and refreshes the preview.
        b.AddAttribute(50, "onchange", BindText(rule.Filter, v => rule.Filter = v, () => ValidateAndApply(idx)));
        b.SetUpdatesAttributeName("value");
        b.CloseElement(); b.CloseElement();
        // An entry with a null error means the last parse succeeded, so nothing is shown.
        if (_filterErrors.TryGetValue(idx, out var err) && err is not null)
        {
            b.OpenElement(51, "div"); b.AddAttribute(52, "class", "ms-error"); b.AddContent(53, err); b.CloseElement();
        }

        b.OpenElement(54, "div"); b.AddAttribute(55, "class", "ms-rule-zoom");
        // Rule zoom limits use ZoomField, a typed int? binder, while the base symbolizers use
        // ZoomRange.
        b.AddContent(56, ZoomField(L["Min zoom"], rule.MinZoom, v => rule.MinZoom = v));
        b.AddMarkupContent(57, "\n");
        b.AddContent(58, ZoomField(L["Max zoom"], rule.MaxZoom, v => rule.MaxZoom = v));
        b.CloseElement();

        b.AddMarkupContent(59, "\n\n");
        b.AddContent(60, Toggle(rule.Fill is not null, on => rule.Fill = on ? rule.Fill ?? new FillSymbolizer() : null, L["Dolgu"], false));
        if (rule.Fill is { } rf)
        {
            b.AddContent(61, ColorField(L["Renk"], rf.Color, v => rf.Color = v));
            b.AddMarkupContent(62, "\n");
            b.AddContent(63, RangeField(L["Opaklık"], rf.Opacity.ToString("0.00"), "0", "1", "0.05", rf.Opacity, v => rf.Opacity = v));
            b.AddMarkupContent(64, "\n");
            b.OpenElement(65, "label"); b.AddAttribute(66, "class", "ms-field");
            b.OpenElement(67, "span"); b.AddContent(68, L["Dolgu deseni"]); b.CloseElement();
            b.AddMarkupContent(69, "\n");
            b.OpenElement(70, "select"); b.AddAttribute(71, "class", "ms-input"); b.AddAttribute(72, "value", rf.Pattern ?? "");
            // Unlike the base tab, the rule pattern select writes straight into rf.Pattern,
            // turning the empty plain option into null.
            b.AddAttribute(73, "onchange", Changed(e => rf.Pattern = e.Value?.ToString() is { Length: > 0 } v ? v : null));
            b.AddContent(74, PatternOptions());
            b.CloseElement(); b.CloseElement();
            // Rules expose only the pattern spacing; pattern thickness is set on the base tab
            // alone.
            if (!string.IsNullOrEmpty(rf.Pattern))
                b.AddContent(75, RangeField(L["Desen aralığı"], rf.PatternSpacing.ToString("0") + " px", "4", "32", "1", rf.PatternSpacing, v => rf.PatternSpacing = v));
        }

        b.AddContent(76, Toggle(rule.Line is not null, on => rule.Line = on ? rule.Line ?? new LineSymbolizer() : null, L["Çizgi"], false));
        if (rule.Line is { } rl)
        {
            b.AddContent(77, ColorField(L["Renk"], rl.Color, v => rl.Color = v));
            b.AddMarkupContent(78, "\n");
            b.AddContent(79, RangeField(L["Kalınlık"], rl.Width.ToString(), "0.5", "20", "0.5", rl.Width, v => rl.Width = v));
            b.AddMarkupContent(80, "\n");
            b.AddContent(81, DashField(rl, false));
        }

        b.AddContent(82, Toggle(rule.Point is not null, on => rule.Point = on ? rule.Point ?? new PointSymbolizer() : null, L["Nokta"], false));
        if (rule.Point is { } rp)
        {
            b.AddContent(83, ColorField(L["Renk"], rp.Color, v => rp.Color = v));
            b.AddMarkupContent(84, "\n");
            b.AddContent(85, IconSelect(rp));
            // A rule point shows the shape select only when it has no icon, and it has no upload
            // or thumbnail; uploads are assigned to the base point.
            if (string.IsNullOrEmpty(rp.IconId)) b.AddContent(86, ShapeSelect(rp));
            b.AddContent(87, RangeField(string.IsNullOrEmpty(rp.IconId) ? L["Yarıçap"] : L["İkon boyutu"], rp.Radius.ToString(), "1", "100", "1", rp.Radius, v => rp.Radius = v));
        }

        b.AddContent(88, Toggle(rule.Label is not null, on => rule.Label = on ? rule.Label ?? new LabelSymbolizer() : null, L["Etiket"], false));
        if (rule.Label is { } rlb)
            b.AddContent(89, LabelFields(rlb));

        b.CloseElement();
    };

    /// <summary>Stil içe aktarma ve kaydedilecek stil JSON'u.</summary>
    private RenderFragment ImportTab() => b =>
    {
        b.OpenElement(0, "div"); b.AddAttribute(1, "class", "ms-sd-body");
        b.OpenElement(2, "div"); b.AddAttribute(3, "class", "ms-panel");
        b.OpenElement(4, "strong"); b.AddContent(5, L["Stil içe aktar"]); b.CloseElement();
        b.AddMarkupContent(6, "\n");
        b.OpenElement(7, "label"); b.AddAttribute(8, "class", "ms-hint"); b.AddAttribute(9, "style", "display:block;margin-top:6px");
        b.AddMarkupContent(10, "SLD (.sld/.xml)\n");
        b.OpenComponent<InputFile>(11);
        // Each InputFile routes its file to ImportAsync with the matching importer; the accept
        // lists only filter the browser's file picker.
        b.AddComponentParameter(12, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ImportSldAsync));
        b.AddComponentParameter(13, "accept", ".sld,.xml");
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(14, "\n");
        b.OpenElement(15, "label"); b.AddAttribute(16, "class", "ms-hint"); b.AddAttribute(17, "style", "display:block;margin-top:6px");
        b.AddContent(18, L["MapLibre/Mapbox GL stil (.json)"]);
        b.AddMarkupContent(19, "\n");
        b.OpenComponent<InputFile>(20);
        b.AddComponentParameter(21, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ImportGlAsync));
        b.AddComponentParameter(22, "accept", ".json");
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(23, "\n");
        b.OpenElement(24, "label"); b.AddAttribute(25, "class", "ms-hint"); b.AddAttribute(26, "style", "display:block;margin-top:6px");
        b.AddMarkupContent(27, "YSLD (.ysld/.yaml/.yml)\n");
        b.OpenComponent<InputFile>(28);
        b.AddComponentParameter(29, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ImportYsldAsync));
        b.AddComponentParameter(30, "accept", ".ysld,.yaml,.yml");
        b.CloseComponent();
        b.CloseElement();
        // _importMessage holds the result or error text of the last import and stays until the
        // next import.
        if (_importMessage is not null)
        {
            b.OpenElement(31, "div"); b.AddAttribute(32, "class", "ms-hint"); b.AddContent(33, _importMessage); b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(34, "\n");
        b.OpenElement(35, "div"); b.AddAttribute(36, "class", "ms-panel");
        b.OpenElement(37, "strong"); b.AddContent(38, L["Stil JSON'u"]); b.CloseElement();
        b.AddMarkupContent(39, "\n");
        b.OpenElement(40, "div"); b.AddAttribute(41, "class", "ms-hint"); b.AddContent(42, L["Kaydedilecek MapSystem stil tanımı."]); b.CloseElement();
        b.AddMarkupContent(43, "\n");
        // Read-only view of exactly what SaveAsync would write at this moment; BuildStyleJson
        // rebuilds it on every render of this tab.
        b.OpenElement(44, "textarea"); b.AddAttribute(45, "class", "ms-input ms-mono"); b.AddAttribute(46, "rows", "14");
        b.AddAttribute(47, "style", "width:100%"); b.AddAttribute(48, "readonly");
        b.AddContent(49, BuildStyleJson());
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    };

    /// <summary>
    /// Runs on every parameter change. It looks up the style, resolves the title, loads the model,
    /// builds the preview choices, and picks the starting preview layer, the field names and the
    /// icon list. It does not touch the map; that waits for OnAfterRenderAsync or a later
    /// ReinitPreview.
    /// </summary>
    protected override void OnParametersSet()
    {
        _style = Catalog.GetWorkspace(Ws)?.FindStyle(StyleId);
        if (_style is null) return;
        // The Turkish title is used when it is non-empty, otherwise the style id; for example, an
        // untitled style with id roads_default shows roads_default.
        _title = _style.Title.Resolve("tr", "tr") is { Length: > 0 } v ? v : _style.Id;
        LoadFromDefinition();
        // Preview candidates are all layers offered over WMS across the whole catalog, not only
        // this workspace. Each value is workspace:layer, which matches the tile path that Apply
        // requests.
        _previewLayers = Catalog.LayersWithProtocol(ServiceProtocols.Wms).Select(r =>
        {
            var col = r.Workspace.Id + ":" + r.Layer.Id;
            var title = r.Layer.Title.Resolve(Localizer.UiLang, r.Workspace.DefaultLanguage);
            var b = r.Layer.Extent;
            // The extent is kept as MinX, MinY, MaxX, MaxY only when it is valid, so ReinitPreview
            // can zoom to it without a service call.
            double[]? ext = b is { IsValid: true } bb ? new[] { bb.MinX, bb.MinY, bb.MaxX, bb.MaxY } : null;
            return new PreviewLayer(col, title, ext);
        }).ToList();

        // A layer query parameter, as in ?layer=roads, takes priority when it names a preview
        // layer in this workspace.
        var usingLayer = QueryValue("layer");
        var ws = Catalog.GetWorkspace(Ws);
        var layers = ws?.Layers;
        // Önizleme bu stilin varsayılan olarak KULLANILDIĞI katmandan başlasın — aksi hâlde
        // tasarımcı sonuçları sampleme kurallarındaki (min/max zoom) renklerden değil,
        // ilk katmanın varsayılan temel renklerinden geliyor gibi duruyordu.
        // Önce bu stili açıkça varsayılan olarak kullanan, yoksa yalnızca bu stili sunan katman.
        var layerCfg = layers?.FirstOrDefault(l => string.Equals(l.DefaultStyleId, StyleId, StringComparison.OrdinalIgnoreCase))
            ?? layers?.FirstOrDefault(l => l.StyleIds.Contains(StyleId, StringComparer.OrdinalIgnoreCase));
        // Fallback order: the query layer, the layer found above, the first preview layer in this
        // workspace, the first preview layer anywhere, and finally an empty string for no preview.
        // For example, with Ws=city and no match, city:parcels is chosen before other:roads.
        _previewLayer = (string.IsNullOrEmpty(usingLayer) ? null : QueryMatch(usingLayer)) ?? QueryMatch(layerCfg?.Id)
              ?? _previewLayers.FirstOrDefault(p => p.Col.StartsWith(Ws + ":", StringComparison.OrdinalIgnoreCase))?.Col ?? _previewLayers.FirstOrDefault()?.Col ?? "";

        // Filtre yazımı için örnek alan adları (seçili önizleme katmanından).
        LoadFieldNames();

        // The icon list is read here once and again after each upload.
        _iconList = Icons.List().ToList();
    }

    /// <summary>Verilen katman kimliğinin önizleme-seçenek değerine (<c>workspace:layer</c>)
    /// karşılık gelenini döndürür; uygun yoksa <see langword="null"/>.</summary>
    private string? QueryMatch(string? layerId) =>
        layerId is null ? null
            : _previewLayers.FirstOrDefault(p => p.Col.Equals(Ws + ":" + layerId, StringComparison.OrdinalIgnoreCase))?.Col;

    /// <summary>Varsa <paramref name="key"/> adlı sorgu parametresinin değerini döndürür.</summary>
    private string? QueryValue(string key)
    {
        // Parses the query of the current URI by hand. Keys match ignoring case, and values are
        // URL-unescaped; for example, ?Layer=a%3Ab gives a:b for the key layer.
        var query = new Uri(Nav.Uri).Query;
        if (string.IsNullOrEmpty(query)) return null;
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Split('=', 2);
            // Each part is split at its first equals sign only, so a value may itself contain '='.
            // Parts without an equals sign are skipped, and the first matching key wins.
            if (kv.Length == 2 && string.Equals(kv[0], key, StringComparison.OrdinalIgnoreCase))
                return Uri.UnescapeDataString(kv[1]);
        }
        return null;
    }

    /// <summary>
    /// Rebuilds _model from the stored Definition JSON. When there is no definition, or it does not
    /// parse, the model is built from the style's summary colors instead.
    /// </summary>
    private void LoadFromDefinition()
    {
        MapStyle? def = null;
        if (!string.IsNullOrWhiteSpace(_style!.Definition))
        {
            // Only JsonException is caught, so a malformed definition falls back to the summary
            // colors below without any message.
            try { def = JsonSerializer.Deserialize<MapStyle>(_style.Definition, StyleJson); } catch (JsonException) { }
        }
        if (def is null)
        {
            // Tanımı olmayan ya da çözümlenemeyen stil: modeli özet renklerinden kur
            var s = Symbology.From(_style);
            // The fallback model has no rules, patterns or zoom ranges. It only turns on the fill,
            // line and point parts that the summary reports, with the fill color and opacity, line
            // color and width, and point color and radius.
            def = new MapStyle();
            if (s.FillOn) def.Fill = new FillSymbolizer { Color = s.FillColor, Opacity = s.FillOpacity };
            if (s.LineOn) def.Line = new LineSymbolizer { Color = s.LineColor, Width = s.LineWidth };
            if (s.PointOn) def.Point = new PointSymbolizer { Color = s.PointColor, Radius = s.PointRadius };
        }
        _model = def;
        // The rule list is forced non-null because the rules tab and the rule handlers index it
        // directly.
        _model.Rules ??= new();
        // Keeps the pattern select on the base tab in step with the loaded fill.
        _fillPattern = _model.Fill?.Pattern ?? "";
        // Errors left from a previous model would point at unrelated rule indexes.
        _filterErrors.Clear();
    }

    /// <summary>Önizlemede seçili olan <c>workspace:layer</c> katmanının alan adlarını yükler.</summary>
    private void LoadFieldNames()
    {
        // The list is reset first, so a preview layer without fields, or no preview at all, leaves
        // an empty suggestion list.
        _fieldNames = new List<string>();
        var parts = _previewLayer.Split(':');
        // Only a value with exactly one colon is looked up; an empty _previewLayer splits into one
        // part and returns here.
        if (parts.Length != 2) return;
        var layer = Catalog.GetWorkspace(parts[0])?.FindLayer(parts[1]);
        // Field names that are null or empty are dropped.
        if (layer?.Fields is { } fields)
            _fieldNames = fields.Select(f => f.Name).Where(n => !string.IsNullOrEmpty(n)).ToList();
    }

    /// <summary>
    /// The map can only be created after the first render has put designer-preview into the DOM.
    /// Later renders leave the map alone, and layer changes go through ReinitPreview.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && _style is not null) await ReinitPreview();
    }

    // ---- tekrar kullanılan alt paneller ----

    /// <summary>Temel stildeki bir sembolleştiricinin min/max zoom giriş çifti.</summary>
    private RenderFragment ZoomRange(ZoomScoped s) => b =>
    {
        // Both inputs are parsed by hand: an empty or non-integer entry clears the limit to null.
        // For example, typing 6 in min sets MinZoom to 6, and clearing the box removes the lower
        // bound. The HTML min of 0 and max of 28 only guide the browser and are not checked here.
        b.OpenElement(0, "div"); b.AddAttribute(1, "class", "ms-zoom-row");
        b.OpenElement(2, "label"); b.AddAttribute(3, "class", "ms-field");
        b.OpenElement(4, "span"); b.AddContent(5, L["Min zoom"]); b.CloseElement();
        b.OpenElement(6, "input"); b.AddAttribute(7, "class", "ms-input"); b.AddAttribute(8, "type", "number");
        b.AddAttribute(9, "min", "0"); b.AddAttribute(10, "max", "28");
        b.AddAttribute(11, "value", s.MinZoom?.ToString() ?? "");
        b.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { s.MinZoom = int.TryParse(e.Value?.ToString(), out var v) ? v : null; Apply(); }));
        b.CloseElement(); b.CloseElement();
        b.OpenElement(13, "label"); b.AddAttribute(14, "class", "ms-field");
        b.OpenElement(15, "span"); b.AddContent(16, L["Max zoom"]); b.CloseElement();
        b.OpenElement(17, "input"); b.AddAttribute(18, "class", "ms-input"); b.AddAttribute(19, "type", "number");
        b.AddAttribute(20, "min", "0"); b.AddAttribute(21, "max", "28");
        b.AddAttribute(22, "value", s.MaxZoom?.ToString() ?? "");
        b.AddAttribute(23, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { s.MaxZoom = int.TryParse(e.Value?.ToString(), out var v) ? v : null; Apply(); }));
        b.CloseElement(); b.CloseElement(); b.CloseElement();
    };

    /// <summary>Kuraldaki min ya da max zoom girişi.</summary>
    private RenderFragment ZoomField(string label, int? value, Action<int?> set) => b =>
    {
        // Bound through a typed int? binder with the invariant culture; the set callback writes
        // into the rule, and then Apply runs.
        b.OpenElement(0, "label"); b.AddAttribute(1, "class", "ms-field");
        b.OpenElement(2, "span"); b.AddContent(3, label); b.CloseElement();
        b.AddMarkupContent(4, "\n");
        b.OpenElement(5, "input"); b.AddAttribute(6, "class", "ms-input"); b.AddAttribute(7, "type", "number");
        b.AddAttribute(8, "min", "0"); b.AddAttribute(9, "max", "28");
        b.AddAttribute(10, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        b.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, (int? v) => { set(v); return Apply(); }, value, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement(); b.CloseElement();
    };

    /// <summary>Bir sembolleştiriciyi açıp kapatan onay kutusu.</summary>
    private RenderFragment Toggle(bool on, Action<bool> set, string text, bool strong) => b =>
    {
        // The checked state reflects whether the symbolizer exists. The change handler casts the
        // checkbox value to bool and passes it to set, which creates or clears the symbolizer.
        b.OpenElement(0, "label"); b.AddAttribute(1, "class", "ms-toggle");
        b.OpenElement(2, "input"); b.AddAttribute(3, "type", "checkbox"); b.AddAttribute(4, "checked", on);
        b.AddAttribute(5, "onchange", Changed(e => set((bool)e.Value!)));
        b.CloseElement();
        // Toggles on the base tab show a bold heading, while rule toggles use plain inline text.
        if (strong)
        {
            b.AddMarkupContent(6, "\n");
            b.OpenElement(7, "strong"); b.AddContent(8, text); b.CloseElement();
        }
        else
        {
            b.AddContent(9, " "); b.AddContent(10, text);
        }
        b.CloseElement();
    };

    /// <summary>Renk seçici alanı.</summary>
    private RenderFragment ColorField(string label, string? value, Action<string> set) => b =>
    {
        // The color input is bound as text; the browser supplies a #rrggbb value, which BindText
        // stores before refreshing the preview.
        b.OpenElement(0, "label"); b.AddAttribute(1, "class", "ms-field");
        b.OpenElement(2, "span"); b.AddContent(3, label); b.CloseElement();
        b.OpenElement(4, "input"); b.AddAttribute(5, "type", "color"); b.AddAttribute(6, "value", value);
        b.AddAttribute(7, "onchange", BindText(value, set));
        b.SetUpdatesAttributeName("value");
        b.CloseElement(); b.CloseElement();
    };

    /// <summary>Değeri başlıkta gösterilen kaydırıcı alanı.</summary>
    private RenderFragment RangeField(string label, string shown, string min, string max, string step, double value, Action<double> set) => b =>
    {
        // The shown argument is the caller's formatted text, separate from the value, so each
        // slider picks its own display, such as 0.35 for opacity or 12 px for spacing. The value
        // is written and parsed with the invariant culture, so a decimal point survives locales
        // that use a comma.
        b.OpenElement(0, "label"); b.AddAttribute(1, "class", "ms-field");
        b.OpenElement(2, "span"); b.AddContent(3, label); b.AddContent(4, ": "); b.AddContent(5, shown); b.CloseElement();
        b.AddMarkupContent(6, "\n");
        b.OpenElement(7, "input"); b.AddAttribute(8, "type", "range");
        b.AddAttribute(9, "min", min); b.AddAttribute(10, "max", max); b.AddAttribute(11, "step", step);
        b.AddAttribute(12, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        b.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, (double v) => { set(v); return Apply(); }, value, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement(); b.CloseElement();
    };

    /// <summary>Kesik çizgi örüntüsü girişi.</summary>
    private RenderFragment DashField(LineSymbolizer l, bool withHint) => b =>
    {
        b.OpenElement(0, "label"); b.AddAttribute(1, "class", "ms-field");
        b.OpenElement(2, "span"); b.AddContent(3, L["Kesik çizgi deseni"]);
        if (withHint)
        {
            b.AddContent(4, " ");
            b.OpenElement(5, "span"); b.AddAttribute(6, "class", "ms-muted");
            b.AddContent(7, "("); b.AddContent(8, L["ör. 6,3"]); b.AddContent(9, ")"); b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(10, "\n");
        b.OpenElement(11, "input"); b.AddAttribute(12, "class", "ms-input"); b.AddAttribute(13, "placeholder", "6,3");
        // DashText and ParseDash convert between the array and its text. An entry that leaves no
        // valid number sets Dash to null.
        b.AddAttribute(14, "value", DashText(l.Dash));
        b.AddAttribute(15, "onchange", Changed(e => l.Dash = ParseDash(e.Value?.ToString())));
        b.CloseElement(); b.CloseElement();
    };

    /// <summary>Etiket alanı, rengi, boyutu ve kontur ayarları.</summary>
    private RenderFragment LabelFields(LabelSymbolizer lb) => b =>
    {
        b.OpenElement(0, "label"); b.AddAttribute(1, "class", "ms-field");
        b.OpenElement(2, "span"); b.AddContent(3, L["Alan"]); b.CloseElement();
        b.AddMarkupContent(4, "\n");
        b.OpenElement(5, "input"); b.AddAttribute(6, "class", "ms-input"); b.AddAttribute(7, "list", "layer-fields");
        // The field input suggests names from the layer-fields datalist but accepts any text.
        b.AddAttribute(8, "value", lb.Field);
        b.AddAttribute(9, "onchange", BindText(lb.Field, v => lb.Field = v));
        b.SetUpdatesAttributeName("value");
        b.CloseElement(); b.CloseElement();
        b.AddMarkupContent(10, "\n");
        b.AddContent(11, ColorField(L["Renk"], lb.Color, v => lb.Color = v));
        b.AddMarkupContent(12, "\n");
        // Label size runs from 8 to 72 in whole steps.
        b.AddContent(13, RangeField(L["Boyut"], lb.Size.ToString(), "8", "72", "1", lb.Size, v => lb.Size = v));
        b.AddMarkupContent(14, "\n");
        b.OpenElement(15, "label"); b.AddAttribute(16, "class", "ms-field");
        b.OpenElement(17, "span"); b.AddContent(18, L["Kontur (halo) rengi"]); b.CloseElement();
        b.AddMarkupContent(19, "\n");
        // An unset halo color shows as white in the picker, but Halo stays null until the user
        // changes it.
        b.OpenElement(20, "input"); b.AddAttribute(21, "type", "color"); b.AddAttribute(22, "value", lb.Halo ?? "#ffffff");
        b.AddAttribute(23, "onchange", Changed(e => lb.Halo = e.Value?.ToString()));
        b.CloseElement(); b.CloseElement();
        b.AddMarkupContent(24, "\n");
        // Halo width runs from 0 to 6 px in steps of 0.5 and is shown with one decimal.
        b.AddContent(25, RangeField(L["Kontur kalınlığı"], lb.HaloWidth.ToString("0.0") + " px", "0", "6", "0.5", lb.HaloWidth, v => lb.HaloWidth = v));
    };

    /// <summary>Nokta için ikon seçimi; boş seçim vektör şekil demektir.</summary>
    private RenderFragment IconSelect(PointSymbolizer p) => b =>
    {
        b.OpenElement(0, "label"); b.AddAttribute(1, "class", "ms-field");
        b.OpenElement(2, "span"); b.AddContent(3, L["Şekil / İkon"]); b.CloseElement();
        b.AddMarkupContent(4, "\n");
        b.OpenElement(5, "select"); b.AddAttribute(6, "class", "ms-input"); b.AddAttribute(7, "value", p.IconId ?? "");
        // The empty option means no icon. The handler turns an empty value into null, so IconId is
        // either an icon name from the list or null.
        b.AddAttribute(8, "onchange", Changed(e => p.IconId = e.Value?.ToString() is { Length: > 0 } id ? id : null));
        b.OpenElement(9, "option"); b.AddAttribute(10, "value"); b.AddContent(11, L["— şekil kullan —"]); b.CloseElement();
        foreach (var icon in _iconList)
        {
            b.OpenElement(12, "option"); b.AddAttribute(13, "value", icon);
            b.AddMarkupContent(14, "🖼 "); b.AddContent(15, icon); b.CloseElement();
        }
        b.CloseElement(); b.CloseElement();
    };

    /// <summary>Nokta için vektör şekil seçimi.</summary>
    private RenderFragment ShapeSelect(PointSymbolizer p) => b =>
    {
        b.OpenElement(0, "label"); b.AddAttribute(1, "class", "ms-field");
        b.OpenElement(2, "span"); b.AddContent(3, L["Şekil"]); b.CloseElement();
        b.AddMarkupContent(4, "\n");
        b.OpenElement(5, "select"); b.AddAttribute(6, "class", "ms-input"); b.AddAttribute(7, "value", p.Shape);
        b.AddAttribute(8, "onchange", BindText(p.Shape, v => p.Shape = v));
        b.SetUpdatesAttributeName("value");
        b.AddContent(9, ShapeOptions());
        b.CloseElement(); b.CloseElement();
    };

    /// <summary>Şekil listesi seçenekleri (boyanabilir vektör işaretçi).</summary>
    private RenderFragment ShapeOptions() => b =>
    {
        // Sequence numbers are counted with n, three per option, so the six options use 0 to 17 in
        // a fixed order.
        var n = 0;
        foreach (var (v, t) in new[] { ("circle", "● " + L["Daire"]), ("square", "■ " + L["Kare"]), ("triangle", "▲ " + L["Üçgen"]), ("star", "★ " + L["Yıldız"]), ("cross", "✚ " + L["Artı"]), ("x", "✖ " + L["Çarpı"]) })
        {
            b.OpenElement(n++, "option"); b.AddAttribute(n++, "value", v);
            b.AddContent(n++, t); b.CloseElement();
        }
    };

    /// <summary>Dolgu deseni (tarama) seçenekleri.</summary>
    private RenderFragment PatternOptions() => b =>
    {
        // The plain option takes sequence numbers 0 to 2, and its empty value means no pattern.
        // The loop then uses four numbers per option starting at 3: slash takes 3 to 6, backslash
        // 7 to 10, and so on.
        b.OpenElement(0, "option"); b.AddAttribute(1, "value"); b.AddContent(2, L["Düz (desen yok)"]); b.CloseElement();
        var n = 3;
        foreach (var (v, t) in new[] { ("slash", L["Eğik çizgi"] + " /"), ("backslash", L["Ters eğik"] + " \\"), ("vertline", L["Dikey çizgi"] + " |"), ("horline", L["Yatay çizgi"] + " —"), ("plus", L["Izgara"] + " +"), ("times", L["Çapraz tarama"] + " ✕"), ("dots", L["Noktalar"]) })
        {
            b.AddMarkupContent(n++, "\n");
            b.OpenElement(n++, "option"); b.AddAttribute(n++, "value", v);
            b.AddContent(n++, t); b.CloseElement();
        }
    };

    /// <summary>Metin bağlaması; değer yazıldıktan sonra verilen işi, yoksa önizlemeyi çalıştırır.</summary>
    private EventCallback<ChangeEventArgs> BindText(string? current, Action<string> set, Func<Task>? after = null) =>
        EventCallback.Factory.CreateBinder(this, (string v) => { set(v); return after is null ? Apply() : after(); }, current);

    /// <summary>Değişiklik olayını işler ve önizlemeyi yeniler.</summary>
    private EventCallback<ChangeEventArgs> Changed(Action<ChangeEventArgs> handle) =>
        EventCallback.Factory.Create<ChangeEventArgs>(this, e => { handle(e); Apply(); });

    /// <summary>
    /// Copies the base tab's pattern choice into the fill, mapping the plain option's empty string
    /// to null. With no fill, nothing is written, but the preview is still refreshed.
    /// </summary>
    private async Task OnFillPatternChanged()
    {
        if (Model.Fill is { } f) f.Pattern = string.IsNullOrEmpty(_fillPattern) ? null : _fillPattern;
        await Apply();
    }

    /// <summary>Kesik çizgi örüntüsünü metne çevirir.</summary>
    private static string DashText(double[]? dash) => dash is { Length: > 0 }
        ? string.Join(",", dash.Select(d => d.ToString(CultureInfo.InvariantCulture))) : "";

    /// <summary>Virgülle ayrılmış örüntü metnini sayı dizisine çevirir; geçersiz değerleri atar.</summary>
    private static double[]? ParseDash(string? text)
    {
        // Blank text clears the dash.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Splits on commas, spaces or semicolons and parses with the invariant culture. An
        // unparsable part becomes -1 and is dropped together with any negative value; for example,
        // "6, 3;x" gives [6, 3].
        var d = text.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : -1)
            .Where(v => v >= 0).ToArray();
        // If nothing survives, null is returned, so "x" clears the dash instead of storing an
        // empty array.
        return d.Length == 0 ? null : d;
    }

    /// <summary>Geçerli tasarımı MapSystem stil tanımı (JSON) olarak üretir; önizleme ve kayıt için.</summary>
    private string BuildStyleJson()
    {
        // The model name follows the title box, or the style id when the box is blank, so the
        // preview and the saved JSON always carry a name.
        _model.Name = string.IsNullOrWhiteSpace(_title) ? _style!.Id : _title;
        if (_model.Rules is { Count: 0 }) _model.Rules = null;   // boş kural listesi JSON'a yazılmasın
        var json = JsonSerializer.Serialize(_model, StyleJson);
        _model.Rules ??= new();   // geri al: arayüz düzenlemesini kaybetmesin
        return json;
    }

    private void AddRule()
    {
        // A new rule is titled with its coming position, for example "Kural 3" when two rules
        // exist, and starts with a default line so the card has something to edit.
        Rules.Add(new StyleRule { Title = $"{L["Kural"]} {Rules.Count + 1}", Line = new LineSymbolizer() });
        Apply();
    }

    private void RemoveRule(int idx)
    {
        // Removing a rule shifts every later rule up one index, which is why all filter errors are
        // cleared and not just the removed one.
        Rules.RemoveAt(idx);
        _filterErrors.Clear();
        Apply();
    }

    private void MoveRule(int idx, int delta)
    {
        // delta is -1 for up and 1 for down, and a move past either end is ignored. For example,
        // idx 2 with delta -1 swaps positions 2 and 1.
        var to = idx + delta;
        if (to < 0 || to >= Rules.Count) return;
        (Rules[idx], Rules[to]) = (Rules[to], Rules[idx]);
        _filterErrors.Clear();
        Apply();
    }

    /// <summary>Filtre metnini çözümler; geçersizse satır içi hata gösterir.</summary>
    private async Task ValidateAndApply(int idx)
    {
        // The parse result itself is ignored; only the error is kept, and a null error overwrites
        // any earlier message for this rule.
        StyleFilter.TryParse(Rules[idx].Filter, out var err);
        _filterErrors[idx] = err;
        await Apply();
    }

    // ---- stil içe aktarma (SLD / MapLibre GL / YSLD) ----

    private async Task ImportSldAsync(InputFileChangeEventArgs e) =>
        await ImportAsync(e, ".sld", t => SldMapStyleImporter.Import(t), "SLD");

    /// <summary>
    /// ImportAsync does not read its second argument; only the importer and the kind label affect
    /// the result.
    /// </summary>
    private async Task ImportGlAsync(InputFileChangeEventArgs e) =>
        await ImportAsync(e, ".json", t => GlStyleMapStyleImporter.Import(t), "GL/MBStyle");

    private async Task ImportYsldAsync(InputFileChangeEventArgs e) =>
        await ImportAsync(e, ".ysld", t => YsldMapStyleImporter.Import(t), "YSLD");

    /// <summary>Seçilen dosyayı okuyup ayrıştırır ve tasarıma yükler.</summary>
    private async Task ImportAsync(InputFileChangeEventArgs e, string _, Func<string, MapStyle> import, string kind)
    {
        // Replaces the whole model with the importer's result, then resets the state that depends
        // on it: the rule list, the pattern select, the filter errors, and the title when the
        // import has a name. Any failure, such as a file over 20 MB or a parser exception, happens
        // before the assignment, so the current model stays and the exception message is shown.
        try
        {
            using var stream = e.File.OpenReadStream(20 * 1024 * 1024);
            using var reader = new StreamReader(stream);
            var text = await reader.ReadToEndAsync();
            _model = import(text);
            // İçe aktarıcı kural listesini null bırakabilir; arayüz boş liste bekler.
            _model.Rules ??= new();
            _fillPattern = _model.Fill?.Pattern ?? "";
            _filterErrors.Clear();
            if (!string.IsNullOrWhiteSpace(_model.Name)) _title = _model.Name!;
            // The message reports the kind and the rule count, for example "SLD içe aktarıldı: 4
            // kural."
            _importMessage = $"{kind} {L["içe aktarıldı:"]} {Rules.Count} {L["kural"]}.";
            // Switches to the base tab so the imported base style is the first thing shown.
            _tab = "base";
            await Apply();
        }
        catch (Exception ex) { _importMessage = L["İçe aktarma hatası:"] + " " + ex.Message; }
    }

    /// <summary>
    /// Rebuilds the preview map from scratch. The old map is released first so only one JS map owns
    /// the container, the field names follow the new layer, and nothing more happens when no layer
    /// is chosen.
    /// </summary>
    private async Task ReinitPreview()
    {
        await DisposeMapAsync();
        LoadFieldNames();   // seçili önizleme katmanı değişince alan adları ve filtre denetimi güncellensin
        if (string.IsNullOrWhiteSpace(_previewLayer)) return;
        var meta = _previewLayers.FirstOrDefault(p => p.Col == _previewLayer);
        // Uses the catalog extent when it has four values; otherwise it asks LayerBoundsService
        // for the workspace:layer value.
        double[]? bounds = meta?.Bounds is { Length: 4 } b1 ? b1 : await Bounds.GetAsync(_previewLayer);
        // The center is the midpoint of the extent; for example, bounds 26, 36, 45, 42 give 35.5,
        // 39. Without bounds, the fixed point 35.0, 39.0 is used.
        double[] center = bounds is { Length: 4 } b ? new[] { (b[0] + b[2]) / 2, (b[1] + b[3]) / 2 } : new[] { 35.0, 39.0 };
        // Creates the map in designer-preview at zoom 6 with the configured basemap; fitRaster
        // then zooms to the extent when one is known.
        _map = await JS.InvokeAsync<IJSObjectReference>("mapSystem.initPreview", "designer-preview", center, 6, Settings.Current.Basemap);
        if (bounds is { Length: 4 }) await JS.InvokeVoidAsync("mapSystem.fitRaster", _map, bounds);
        // Apply sets the tile URL for the current design, since a newly created map starts without
        // one.
        await Apply();
    }

    /// <summary>
    /// Sends the current design to the preview as a tile URL. The style JSON is UTF-8 encoded, then
    /// Base64 encoded, then URL-escaped, because Base64 uses +, / and =, which a query string would
    /// alter. The doubled braces leave {z}, {x} and {y} as literal placeholders for the map to
    /// fill, as in /maps/city:roads/{z}/{x}/{y}.png?s=...
    /// </summary>
    private async Task Apply()
    {
        if (_map is null || string.IsNullOrWhiteSpace(_previewLayer)) return;
        var b64 = Uri.EscapeDataString(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(BuildStyleJson())));
        await JS.InvokeVoidAsync("mapSystem.setPreviewUrl", _map, $"/maps/{_previewLayer}/{{z}}/{{x}}/{{y}}.png?s={b64}");
    }

    private async Task UploadIconAsync(InputFileChangeEventArgs e)
    {
        try
        {
            var file = e.File;
            // The size reported by the browser is checked against 512 KB first; the 5 MB read
            // limit below is a separate cap on the stream.
            if (file.Size > 512 * 1024) { _iconMsg = L["İkon 512 KB'ı aşamaz."]; return; }
            using var ms = new MemoryStream();
            using (var stream = file.OpenReadStream(5 * 1024 * 1024)) await stream.CopyToAsync(ms);
            // The browser's content type is used when present; otherwise it is guessed from the
            // file extension.
            var contentType = file.ContentType is { Length: > 0 } t ? t : GuessType(file.Name);
            // The store returns the id the icon was saved under, which becomes the value in the
            // icon list and in IconId.
            var id = await Icons.SaveAsync(file.Name, ms.ToArray(), contentType);
            _iconList = Icons.List().ToList();
            // The new icon is assigned only to the base point, and only when the base point is
            // switched on; rule points can pick it from the refreshed list.
            if (Model.Point is { } p) p.IconId = id;
            _iconMsg = L["Yüklendi:"] + " " + id;
            await Apply();
        }
        catch (Exception ex) { _iconMsg = L["Hata:"] + " " + ex.Message; }
    }

    /// <summary>
    /// Maps a file extension to an image MIME type, ignoring case; for example, Logo.SVG gives
    /// image/svg+xml. Unknown or missing extensions give image/png.
    /// </summary>
    private static string GuessType(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".svg" => "image/svg+xml",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        _ => "image/png"
    };

    /// <summary>
    /// Writes a new StyleConfig that keeps the id, SLD text, INSPIRE flag and theme of the loaded
    /// style, replaces the title and definition, clears the legacy JSON and stamps the current UTC
    /// time. On success it navigates to the style list. If the write throws, finally resets _busy
    /// and the exception goes on to the caller.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_style is null) return;
        _busy = true;
        try
        {
            // The saved title holds only a trimmed tr entry, or the style id when the box is
            // blank; other languages in the loaded title are not copied. Definition is the same
            // JSON that the preview uses.
            var cfg = new StyleConfig
            {
                Id = _style.Id,
                Title = new LocalizedText { ["tr"] = string.IsNullOrWhiteSpace(_title) ? _style.Id : _title.Trim() },
                Definition = BuildStyleJson(),
                Sld = _style.Sld,
                LegacyStyleJson = null,
                IsInspireDefault = _style.IsInspireDefault,
                InspireTheme = _style.InspireTheme,
                UpdatedUtc = DateTimeOffset.UtcNow,
            };
            await Writer.UpsertStyleAsync(Ws, cfg);
            Nav.NavigateTo("/styles");
        }
        finally { _busy = false; }
    }

    private async Task DisposeMapAsync()
    {
        if (_map is not null)
        {
            // Both JS calls are skipped without error if the circuit has already disconnected, so
            // that the .NET reference is still released when the page is disposed.
            try { await JS.InvokeVoidAsync("mapSystem.disposeRaster", _map); await _map.DisposeAsync(); } catch (JSDisconnectedException) { }
            // Cleared even after a disconnect, so a later ReinitPreview or Apply does not use the
            // released reference.
            _map = null;
        }
    }

    /// <summary>
    /// Disposing the page only needs to release the preview map.
    /// </summary>
    public async ValueTask DisposeAsync() => await DisposeMapAsync();
}
