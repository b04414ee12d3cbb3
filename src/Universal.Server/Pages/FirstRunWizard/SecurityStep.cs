/*
 * A Blazor component, built by hand with a RenderTreeBuilder, that lets the user pick one of four
 * security levels from a dropdown and shows a localized description and lists of enabled and
 * disabled features for that level. The selected level is kept in _type, which both
 * BuildRenderTree and Submit read. A change in the select updates _type and re-renders the
 * component, which swaps the description. When Submit is called, it loads the first settings
 * record, maps the level onto the API security model and the enhanced token flag, and saves the
 * record unless the level is Default.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using Universal.Server.Translations;

namespace Universal.Server.Pages.FirstRunWizard
{
    public class SecurityStep : ComponentBase
    {
        /// <summary>
        /// The order here is the dropdown order. Each string must match a case in BuildRenderTree
        /// and in Submit, because any other value renders no description and changes no setting.
        /// </summary>
        private static readonly string[] SecurityLevels = { "Default", "High", "Medium", "Low" };

        /// <summary>
        /// A quoted string in list-style-type becomes the bullet marker of every li in the list.
        /// </summary>
        private const string EnabledListStyle = "list-style-type: '✅ ';";
        private const string DisabledListStyle = "list-style-type: '❌ ';";

        [Inject]
        IModelService<PowerShellUniversal.Settings> Settings { get; set; } = null!;

        [Inject]
        private IStringLocalizer<Resources> Loc { get; set; } = null!;

        /// <summary>
        /// Medium is the level shown before the user picks anything.
        /// </summary>
        private string _type = "Medium";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<SimpleSelect>(0);
            builder.AddComponentParameter(1, "Value", _type);
            // The callback is created with this component as its receiver, so assigning _type also
            // re-renders the component and re-runs the switch below.
            builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _type = value));
            // This gives the select an expression for the bound field, the same expression
            // @bind-Value would generate.
            builder.AddComponentParameter(3, "ValueExpression", (Expression<Func<string>>)(() => _type));
            builder.AddAttribute(4, "SelectOptions", (RenderFragment)(options =>
            {
                foreach (var level in SecurityLevels)
                {
                    options.OpenComponent<SimpleSelectOption>(0);
                    options.AddComponentParameter(1, "Value", level);
                    options.AddComponentParameter(2, "Label", level);
                    options.CloseComponent();
                }
            }));
            builder.CloseComponent();

            // Each level gets its own region with a distinct sequence number, so the diff treats
            // content for different levels as separate and the numbering inside each region can
            // start again at 0.
            switch (_type)
            {
                case "Default":
                    builder.OpenRegion(5);
                    // Passing null leaves only the description text, with no feature lists.
                    RenderDescription(builder, "DefaultSecurityDescription", null);
                    builder.CloseRegion();
                    break;
                case "High":
                    builder.OpenRegion(6);
                    RenderDescription(builder, "HighSecurityDescription", features =>
                    {
                        RenderFeatureList(features, 0, EnabledListStyle,
                            ("Secure Module Mode", "SecureModuleMode"),
                            ("Enhanced Token Security", "EnhancedTokenSecurity"));
                        // Sequence 1 keeps this list's region apart from the enabled list at 0
                        // within the same fragment.
                        RenderFeatureList(features, 1, DisabledListStyle,
                            ("Integrated Module Mode", "IntegratedModuleMode"));
                    });
                    builder.CloseRegion();
                    break;
                case "Medium":
                    builder.OpenRegion(7);
                    RenderDescription(builder, "MediumSecurityDescription", features =>
                    {
                        RenderFeatureList(features, 0, EnabledListStyle,
                            ("Secure Module Mode", "SecureModuleMode"),
                            ("Integrated Module Mode", "IntegratedModuleMode"),
                            ("Enhanced Token Security", "EnhancedTokenSecurity"));
                    });
                    builder.CloseRegion();
                    break;
                case "Low":
                    builder.OpenRegion(8);
                    RenderDescription(builder, "LowSecurityDescription", features =>
                    {
                        RenderFeatureList(features, 0, EnabledListStyle,
                            ("Secure Module Mode", "SecureModuleMode"),
                            ("Integrated Module Mode", "IntegratedModuleMode"));
                        RenderFeatureList(features, 1, DisabledListStyle,
                            ("Enhanced Token Security", "EnhancedTokenSecurity"));
                    });
                    builder.CloseRegion();
                    break;
            }
        }

        /// <summary>
        /// Builds a vertical Space whose first item is the text looked up by descriptionKey in the
        /// localizer. A second item holding the features fragment is added only when features is
        /// not null.
        /// </summary>
        private void RenderDescription(RenderTreeBuilder builder, string descriptionKey, RenderFragment? features)
        {
            builder.OpenComponent<Space>(0);
            builder.AddComponentParameter(1, "Direction", SpaceDirection.Vertical);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(items =>
            {
                items.OpenComponent<SpaceItem>(0);
                items.AddAttribute(1, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<Text>(0);
                    item.AddAttribute(1, "ChildContent", (RenderFragment)(text => text.AddContent(0, (string)Loc[descriptionKey])));
                    item.CloseComponent();
                }));
                items.CloseComponent();

                if (features != null)
                {
                    // These sequence numbers stay fixed whether or not the item is rendered, so
                    // the diff can match frames between renders.
                    items.OpenComponent<SpaceItem>(2);
                    items.AddAttribute(3, "ChildContent", features);
                    items.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders one ul with the given bullet style. Each feature becomes an li with its label, a
        /// space and a question-mark icon whose tooltip is the localized text for TooltipKey. The
        /// outer region keeps the inner numbers 0 to 8 local, so two lists in one fragment do not
        /// clash.
        /// </summary>
        private void RenderFeatureList(RenderTreeBuilder builder, int sequence, string style, params (string Label, string TooltipKey)[] features)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "ul");
            builder.AddAttribute(1, "style", style);
            foreach (var feature in features)
            {
                builder.OpenElement(2, "li");
                builder.OpenComponent<Text>(3);
                // In C#, each foreach iteration gets its own feature variable, so each lambda
                // renders its own label.
                builder.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(0, feature.Label)));
                builder.CloseComponent();
                builder.AddContent(5, " ");
                builder.OpenComponent<Tooltip>(6);
                builder.AddComponentParameter(7, "Title", (string)Loc[feature.TooltipKey]);
                builder.AddAttribute(8, "ChildContent", (RenderFragment)(tooltip =>
                {
                    tooltip.OpenComponent<Icon>(0);
                    tooltip.AddComponentParameter(1, "Type", IconType.Outline.QuestionCircle);
                    tooltip.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseRegion();
        }

        public async Task<bool> Submit(){
            // First throws if GetAll yields no records, so at least one settings record must
            // exist.
            var settings = (await Settings.GetAll()).First();
            switch (_type)
            {
                // High and Medium set the same token flag and differ only in the API security
                // model. Low is the only level that turns the enhanced token flag off.
                case "High":
                    settings.ApiSecurityModel = ApiSecurityModel.High;
                    settings.EnhancedAppTokenSecurity = true;
                    break;
                case "Medium":
                    settings.ApiSecurityModel = ApiSecurityModel.Medium;
                    settings.EnhancedAppTokenSecurity = true;
                    break;
                case "Low":
                    settings.ApiSecurityModel = ApiSecurityModel.Low;
                    settings.EnhancedAppTokenSecurity = false;
                    break;
            }
            // For Default, the fetched settings are left unchanged and are not saved, but the
            // method still returns true.
            if (_type != "Default")
            {
                await Settings.UpdateAsync(settings);
            }

            return true;
        }
    }
}
