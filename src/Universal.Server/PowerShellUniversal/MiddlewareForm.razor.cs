/*
 * Builds the create and edit modal for a PowerShell middleware record by wrapping a
 * ResourcePropertyModal and supplying its form fields. The form binds to a working item. That item
 * is the Clone() of the Middleware parameter in edit mode, and otherwise a new record holding the
 * HTTP script template. It is rebuilt whenever the modal opens or a save finishes. Changing the
 * type swaps in the other script template, but only while the script is blank or still one of the
 * two templates. Script validation checks the chosen type against the script, and Open lets a
 * parent show the modal after the reference to it has been captured.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using PowerShellUniversal.Authentication;
using Universal.Server.Translations;

namespace PowerShellUniversal;

public class MiddlewareForm : ComponentBase
{
    /// <summary>
    /// TypeChanged compares scripts against these two exact strings, so changing either one changes
    /// which scripts count as untouched templates.
    /// </summary>
    private const string HttpScript = "param($HttpContext)\n\n$true";
    private const string OperationScript = "param($Context, $Next)\n\n& $Next";

    private ResourcePropertyModal<PowerShellMiddleware> _modal = null!;
    private PowerShellMiddleware _item = null!;
    /// <summary>
    /// The rule arrays are kept in fields so that each render passes the same instances to
    /// FormItem.
    /// </summary>
    private readonly FormValidationRule[] _requiredRules = { new() { Required = true } };
    private readonly FormValidationRule[] _noRules = Array.Empty<FormValidationRule>();
    /// <summary>
    /// This is set in OnInitialized because its validator is the instance method ValidateScript,
    /// which a field initializer cannot reference.
    /// </summary>
    private FormValidationRule[] _scriptRules = null!;

    [Inject] private IStringLocalizer<Resources> Loc { get; set; } = null!;

    /// <summary>
    /// The middleware record to edit
    /// </summary>
    [Parameter]
    public PowerShellMiddleware? Middleware { get; set; }

    /// <summary>
    /// Edit an existing middleware record
    /// </summary>
    [Parameter]
    public bool Edit { get; set; }

    /// <summary>
    /// Show a wider edit trigger button
    /// </summary>
    [Parameter]
    public bool LargeEditButton { get; set; }

    /// <summary>
    /// Allow the list of middleware to hide the edit trigger buttons
    /// </summary>
    [Parameter]
    public bool HideTrigger { get; set; }

    /// <summary>
    /// Fires when the resource has been saved
    /// </summary>
    [Parameter]
    public EventCallback OnSaved { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ResourcePropertyModal<PowerShellMiddleware>>(0);
        builder.AddComponentParameter(1, "DisplayName", Loc["Middleware"].Value);
        builder.AddComponentParameter(2, "Item", _item);
        builder.AddComponentParameter(3, "Edit", Edit);
        builder.AddComponentParameter(4, "LargeEditButton", LargeEditButton);
        builder.AddComponentParameter(5, "OnSaved", EventCallback.Factory.Create<PowerShellMiddleware>(this, Saved));
        builder.AddComponentParameter(6, "OnOpening", EventCallback.Factory.Create(this, Opening));
        builder.AddComponentParameter(7, "CreateDefaultItem", new Func<PowerShellMiddleware>(CreateDefault));
        // The policy name is built from the "platform.middleware" permission and the Middleware
        // parameter, which is null when a new record is being created.
        builder.AddComponentParameter(8, "Permission", PermissionPolicy.GetPolicyName("platform.middleware", Middleware));
        builder.AddComponentParameter(9, "HideTrigger", HideTrigger);
        builder.AddAttribute(10, "FormTemplate", (RenderFragment<PowerShellMiddleware>)(context => form => BuildForm(form, context)));
        // This captures the modal so Open and TypeChanged can reach it. It stays null until the
        // first render has completed.
        builder.AddComponentReferenceCapture(11, value => _modal = (ResourcePropertyModal<PowerShellMiddleware>)value);
        builder.CloseComponent();
    }

    private void BuildForm(RenderTreeBuilder builder, PowerShellMiddleware context)
    {
        builder.OpenComponent<FormItem>(0);
        builder.AddComponentParameter(1, "Label", Loc["Name"].Value);
        builder.AddComponentParameter(2, "Help", Loc["MiddlewareNameHelp"].Value);
        builder.AddComponentParameter(3, "Rules", _requiredRules);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(input =>
        {
            input.OpenComponent<Input<string>>(5);
            // In edit mode the name is shown but locked, so an existing record keeps its name.
            input.AddComponentParameter(6, "Disabled", Edit);
            input.AddComponentParameter(7, "Value", context.Name);
            input.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, value => context.Name = value));
            input.AddComponentParameter(9, "ValueExpression", (Expression<Func<string>>)(() => context.Name));
            input.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<FormItem>(10);
        builder.AddComponentParameter(11, "Label", Loc["Type"].Value);
        builder.AddComponentParameter(12, "Help", Loc["MiddlewareTypeHelp"].Value);
        // In edit mode the script text area is not rendered, so the script rule is attached to the
        // Type field instead. A type change is still checked against the existing script there. On
        // create the rule sits on the script field below.
        builder.AddComponentParameter(13, "Rules", Edit ? _scriptRules : _noRules);
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(select =>
        {
            select.OpenComponent<EnumSelect<MiddlewareType>>(15);
            select.AddComponentParameter(16, "OnSelectedItemChanged", EventCallback.Factory.Create<MiddlewareType>(this, TypeChanged));
            select.AddComponentParameter(17, "Value", context.Type);
            select.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<MiddlewareType>(this, value => context.Type = value));
            select.AddComponentParameter(19, "ValueExpression", (Expression<Func<MiddlewareType>>)(() => context.Type));
            select.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<FormItem>(20);
        builder.AddComponentParameter(21, "Label", Loc["Order"].Value);
        builder.AddComponentParameter(22, "Help", Loc["MiddlewareOrderHelp"].Value);
        builder.AddAttribute(23, "ChildContent", (RenderFragment)(input =>
        {
            input.OpenComponent<InputNumber<int>>(24);
            input.AddComponentParameter(25, "Value", context.Order);
            input.AddComponentParameter(26, "ValueChanged", EventCallback.Factory.Create<int>(this, value => context.Order = value));
            input.AddComponentParameter(27, "ValueExpression", (Expression<Func<int>>)(() => context.Order));
            input.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<FormItem>(28);
        builder.AddComponentParameter(29, "Label", Loc["Timeout"].Value);
        builder.AddComponentParameter(30, "Help", Loc["MiddlewareTimeoutHelp"].Value);
        builder.AddAttribute(31, "ChildContent", (RenderFragment)(input =>
        {
            input.OpenComponent<InputNumber<int>>(32);
            // A minimum of 1 keeps the input from going below one.
            input.AddComponentParameter(33, "Min", 1);
            input.AddComponentParameter(34, "Value", context.Timeout);
            input.AddComponentParameter(35, "ValueChanged", EventCallback.Factory.Create<int>(this, value => context.Timeout = value));
            input.AddComponentParameter(36, "ValueExpression", (Expression<Func<int>>)(() => context.Timeout));
            input.CloseComponent();
        }));
        builder.CloseComponent();

        // The script can only be entered here when creating a record. In edit mode this field is
        // left out.
        if (!Edit)
        {
            builder.OpenComponent<FormItem>(37);
            builder.AddComponentParameter(38, "Label", Loc["ScriptBlock"].Value);
            builder.AddComponentParameter(39, "Rules", _scriptRules);
            builder.AddAttribute(40, "ChildContent", (RenderFragment)(text =>
            {
                text.OpenComponent<TextArea>(41);
                text.AddComponentParameter(42, "Rows", 8u);
                text.AddComponentParameter(43, "Style", "font-family: monospace");
                text.AddComponentParameter(44, "Value", context.ScriptBlock);
                text.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<string>(this, value => context.ScriptBlock = value));
                text.AddComponentParameter(46, "ValueExpression", (Expression<Func<string>>)(() => context.ScriptBlock));
                text.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }

    public Task Open()
    {
        // If the modal has not been captured yet, this returns a completed task, so calling Open
        // before the first render does nothing.
        return _modal?.ShowModal() ?? Task.CompletedTask;
    }

    protected override void OnInitialized()
    {
        _scriptRules = new[]
        {
            new FormValidationRule
            {
                Validator = ValidateScript
            }
        };
    }

    protected override void OnParametersSet()
    {
        // The working item is only built once here. Later parameter updates from the parent leave
        // it alone, so values the user has typed are not wiped. Opening and Saved are what rebuild
        // it.
        if (_item is null)
            _item = CreateWorkingItem();
    }

    private PowerShellMiddleware CreateDefault()
    {
        return new PowerShellMiddleware { ScriptBlock = HttpScript };
    }

    private PowerShellMiddleware CreateWorkingItem()
    {
        // When Edit is true but Middleware is null, this falls back to a new default record.
        return Edit && Middleware is not null ? Middleware.Clone() : CreateDefault();
    }

    private void Opening()
    {
        _item = CreateWorkingItem();
    }

    private void TypeChanged(MiddlewareType type)
    {
        // The modal's current Item is preferred because the form may be bound to it rather than to
        // _item. The code falls back to _item when the modal is not captured or has no item.
        var item = (_modal?.Item) ?? _item;
        // For example, switching from Http to another type while the script still equals
        // HttpScript replaces it with OperationScript. A script the user has changed is kept as it
        // is.
        if (string.IsNullOrWhiteSpace(item.ScriptBlock) ||
            item.ScriptBlock == HttpScript ||
            item.ScriptBlock == OperationScript)
        {
            // Any type other than Http gets the operation template.
            item.ScriptBlock = type == MiddlewareType.Http ? HttpScript : OperationScript;
        }
    }

    private ValidationResult? ValidateScript(FormValidationContext context)
    {
        // This validates the form's model when it is a PowerShellMiddleware, and otherwise uses
        // the working item.
        var item = (context.Model as PowerShellMiddleware ?? _item);
        var error = MiddlewareValidation.GetScriptError(item.Type, item.ScriptBlock);

        return error is null ? ValidationResult.Success : new ValidationResult(error);
    }

    private async Task Saved(PowerShellMiddleware middleware)
    {
        // The working item is reset so the next time the modal opens, it starts from the
        // Middleware parameter or a fresh default.
        _item = CreateWorkingItem();

        if (OnSaved.HasDelegate)
            await OnSaved.InvokeAsync();
    }
}
