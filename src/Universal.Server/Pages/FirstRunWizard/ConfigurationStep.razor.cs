/*
 * Renders a first-run wizard step where the user chooses whether configuration persists to a
 * repository or to a database, and applies that choice on submit. OnInitialized sets three state
 * fields from the policy's current mode and the stored system setting. The render tree reads those
 * fields to show either a fixed notice or a radio group plus a restart warning. Submit compares
 * the radio selection with the stored preference and asks the policy to switch only when they
 * differ.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using Universal.Server.Translations;

namespace Universal.Server.Pages.FirstRunWizard;

public class ConfigurationStep : ComponentBase
{
    /// <summary>
    /// These strings serve both as the radio values and as the state values, and are compared with
    /// ordinal ==.
    /// </summary>
    private const string Repository = "Repository";
    private const string Database = "Database";

    [Inject] IStringLocalizer<Resources> Loc { get; set; }
    [Inject] IDatabase DataStore { get; set; }
    [Inject] IConfigurationPersistencePolicy Policy { get; set; }

    /// <summary>
    /// _current is the mode in effect, _pending is the stored or last applied preference, and _mode
    /// is the live radio selection.
    /// </summary>
    private string _current = Repository;
    private string _pending = Repository;
    private string _mode = Repository;

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor can diff each render against the last;
    /// branches keep distinct numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Space>(0);
        builder.AddComponentParameter(1, "Direction", SpaceDirection.Vertical);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(space =>
        {
            space.OpenComponent<SpaceItem>(3);
            space.AddAttribute(4, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<Text>(5);
                item.AddAttribute(6, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(7, Loc["ConfigurationPersistenceDescription"].Value);
                }));
                item.CloseComponent();
            }));
            space.CloseComponent();

            // In database mode only the description and this notice render; the return exits the
            // lambda, so no radio group or warning appears.
            if (_current == Database)
            {
                space.OpenComponent<SpaceItem>(8);
                space.AddAttribute(9, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<Text>(10);
                    item.AddAttribute(11, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(12, Loc["ConfigurationPersistenceAlreadyDatabase"].Value);
                    }));
                    item.CloseComponent();
                }));
                space.CloseComponent();
                return;
            }

            space.OpenComponent<SpaceItem>(13);
            space.AddAttribute(14, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<RadioGroup<string>>(15);
                item.AddComponentParameter(16, "Value", _mode);
                // Assigning _mode through an EventCallback bound to this component re-renders it,
                // so the warning below follows the selection.
                item.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _mode = value));
                item.AddComponentParameter(18, "ValueExpression", (Expression<Func<string>>)(() => _mode));
                item.AddAttribute(19, "ChildContent", (RenderFragment)(group =>
                {
                    group.OpenComponent<Radio<string>>(20);
                    group.AddComponentParameter(21, "RadioButton", false);
                    group.AddComponentParameter(22, "Value", Repository);
                    group.AddComponentParameter(23, "Style", "display: block; margin-bottom: 8px;");
                    group.AddAttribute(24, "ChildContent", (RenderFragment)(radio =>
                    {
                        radio.AddContent(25, Loc["ConfigurationPersistenceRepository"].Value);
                    }));
                    group.CloseComponent();

                    // Whitespace markup between the two radios.
                    group.AddMarkupContent(26, "\r\n                ");

                    group.OpenComponent<Radio<string>>(27);
                    group.AddComponentParameter(28, "RadioButton", false);
                    group.AddComponentParameter(29, "Value", Database);
                    group.AddComponentParameter(30, "Style", "display: block;");
                    group.AddAttribute(31, "ChildContent", (RenderFragment)(radio =>
                    {
                        radio.AddContent(32, Loc["ConfigurationPersistenceDatabase"].Value);
                    }));
                    group.CloseComponent();
                }));
                item.CloseComponent();
            }));
            space.CloseComponent();

            // The warning appears whenever Database is selected, even when that is already the
            // stored preference.
            if (_mode == Database)
            {
                space.OpenComponent<SpaceItem>(33);
                space.AddAttribute(34, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<Alert>(35);
                    item.AddComponentParameter(36, "Type", (AlertType?)AlertType.Warning);
                    item.AddComponentParameter(37, "Message", Loc["ConfigurationPersistenceRestart"].Value);
                    item.AddComponentParameter(38, "ShowIcon", (bool?)true);
                    item.CloseComponent();
                }));
                space.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        _current = Policy.IsDatabaseMode ? Database : Repository;
        // Seed from system settings so the wizard opens pre-filled with the
        // current preference instead of always defaulting to Repository.
        var stored = DataStore.GetTable<SystemSettings>().FirstOrDefault()?.ConfigurationPersistence;
        // A blank stored value falls back to the current mode. Otherwise only a case-insensitive
        // "database" maps to Database; any other text, such as "repo", maps to Repository.
        _pending = string.IsNullOrWhiteSpace(stored)
            ? _current
            : (stored.Equals(Database, StringComparison.OrdinalIgnoreCase) ? Database : Repository);
        // In database mode the selection is pinned to Database regardless of the stored
        // preference.
        _mode = _current == Database ? _current : _pending;
    }

    public async Task<bool> Submit()
    {
        // Every path returns true. No change is made when already in database mode or when the
        // selection equals the stored preference. For example, with _current and _pending both
        // Repository and _mode Database, the call below runs.
        if (_current != Repository || _mode == _pending) return true;

        await Policy.SetModeAsync(_mode == Database, false);
        // Recording the applied selection makes a repeated Submit return at the guard instead of
        // calling the policy again.
        _pending = _mode;
        return true;
    }
}
