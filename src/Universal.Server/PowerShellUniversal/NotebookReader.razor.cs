/*
 * Renders a notebook document as a Blazor component and lets the user run its code cells against
 * the server, keeping each cell's latest output. The document is loaded through
 * NotebookAdministration when the Id or Name parameters change, or taken as-is from
 * PreviewDocument, which disables running, copying still works. A Run click executes a cell
 * directly, or, when the cell has a parameter block, first opens a modal form filled from the
 * server's run options. ExecuteAsync does every call that runs a cell and stores the result in a
 * per-cell output map that BuildRenderTree reads. A shared _running flag blocks overlapping runs
 * and resets, and disposal cancels pending server calls.
 */
using AntDesign;
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using OneOf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Universal.Server.Services.Intelligence;
using Universal.Server.Services.Notebooks;
using Universal.Server.Translations;

namespace PowerShellUniversal
{
    public class NotebookReader : ComponentBase, IDisposable
    {
        /// <summary>
        /// Attribute name added with no value to each plain HTML element this component emits
        /// itself; child components such as Button and Icon do not receive it.
        /// </summary>
        private const string ScopeAttribute = "b-6noy0ghqri";

        /// <summary>
        /// Latest output per executable cell, keyed by cell index; a cell with no entry shows no
        /// output area and a disabled Clear button.
        /// </summary>
        private readonly Dictionary<int, NotebookOutput> _output = new();
        private readonly CancellationTokenSource _lifetime = new();
        private NotebookDocument _document;
        /// <summary>
        /// Key of the loaded document, "id:&lt;Id&gt;" or "name:&lt;Name&gt;", compared on each
        /// parameter change to avoid reloading and wiping outputs.
        /// </summary>
        private string _documentKey;
        /// <summary>
        /// True while a run or reset is in progress; it disables the action buttons and makes
        /// RunAsync, ExecuteAsync and ResetAsync return at once.
        /// </summary>
        private bool _running;
        private string _error;
        /// <summary>
        /// Non-null while the parameter modal is open; the modal's Visible parameter is bound to
        /// this.
        /// </summary>
        private NotebookCell _parameterCell;
        private Script _parameterScript;
        private JobContext _parameterContext;
        private string _parameterSet = "";
        private string _parameterError;
        /// <summary>
        /// Names of parameters whose defaults the server marks as deferred for the currently loaded
        /// parameter set; replaced on each load and cleared when the modal closes.
        /// </summary>
        private HashSet<string> _deferredDefaults = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names whose values are left out of the run request so the script's own default applies;
        /// passed to ScriptParameters, which receives this same instance on every render.
        /// </summary>
        private readonly HashSet<string> _useScriptDefaults = new(StringComparer.OrdinalIgnoreCase);
        private Form<JobContext> _parameterForm;

        [Inject] private IJSRuntime JsRuntime { get; set; }
        [Inject] private IStringLocalizer<Resources> Loc { get; set; }
        [Inject] private AuthenticationStateProvider Authentication { get; set; }
        [Inject] private NotebookAdministration Notebooks { get; set; }

        [Parameter]
        public string Name { get; set; }

        [Parameter]
        public string Id { get; set; }

        [Parameter]
        public NotebookDocument PreviewDocument { get; set; }

        private bool IsPreview => PreviewDocument != null;

        /// <summary>
        /// Sequence numbers passed to the builder are fixed per call site, so the diffing stays
        /// stable across renders even though cells repeat inside the loop.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (_error != null)
            {
                builder.OpenComponent<Alert>(0);
                builder.AddComponentParameter(1, "Type", (AlertType?)AlertType.Error);
                builder.AddComponentParameter(2, "Message", _error);
                builder.AddComponentParameter(3, "ShowIcon", true);
                builder.CloseComponent();
            }

            if (_document != null)
            {
                // PageTitle and the reset button are left out in preview, so a preview does not
                // change the browser title.
                if (!IsPreview)
                {
                    builder.OpenComponent<PageTitle>(4);
                    builder.AddAttribute(5, "ChildContent", (RenderFragment)(title => title.AddContent(6, _document.Name)));
                    builder.CloseComponent();
                }

                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "notebook-document");
                builder.AddAttribute(9, ScopeAttribute);
                builder.OpenElement(10, "h1");
                builder.AddAttribute(11, ScopeAttribute);
                builder.AddContent(12, _document.Name);
                builder.CloseElement();
                builder.AddMarkupContent(13, "\r\n        ");
                builder.OpenElement(14, "p");
                builder.AddAttribute(15, ScopeAttribute);
                builder.AddContent(16, _document.Description);
                builder.CloseElement();

                if (!IsPreview)
                {
                    builder.OpenComponent<Button>(17);
                    builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAsync));
                    builder.AddComponentParameter(19, "Disabled", _running);
                    builder.AddComponentParameter(20, "Icon", IconType.Outline.Reload);
                    builder.AddAttribute(21, "ChildContent", (RenderFragment)(content => content.AddContent(22, (string)Loc["NotebookResetSession"])));
                    builder.CloseComponent();
                }

                foreach (var cell in _document.Cells)
                {
                    // Non-executable cells carry pre-rendered HTML, inserted as raw markup with no
                    // action buttons.
                    if (!cell.Executable)
                    {
                        builder.OpenElement(80, "div");
                        builder.AddAttribute(81, "class", "notebook-markdown");
                        builder.AddAttribute(82, ScopeAttribute);
                        builder.AddContent(83, (MarkupString)cell.Html);
                        builder.CloseElement();
                        continue;
                    }

                    builder.OpenElement(23, "section");
                    builder.AddAttribute(24, "class", "notebook-cell");
                    builder.AddAttribute(25, ScopeAttribute);
                    // Keying each section by cell index lets the diff match sections to cells
                    // rather than by position.
                    builder.SetKey(cell.Index);

                    builder.OpenElement(26, "div");
                    builder.AddAttribute(27, "class", "notebook-cell-actions");
                    builder.AddAttribute(28, ScopeAttribute);

                    builder.OpenComponent<Button>(29);
                    builder.AddComponentParameter(30, "Type", (ButtonType?)ButtonType.Primary);
                    builder.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunAsync(cell)));
                    builder.AddComponentParameter(32, "Disabled", _running || IsPreview);
                    builder.AddComponentParameter(33, "Icon", IconType.Outline.PlayCircle);
                    builder.AddAttribute(34, "ChildContent", (RenderFragment)(content => content.AddContent(35, (string)Loc["Run"])));
                    builder.CloseComponent();
                    builder.AddMarkupContent(36, "\r\n                        ");

                    builder.OpenElement(37, "button");
                    builder.AddAttribute(38, "type", "button");
                    builder.AddAttribute(39, "class", "ant-btn ant-btn-default ant-btn-icon-only");
                    builder.AddAttribute(40, "title", (string)Loc["Copy"]);
                    builder.AddAttribute(41, "aria-label", (string)Loc["Copy"]);
                    builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyAsync(cell)));
                    builder.AddAttribute(43, ScopeAttribute);
                    builder.OpenComponent<Icon>(44);
                    builder.AddComponentParameter(45, "Type", IconType.Outline.Copy);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(46, "\r\n                        ");

                    builder.OpenElement(47, "button");
                    builder.AddAttribute(48, "type", "button");
                    builder.AddAttribute(49, "class", "ant-btn ant-btn-default ant-btn-icon-only");
                    builder.AddAttribute(50, "title", (string)Loc["Clear"]);
                    builder.AddAttribute(51, "aria-label", (string)Loc["Clear"]);
                    // The Clear button is disabled when the cell has no stored output.
                    builder.AddAttribute(52, "disabled", !_output.ContainsKey(cell.Index));
                    builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClearOutput(cell)));
                    builder.AddAttribute(54, ScopeAttribute);
                    builder.OpenComponent<Icon>(55);
                    builder.AddComponentParameter(56, "Type", IconType.Outline.Clear);
                    builder.CloseComponent();
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.AddMarkupContent(57, "\r\n                    ");

                    builder.OpenElement(58, "pre");
                    builder.AddAttribute(59, ScopeAttribute);
                    builder.OpenElement(60, "code");
                    builder.AddAttribute(61, "class", "language-powershell");
                    builder.AddAttribute(62, ScopeAttribute);
                    builder.AddContent(63, cell.Code);
                    builder.CloseElement();
                    builder.CloseElement();

                    if (_output.TryGetValue(cell.Index, out var output))
                    {
                        // With no errors the class ends in a trailing space, e.g. "notebook-output
                        // ", which has no effect on styling.
                        var outputClass = "notebook-output " + (output.HadErrors ? "notebook-output-error" : "");
                        // Output with no blocks falls back to its plain Text in one preformatted
                        // element; otherwise each block is rendered in order.
                        if (output.Blocks.Count == 0)
                        {
                            builder.OpenElement(64, "pre");
                            builder.AddAttribute(65, "class", outputClass);
                            builder.AddAttribute(66, "role", "status");
                            builder.AddAttribute(67, ScopeAttribute);
                            builder.AddContent(68, output.Text);
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.OpenElement(69, "div");
                            builder.AddAttribute(70, "class", outputClass);
                            builder.AddAttribute(71, "role", "status");
                            builder.AddAttribute(72, ScopeAttribute);
                            foreach (var block in output.Blocks)
                            {
                                if (block.IsMarkdown)
                                {
                                    builder.OpenElement(73, "div");
                                    builder.AddAttribute(74, "class", "notebook-output-markdown");
                                    builder.AddAttribute(75, ScopeAttribute);
                                    // Markdown blocks go through SafeAgentMarkdownRenderer.Render
                                    // and the result is inserted as raw markup; other blocks are
                                    // shown as preformatted text.
                                    builder.AddContent(76, (MarkupString)SafeAgentMarkdownRenderer.Render(block.Text));
                                    builder.CloseElement();
                                }
                                else
                                {
                                    builder.OpenElement(77, "pre");
                                    builder.AddAttribute(78, ScopeAttribute);
                                    builder.AddContent(79, block.Text);
                                    builder.CloseElement();
                                }
                            }
                            builder.CloseElement();
                        }
                    }

                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.OpenComponent<Modal>(84);
            builder.AddComponentParameter(85, "Title", (string)Loc["RunScript"]);
            // The modal shows whenever a parameter cell is selected, even before its options have
            // loaded; the form inside waits for the script and context.
            builder.AddComponentParameter(86, "Visible", _parameterCell != null);
            builder.AddComponentParameter(87, "OnCancel", EventCallback.Factory.Create<MouseEventArgs>(this, CloseParameters));
            builder.AddComponentParameter(88, "Footer", null);
            builder.AddComponentParameter(89, "Width", (OneOf<string, double>)900d);
            builder.AddAttribute(90, "ChildContent", (RenderFragment)(content =>
            {
                if (_parameterError != null)
                {
                    content.OpenComponent<Alert>(91);
                    content.AddComponentParameter(92, "Type", (AlertType?)AlertType.Error);
                    content.AddComponentParameter(93, "Message", _parameterError);
                    content.AddComponentParameter(94, "ShowIcon", true);
                    content.CloseComponent();
                }

                // Until LoadParametersAsync has set both the script and the context, only a
                // possible error is shown, so a failed options call leaves an error with no form.
                if (_parameterScript == null || _parameterContext == null)
                {
                    return;
                }

                content.OpenComponent<Form<JobContext>>(95);
                content.AddComponentParameter(96, "Model", _parameterContext);
                content.AddComponentParameter(97, "LabelCol", new ColLayoutParam { Span = 6 });
                content.AddComponentParameter(98, "WrapperCol", new ColLayoutParam { Span = 18 });
                content.AddAttribute(99, "ChildContent", (RenderFragment<JobContext>)(context => form =>
                {
                    // A disabled submit button placed first in the form makes it the default
                    // button, so pressing Enter in a field does not submit under HTML implicit
                    // submission; runs start only from the Run button click.
                    form.AddMarkupContent(100, "<button type=\"submit\" disabled hidden " + ScopeAttribute + "></button>\r\n                ");
                    form.OpenComponent<Shared.ScriptParameters>(101);
                    form.AddComponentParameter(102, "Script", _parameterScript);
                    form.AddComponentParameter(103, "JobContext", _parameterContext);
                    form.AddComponentParameter(104, "ParameterSet", _parameterSet);
                    form.AddComponentParameter(105, "OnParameterSetChanged", EventCallback.Factory.Create<string>(this, ChangeParameterSetAsync));
                    // Only static parameter input is requested, and both default sets are handed
                    // over so the child can show and change which deferred parameters use the
                    // script default.
                    form.AddComponentParameter(106, "StaticParametersOnly", true);
                    form.AddComponentParameter(107, "DeferredDefaults", _deferredDefaults);
                    form.AddComponentParameter(108, "UseScriptDefaults", _useScriptDefaults);
                    form.CloseComponent();
                    form.AddMarkupContent(109, "\r\n                ");
                    form.OpenComponent<FormItem>(110);
                    form.AddComponentParameter(111, "WrapperColOffset", (OneOf<string, int>)6);
                    form.AddAttribute(112, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<Button>(113);
                        item.AddComponentParameter(114, "Type", (ButtonType?)ButtonType.Primary);
                        item.AddComponentParameter(115, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunWithParametersAsync));
                        item.AddComponentParameter(116, "Loading", _running);
                        item.AddAttribute(117, "ChildContent", (RenderFragment)(label => label.AddContent(118, (string)Loc["Run"])));
                        item.CloseComponent();
                    }));
                    form.CloseComponent();
                }));
                // The captured form reference is what ChangeParameterSetAsync and
                // RunWithParametersAsync use to reset and trigger validation.
                content.AddComponentReferenceCapture(119, value => _parameterForm = (Form<JobContext>)value);
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Parameter changes either adopt the preview document, clearing output, or load the
        /// document named by Id, or by Name when Id is null.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            try
            {
                // A preview document is taken again on every parameter update, and outputs are
                // cleared each time, even if the same instance is passed.
                if (PreviewDocument != null)
                {
                    _document = PreviewDocument;
                    _output.Clear();
                    _error = null;
                    return;
                }

                // Id wins over Name; for example Id "7" gives key "id:7", and Name "Setup" with no
                // Id gives "name:Setup".
                var documentKey = Id != null ? "id:" + Id : "name:" + Name;
                // Same key with a document already loaded means nothing changed, so outputs from
                // earlier runs are kept.
                if (_document != null && _documentKey == documentKey)
                {
                    return;
                }

                var state = await Authentication.GetAuthenticationStateAsync();
                _document = Id != null
                    ? await Notebooks.GetDocumentAsync(state.User, Id, _lifetime.Token)
                    : await Notebooks.GetDocumentByNameAsync(state.User, Name ?? "", _lifetime.Token);
                // The key is stored only after a successful load, so a failed load leaves the old
                // document shown and the next parameter update retries.
                _documentKey = documentKey;
                _output.Clear();
                _error = null;
            }
            catch (RpcException exception)
            {
                // The RPC status detail text is used as the localization key for the alert
                // message.
                _error = Loc[exception.Status.Detail];
            }
        }

        /// <summary>
        /// Calls the page's JavaScript function copyToClipboard with the cell's source code.
        /// </summary>
        private Task CopyAsync(NotebookCell cell) => JsRuntime.InvokeVoidAsync("copyToClipboard", cell.Code).AsTask();

        /// <summary>
        /// Cells without a parameter block run at once; otherwise the modal opens and parameters
        /// load for the default set, requested as an empty set name.
        /// </summary>
        private async Task RunAsync(NotebookCell cell)
        {
            if (IsPreview || _document == null || _running)
            {
                return;
            }

            if (!cell.HasParameterBlock)
            {
                // Output is stored under the cell's own index, replacing any earlier output for
                // that cell.
                await ExecuteAsync(new NotebookRequest { Cell = cell.Index }, output => _output[cell.Index] = output);
                return;
            }

            // Setting the cell first makes the modal visible, so an options failure can be shown
            // inside it via _parameterError.
            _parameterCell = cell;
            _parameterError = null;
            try
            {
                await LoadParametersAsync("");
            }
            catch (RpcException exception)
            {
                _parameterError = Loc[exception.Status.Detail];
            }
        }

        /// <summary>
        /// Fetches run options for the current document revision, cell and parameter set, then
        /// rebuilds the script description and form model the modal renders; RPC errors propagate
        /// to the caller.
        /// </summary>
        private async Task LoadParametersAsync(string set)
        {
            if (_document == null || _parameterCell == null)
            {
                return;
            }

            var options = await Notebooks.GetRunOptionsAsync(
                (await Authentication.GetAuthenticationStateAsync()).User,
                new NotebookRequest { Id = _document.Id, Revision = _document.Revision, Cell = _parameterCell.Index, ParameterSet = set },
                _lifetime.Token);
            // Values already in the form are kept, so switching parameter set preserves entries
            // for parameters the new set shares.
            var previous = _parameterContext?.JobParameters ?? new List<JobParameter>();
            var deferred = options.Parameters
                .Where(parameter => parameter.HasDeferredDefault)
                .Select(parameter => parameter.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Names no longer deferred are dropped, and names newly deferred are added, while
            // names deferred before and now keep the user's choice. Example: old deferred {A,B},
            // use-defaults {A}; new deferred {B,C} gives use-defaults {C}, with B left as the user
            // set it.
            _useScriptDefaults.RemoveWhere(name => !deferred.Contains(name));
            foreach (var name in deferred.Where(name => !_deferredDefaults.Contains(name)))
            {
                _useScriptDefaults.Add(name);
            }
            _deferredDefaults = deferred;
            // The server's chosen set is adopted, which resolves the empty name passed on first
            // open.
            _parameterSet = options.ParameterSet;
            _parameterScript = new Script
            {
                Name = _document.Name,
                ParameterSets = options.ParameterSets.ToList(),
                DefaultParameterSet = options.DefaultParameterSet,
                ScriptParameters = options.Parameters.Select(parameter => new ScriptParameter
                {
                    Name = parameter.Name,
                    DisplayName = parameter.DisplayName,
                    Type = parameter.Type,
                    DisplayType = Enum.Parse<ParameterType>(parameter.DisplayType),
                    Required = parameter.Mandatory,
                    HelpText = parameter.Help,
                    ValidValues = parameter.ValidValues.ToArray(),
                    ParameterSet = options.ParameterSet,
                    ResolvedDefaultValue = parameter.ResolvedDefaultValue.Length == 0 ? null : parameter.ResolvedDefaultValue
                }).ToList()
            };
            // Each parameter reuses the earlier JobParameter with the same name, compared
            // case-insensitively, or else starts from the resolved default.
            _parameterContext = new JobContext
            {
                JobParameters = _parameterScript.ScriptParameters.Select(parameter =>
                {
                    var value = previous.FirstOrDefault(value => string.Equals(value.Name, parameter.Name, StringComparison.OrdinalIgnoreCase)) ?? new JobParameter
                    {
                        Name = parameter.Name,
                        DisplayName = parameter.DisplayName,
                        Type = parameter.Type,
                        DisplayType = parameter.DisplayType,
                        Value = parameter.ResolvedDefaultValue,
                        ValidValues = parameter.ValidValues,
                        IsVariable = parameter.DisplayType == ParameterType.Variable
                    };
                    return value;
                }).ToList()
            };
        }

        /// <summary>
        /// Reloads options for the chosen set and clears validation messages left from the previous
        /// set's fields; errors stay inside the modal.
        /// </summary>
        private async Task ChangeParameterSetAsync(string set)
        {
            _parameterError = null;
            try
            {
                await LoadParametersAsync(set);
                _parameterForm?.ValidationReset();
            }
            catch (RpcException exception)
            {
                _parameterError = Loc[exception.Status.Detail];
            }
        }

        /// <summary>
        /// Checks required parameters, validates the form, then runs the cell with the entered
        /// values; errors and the required-parameter message stay in the modal.
        /// </summary>
        private async Task RunWithParametersAsync()
        {
            if (_parameterCell == null || _parameterContext == null || _parameterScript == null || _running)
            {
                return;
            }

            // A required parameter counts as missing when it has no form entry with the exact same
            // name, its editable text is blank, or it is a string array with no items.
            var missingRequired = _parameterScript.ScriptParameters.Where(parameter => parameter.Required).Any(definition =>
            {
                var parameter = _parameterContext.JobParameters.FirstOrDefault(parameter => parameter.Name == definition.Name);
                return parameter is null || string.IsNullOrWhiteSpace(NotebookAdministration.EditableParameter(parameter)) ||
                    (parameter.DisplayType == ParameterType.StringArray && (parameter.StringArrayValue?.Any() != true));
            });
            if (missingRequired)
            {
                _parameterError = Loc["Notebook.RequiredParameter"];
                // Validation is still run so the form marks the offending fields next to the
                // summary message.
                _parameterForm?.Validate();
                return;
            }

            // A missing form reference counts as invalid, so nothing runs before the form has
            // rendered.
            if (_parameterForm?.Validate() != true)
            {
                return;
            }

            _parameterError = null;
            // The cell index is copied before the await because CloseParameters clears
            // _parameterCell.
            var cell = _parameterCell.Index;
            var parameters = new NotebookRequest { Cell = cell, ParameterSet = _parameterSet };
            // Parameters listed in _useScriptDefaults are left out, so the script's own default
            // applies to them.
            parameters.Parameters.Add(_parameterContext.JobParameters.Where(parameter => !_useScriptDefaults.Contains(parameter.Name ?? "")).Select(parameter => new JobRunParameterValue
            {
                Name = parameter.Name ?? "",
                Value = NotebookAdministration.EditableParameter(parameter),
                IsVariable = parameter.IsVariable,
                Variable = parameter.IsVariable ? parameter.StringValue ?? "" : ""
            }));
            await ExecuteAsync(parameters, output =>
            {
                _output[cell] = output;
                // The modal closes only on success; on failure ExecuteAsync leaves it open with
                // the error in _parameterError.
                CloseParameters();
            }, true);
        }

        /// <summary>
        /// Closes the modal and discards its state; clearing both default sets makes every deferred
        /// parameter use the script default again on the next open.
        /// </summary>
        private void CloseParameters()
        {
            _parameterCell = null;
            _parameterScript = null;
            _parameterContext = null;
            _parameterError = null;
            _deferredDefaults.Clear();
            _useScriptDefaults.Clear();
        }

        private void ClearOutput(NotebookCell cell) => _output.Remove(cell.Index);

        /// <summary>
        /// Stamps the current document id and revision onto the request, so callers set only cell,
        /// set and parameters; accept runs only on success, and the form flag sends errors to the
        /// modal instead of the page alert.
        /// </summary>
        private async Task ExecuteAsync(NotebookRequest request, Action<NotebookOutput> accept, bool form = false)
        {
            if (IsPreview || _document == null || _running)
            {
                return;
            }

            // The flag is set before the first await, so a second click during the call is
            // rejected by the guard.
            _running = true;
            _error = null;
            try
            {
                request.Id = _document.Id;
                request.Revision = _document.Revision;
                var output = await Notebooks.ExecuteAsync(
                    (await Authentication.GetAuthenticationStateAsync()).User, request, _lifetime.Token);
                accept(output);
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
            }
            catch (RpcException exception)
            {
                if (form)
                {
                    _parameterError = Loc[exception.Status.Detail];
                }
                else
                {
                    _error = Loc[exception.Status.Detail];
                }
            }
            catch (InvalidOperationException exception)
            {
                if (form)
                {
                    _parameterError = Loc[exception.Message];
                }
                else
                {
                    _error = Loc[exception.Message];
                }
            }
            finally
            {
                // Reset in finally so the buttons come back after success or any failure.
                _running = false;
            }
        }

        /// <summary>
        /// Asks the server to reset the notebook session for this document and, on success, clears
        /// all stored outputs.
        /// </summary>
        private async Task ResetAsync()
        {
            if (IsPreview || _running || _document == null)
            {
                return;
            }

            _running = true;
            try
            {
                await Notebooks.ResetAsync((await Authentication.GetAuthenticationStateAsync()).User, _document.Id, _lifetime.Token);
                _output.Clear();
                _error = null;
            }
            catch (RpcException exception)
            {
                _error = Loc[exception.Status.Detail];
            }
            finally
            {
                _running = false;
            }
        }

        /// <summary>
        /// Cancelling the shared token ends pending load, run and reset calls that were passed it.
        /// </summary>
        public void Dispose() => _lifetime.Cancel();
    }
}
