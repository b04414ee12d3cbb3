/*
 * Renders a create-or-edit dialog for a notebook's settings by handing
 * ResourcePropertyModal<Notebook> a form template whose inputs write straight into the Notebook
 * parameter. When the dialog opens in edit mode, OpeningAsync loads the stored definition through
 * NotebookAdministration, copies its fields onto Notebook and remembers its revision in _revision.
 * On save, SaveAsync projects the edited item and sends it with that revision as the expected
 * revision and a field mask naming the edited settings. OpenAsync lets a parent show the dialog
 * itself, using the modal reference captured while rendering.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using AntDesign;
using Microsoft.Extensions.Localization;
using PowerShellUniversal;
using PowerShellUniversal.Authentication;
using Universal.Server.Services;
using Universal.Server.Translations;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.WellKnownTypes;
using Universal.Server.Services.Notebooks;
using System.Threading;
using Hangfire.Annotations;

namespace PowerShellUniversal
{
    /// <summary>
    /// Holds no markup file; the whole UI is built in BuildRenderTree, and the form state lives in
    /// the Notebook parameter, which the inputs mutate in place.
    /// </summary>
    public class NotebookForm: ComponentBase
    {
        /// <summary>
        /// Gets or sets a value indicating whether we're editing or creating a new resource.
        /// </summary>
        [Parameter]
        public bool Edit { get; set; } = false;

        /// <summary>
        /// Gets or sets whether to automatically trigger the modal on another element click. Set this to false if you want to manage calling OpenAsync to show the modal.
        /// </summary>
        [Parameter]
        public bool HideTrigger { get; set; }

        /// <summary>
        /// Gets or sets the callback that is invoked after the new/edit dialog is saved.
        /// </summary>
        [Parameter]
        public EventCallback OnSaved { get; set; }

        /// <summary>
        /// Sequence numbers are fixed constants so the renderer can diff each parameter across
        /// renders; the callbacks are recreated on each render but bound to this component.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ResourcePropertyModal<Notebook>>(0);
            builder.AddComponentParameter(1, "DisplayName", Text("Notebook"));
            builder.AddComponentParameter(2, "Item", Notebook);
            builder.AddComponentParameter(3, "Edit", Edit);
            builder.AddComponentParameter(4, "HideTrigger", HideTrigger);
            builder.AddComponentParameter(5, "OnOpening", EventCallback.Factory.Create(this, new Func<Task>(OpeningAsync)));
            builder.AddComponentParameter(6, "OnSave", EventCallback.Factory.Create<Notebook>(this, new Func<Notebook, Task>(SaveAsync)));
            builder.AddComponentParameter(7, "OnSaved", EventCallback.Factory.Create<Notebook>(this, OnSaved));
            // The permission follows the mode: with Edit true the policy is built from
            // ("notebooks", "update"), otherwise from ("notebooks", "create").
            builder.AddComponentParameter(8, "Permission", PermissionPolicy.GetPolicyName("notebooks", Edit ? "update" : "create"));
            builder.AddComponentParameter(9, "FormTemplate", new RenderFragment<Notebook>(RenderForm));
            // Stores the rendered modal instance so OpenAsync can call ShowModal on it; the field
            // stays null until this capture runs after the first render.
            builder.AddComponentReferenceCapture(10, value => _modal = (ResourcePropertyModal<Notebook>)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds one form item per setting with sequences 0 to 7; each input's ValueChanged
        /// assigns straight onto the context item, and ValueExpression points at the same property
        /// so the form can identify the bound field.
        /// </summary>
        private RenderFragment RenderForm(Notebook context) => builder =>
        {
            RenderFormItem(builder, 0, "Name", "NameHelp", content =>
            {
                content.OpenComponent<Input<string>>(0);
                content.AddComponentParameter(1, "Value", context.Name);
                content.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, value => context.Name = value));
                content.AddComponentParameter(3, "ValueExpression", (Expression<Func<string>>)(() => context.Name));
                content.CloseComponent();
            });

            RenderFormItem(builder, 1, "Description", "DescriptionHelp", content =>
            {
                content.OpenComponent<Input<string>>(0);
                content.AddComponentParameter(1, "Value", context.Description);
                content.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, value => context.Description = value));
                content.AddComponentParameter(3, "ValueExpression", (Expression<Func<string>>)(() => context.Description));
                content.CloseComponent();
            });

            // Tags pass null help text, so RenderFormItem adds no Help parameter; the selection is
            // copied into a new list, and a null selection leaves Tags null.
            RenderFormItem(builder, 2, "Tags", null, content =>
            {
                content.OpenComponent<ResourceMultiSelect<Tag>>(0);
                content.AddComponentParameter(1, "ValueName", "Name");
                content.AddComponentParameter(2, "Value", context.Tags);
                content.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<IEnumerable<string>>(this, value => context.Tags = value?.ToList()));
                content.CloseComponent();
            });

            RenderFormItem(builder, 3, "Environment", "EnvironmentHelp", content =>
            {
                content.OpenComponent<ResourceSelect<ExecutionEnvironment>>(0);
                content.AddComponentParameter(1, "ValueName", "Name");
                // Disabled execution environments are filtered out of the choices offered.
                content.AddComponentParameter(2, "Filter", new Func<ExecutionEnvironment, bool>(item => !item.Disabled));
                content.AddComponentParameter(3, "Value", context.Environment);
                content.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, value => context.Environment = value));
                content.AddComponentParameter(5, "ValueExpression", (Expression<Func<string>>)(() => context.Environment));
                content.CloseComponent();
            });

            RenderFormItem(builder, 4, "Credential", "CredentialHelp", content =>
            {
                content.OpenComponent<CredentialSelect>(0);
                content.AddComponentParameter(1, "Value", context.Credential);
                content.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, value => context.Credential = value));
                content.AddComponentParameter(3, "ValueExpression", (Expression<Func<string>>)(() => context.Credential));
                content.CloseComponent();
            });

            RenderFormItem(builder, 5, "Computer", null, content =>
            {
                content.OpenComponent<ResourceSelect<Computer>>(0);
                content.AddComponentParameter(1, "ValueName", "Name");
                content.AddComponentParameter(2, "Value", context.Computer);
                content.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, value => context.Computer = value));
                content.AddComponentParameter(4, "ValueExpression", (Expression<Func<string>>)(() => context.Computer));
                content.CloseComponent();
            });

            RenderFormItem(builder, 6, "Identity", "NotebookIdentityHelp", content =>
            {
                content.OpenComponent<ResourceSelect<Identity>>(0);
                content.AddComponentParameter(1, "ValueName", "Name");
                content.AddComponentParameter(2, "Value", context.Identity);
                content.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, value => context.Identity = value));
                content.AddComponentParameter(4, "ValueExpression", (Expression<Func<string>>)(() => context.Identity));
                content.CloseComponent();
            });

            RenderFormItem(builder, 7, "Roles", "NotebookRolesHelp", content =>
            {
                content.OpenComponent<ResourceMultiSelect<Role>>(0);
                content.AddComponentParameter(1, "ValueName", "Name");
                content.AddComponentParameter(2, "Value", context.Roles);
                // Unlike Tags, the selected roles are stored as the enumerable received, without
                // copying to a list.
                content.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<IEnumerable<string>>(this, value => context.Roles = value));
                content.AddComponentParameter(4, "ValueExpression", (Expression<Func<IEnumerable<string>>>)(() => context.Roles));
                content.CloseComponent();
            });
        };

        /// <summary>
        /// Wraps each field in a region keyed by the caller's sequence so the inner sequences 0 to
        /// 3 can repeat for every field without colliding in the render tree diff.
        /// </summary>
        private void RenderFormItem(RenderTreeBuilder builder, int sequence, string label, string help, RenderFragment content)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<FormItem>(0);
            builder.AddComponentParameter(1, "Label", Text(label));
            // Help is optional; passing null omits the parameter entirely rather than setting an
            // empty help string.
            if (help != null)
            {
                builder.AddComponentParameter(2, "Help", Text(help));
            }
            builder.AddComponentParameter(3, "ChildContent", content);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Looks up the display text for a resource key through the injected localizer; both labels
        /// and help keys pass through here.
        /// </summary>
        private string Text(string key) => Loc[key];

        /// <summary>
        /// Open the Modal.
        /// </summary>
        public Task OpenAsync()
        {
            // Before the first render _modal is null, so this returns a completed task and nothing
            // is shown.
            return _modal?.ShowModal() ?? Task.CompletedTask;
        }

        /// <summary>
        /// In create mode nothing is loaded and Notebook keeps whatever the parent supplied, by
        /// default a fresh instance.
        /// </summary>
        private async Task OpeningAsync()
        {
            if (Edit)
            {
                // Fetches the current definition by the notebook's Id under the signed-in user, so
                // the form shows stored values rather than possibly stale ones from the parent.
                var definition = await _notebook.GetAsync((await Authentication.GetAuthenticationStateAsync()).User, Notebook.Id.ToString(), CancellationToken.None);
                // Kept so SaveAsync can send it as ExpectedRevision, letting the save detect a
                // change made since the dialog opened.
                _revision = definition.Revision;
                Notebook.Name = definition.Name;
                Notebook.Description = definition.Description;
                Notebook.Environment = definition.Environment;
                Notebook.Credential = definition.Credential;
                Notebook.Computer = definition.Computer;
                Notebook.Identity = definition.Identity;
                // ToList copies roles and tags so the form edits its own lists instead of the
                // collections held by the loaded definition.
                Notebook.Roles = definition.Roles.ToList();
                Notebook.Tags = definition.Tags.ToList();
            }
        }

        private async Task SaveAsync(Notebook item)
        {
            // Projects the edited item, content included, into the definition the save request
            // carries.
            var definition = NotebookAdministration.Project(item, includeContent: true);
            // The mask lists exactly the eight settings this form edits; in create mode
            // ExpectedRevision is the empty initial value.
            var request = new SaveNotebookRequest()
            {
                Definition = definition,
                ExpectedRevision = _revision,
                UpdateMask = new FieldMask()
                {
                    Paths = { "name", "description", "tags", "environment", "credential", "computer", "identity", "roles" }
                }
            };

            // Saves under the current user's identity; the modal invokes OnSaved with the item
            // through its own callback.
            await _notebook.SaveAsync((await Authentication.GetAuthenticationStateAsync()).User, request, CancellationToken.None);
        }

        /// <summary>
        /// Gets or sets the resource to edit.
        /// </summary>
        [Parameter]
        public Notebook Notebook { get; set; } = new ();

        [Inject]
        private IStringLocalizer<Resources> Loc { get; set; }

        [Inject]
        private AuthenticationStateProvider Authentication { get; set; }

        /// <summary>
        /// The same service loads the definition when opening and saves it afterwards.
        /// </summary>
        [Inject]
        private NotebookAdministration _notebook { get; set; }

        private ResourcePropertyModal<Notebook> _modal;
        /// <summary>
        /// Starts empty so a create request carries no prior revision; OpeningAsync replaces it
        /// only when Edit is true.
        /// </summary>
        private string _revision = "";
    }
}
