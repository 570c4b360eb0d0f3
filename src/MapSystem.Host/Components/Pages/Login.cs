/*
 * Renders the sign-in page as a hand-built render tree: a centered card with brand markup, a form
 * that posts username and password fields to the login-form endpoint, an error banner shown when
 * an error query value is present, and a footer note about the first-setup account. Both input
 * fields are emitted through one helper that takes a starting sequence number and consumes five
 * consecutive numbers, so the caller's numbering skips over that range.
 */
using MapSystem.Host.Components.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace MapSystem.Host.Components.Pages;

/// <summary>
/// Uses an empty layout so the sign-in card is drawn without the normal shell around it; served static
/// (no interactive circuit), so what is typed is what the form posts.
/// </summary>
[Layout(typeof(EmptyLayout))]
[ExcludeFromInteractiveRouting]
[Route("/login")]
public class Login : ComponentBase
{
    private const string BrandMarkup =
        "<div class=\"ms-brand\" style=\"border:none;justify-content:center\"><img class=\"ms-brand-logo\" src=\"logo.svg\" alt=\"MapSystem\" width=\"40\" height=\"40\">\n            <span class=\"ms-brand-name\">MapSystem</span></div>\n        ";

    private const string UsernameInputMarkup =
        "\n                <input class=\"ms-input ms-input-wide\" name=\"username\" autocomplete=\"username\" required>";

    private const string PasswordInputMarkup =
        "\n                <input class=\"ms-input ms-input-wide\" type=\"password\" name=\"password\" autocomplete=\"current-password\" required>";

    /// <summary>
    /// Any non-null value, even an empty string, turns on the error banner; the value itself is
    /// never rendered, only a fixed message.
    /// </summary>
    [SupplyParameterFromQuery(Name = "error")] public string? Error { get; set; }
    [Inject] Localizer L { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so the renderer can match frames between renders;
        // every OpenElement here is balanced by a CloseElement further down.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ms-login-screen");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ms-login-card");
        builder.AddMarkupContent(4, BrandMarkup);

        builder.OpenElement(5, "p");
        builder.AddAttribute(6, "class", "ms-muted");
        builder.AddAttribute(7, "style", "text-align:center;margin-top:0");
        builder.AddContent(8, L["Harita servis platformu yönetimi"]);
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n\n        ");

        builder.OpenElement(10, "form");
        builder.AddAttribute(11, "method", "post");
        builder.AddAttribute(12, "action", "/api/auth/login-form");
        // The helper uses 13 through 17 here, which is why the next literal is 18; the password
        // field likewise takes 19 through 23, leaving 24.
        AddField(builder, 13, "Kullanıcı adı", UsernameInputMarkup);
        builder.AddMarkupContent(18, "\n            ");
        AddField(builder, 19, "Şifre", PasswordInputMarkup);
        builder.AddMarkupContent(24, "\n            ");
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "class", "ms-btn ms-btn-primary");
        builder.AddAttribute(27, "type", "submit");
        builder.AddAttribute(28, "style", "width:100%");
        builder.AddContent(29, L["Giriş yap"]);
        builder.CloseElement();
        builder.CloseElement();

        // The banner keeps its own range 30 to 32, so the footer frames from 33 on keep the same
        // numbers whether or not it is drawn.
        if (Error != null)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "ms-inline-msg err");
            builder.AddContent(32, L["Kullanıcı adı veya şifre hatalı."]);
            builder.CloseElement();
        }

        builder.OpenElement(33, "p");
        builder.AddAttribute(34, "class", "ms-muted");
        builder.AddAttribute(35, "style", "font-size:12px;margin-top:16px;text-align:center");
        builder.AddContent(36, L["İlk kurulumda varsayılan hesap"]);
        builder.AddContent(37, " ");
        builder.AddMarkupContent(38, "<code>admin/admin</code>");
        builder.AddContent(39, L["'dir — girişten hemen sonra değiştirin."]);
        builder.CloseElement();

        // Closes the card, then the outer screen div.
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The caller must leave sequence through sequence+4 unused. The input is added as raw markup,
    /// so the name attributes inside those constants are the field names the form posts.
    /// </summary>
    private void AddField(RenderTreeBuilder builder, int sequence, string label, string inputMarkup)
    {
        builder.OpenElement(sequence, "label");
        builder.AddAttribute(sequence + 1, "class", "ms-field");
        builder.OpenElement(sequence + 2, "span");
        builder.AddContent(sequence + 3, L[label]);
        builder.CloseElement();
        builder.AddMarkupContent(sequence + 4, inputMarkup);
        builder.CloseElement();
    }
}
