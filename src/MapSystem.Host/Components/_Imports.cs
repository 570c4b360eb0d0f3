/*
 * Holds a single injected Localizer property named L and nothing else.
 */
using Microsoft.AspNetCore.Components;

namespace MapSystem.Host.Components
{
    public class _Imports
    {
        [Inject]
        Localizer L { get; set; } = null!;
    }
}
