/*
 * Renders a tag with a branch icon that lists the given branches, but only when the list is
 * non-empty and the injected branch filter service reports them not allowed. Otherwise it renders
 * nothing.
 */
using System.Collections.Generic;
using System.Linq;
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using PowerShellUniversal.Platform;
using Universal.Server.Translations;

namespace PowerShellUniversal
{
    public class BranchAvailabilityTag : ComponentBase
    {
        [Parameter]
        public IEnumerable<string> Branches { get; set; }
        [Inject]
        private IStringLocalizer<Resources> Loc { get; set; }

        [Inject]
        private IGitBranchFilterService GitBranchFilterService { get; set; }
        
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // A null or empty Branches renders nothing, and the filter service is not called for
            // it.
            if (Branches?.Any() == true && !GitBranchFilterService.IsAllowed(Branches))
            {
                __builder.OpenComponent<AntDesign.Tag>(0);
                __builder.AddComponentParameter(1, "Icon", IconType.Outline.Branches);
                __builder.AddAttribute(2, "ChildContent", (RenderFragment)((__builder2) =>
                {
                    // The branch names, joined with ", ", fill the localized
                    // "AvailableInBranchStatus" text. For example, ["dev","test"] passes "dev,
                    // test".
                    __builder2.AddContent(3, (string)(Loc["AvailableInBranchStatus", string.Join(", ", Branches)]));
                }));
                __builder.CloseComponent();
            }
        }
    }
}
