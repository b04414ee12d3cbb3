/*
 * Lets the user pick a string secret by name: on initialization it loads secret String variables
 * stored in a vault, keeps those the console user's roles allow, and renders an AntDesign Select
 * bound to the component's current value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using AntDesign;

namespace PowerShellUniversal
{
    public class StringSecretSelect : AntInputComponentBase<string>
    {
        [Inject] private IDatabase Database { get; set; }

        [CascadingParameter] public required ConsoleState ConsoleState { get; set; }

        List<Variable> _options = new List<Variable>();

        protected override async Task OnInitializedAsync()
        {
            var query = await Database.GetTable<Variable>().WhereAsync(m => m.Secret && m.Type == "System.String" && m.Vault != null && m.Vault != "");
            _options = query.ToList();

            // A variable with null or empty Roles stays visible to everyone; otherwise at least
            // one of its roles must appear in ConsoleState.Roles.
            _options = _options.Where(m => m.Roles == null || !m.Roles.Any() || m.Roles.Any(role => ConsoleState.Roles.Contains(role))).ToList();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Select<string, Variable>>(0);
            // Each option's value is the variable's Name, so CurrentValue holds a secret's name,
            // not its contents.
            builder.AddComponentParameter(1, "ValueName", "Name");
            builder.AddComponentParameter(2, "DataSource", _options);
            builder.AddComponentParameter(3, "AllowClear", true);
            builder.AddComponentParameter(4, "Value", CurrentValue);
            builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, value => CurrentValue = value));
            builder.AddComponentParameter(6, "ValueExpression", (Expression<Func<string>>)(() => CurrentValue));
            builder.CloseComponent();
        }
    }
}
