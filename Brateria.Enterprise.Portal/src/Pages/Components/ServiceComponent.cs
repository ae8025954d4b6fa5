/*
 * Renders the view and edit form for one service as a hand-built Blazor render tree. The display
 * name is always shown, while the project, polling interval, weekday toggles, time window, account
 * selects and balance checkbox appear only for process services. In edit mode the interval and
 * both times are kept in local nullable fields so a cleared input can be tracked. Values are
 * copied into Service whenever they exist, and ValidateInput then sets Service.HasInvalidInput and
 * reports it through InvalidChanged. OnParametersSet seeds those fields only when a different
 * Service object arrives. Other inputs write straight into Service from their callbacks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

using Brateria.Components.Components.EvviviaAlert;
using Brateria.Components.Components.EvviviaCheckbox;
using Brateria.Components.Components.EvviviaField;
using Brateria.Components.Components.EvviviaNumberInput;
using Brateria.Components.Components.EvviviaSelect;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Components.Components.EvviviaTimePicker;
using Brateria.Components.Components.EvviviaToggleButton;
using Brateria.Components.Models;
using Brateria.Components.Styles;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.Admin;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Portal.Shared.Components;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Brateria.Enterprise.Portal.Pages.Components
{
    [Authorize]
    public class ServiceComponent : ComponentBase
    {
        /// <summary>
        /// Position i names the toggle that reads and writes Service.PollingDays[i], so PollingDays
        /// needs at least seven entries in this Monday-first order.
        /// </summary>
        private static readonly string[] DayKeys = ["Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday"];

        /// <summary>
        /// Holds the Service reference that the local fields were last seeded from; it is compared
        /// by reference, not by value.
        /// </summary>
        private ServiceViewModel? _editor;
        /// <summary>
        /// These three fields can be null when the user clears an input, unlike the non-nullable
        /// values on Service, which keep their last good value.
        /// </summary>
        private int? _interval;
        private TimeOnly? _start;
        private TimeOnly? _end;
        /// <summary>
        /// Set through the number input's InvalidChanged callback when that input reports its text
        /// as invalid.
        /// </summary>
        private bool _invalidNumber;

        [Inject]
        private IStringLocalizer<AdminRoles> L { get; set; } = null!;

        [Parameter]
        public ServiceViewModel Service { get; set; } = null!;

        [Parameter]
        public List<ProjectComponent> ProjectsList { get; set; } = [];

        [Parameter]
        public bool IsEditing { get; set; } = false;

        // Is this service a process service? If it is not, don't show the configuration
        private bool IsProcessService => Service?.ServiceType == ServiceTypes.Process;

        /// <summary>
        /// Receives Service.HasInvalidInput after each interval, time or number-validity change
        /// made in edit mode.
        /// </summary>
        [Parameter]
        public EventCallback<bool> InvalidChanged { get; set; }

        protected override void OnParametersSet()
        {
            // Only reset the editor state when a different service instance is provided.
            // Re-fetching the same service after save/load must not reset local editing state.
            if (ReferenceEquals(_editor, Service))
            {
                return;
            }

            // Storing the reference first makes the next call with the same object return early.
            _editor = Service;
            _interval = Service.PollingInterval;
            // Only the time of day is kept, and the date part of PollingStartTime is dropped.
            _start = TimeOnly.FromDateTime(Service.PollingStartTime);
            _end = TimeOnly.FromDateTime(Service.PollingEndTime);
            _invalidNumber = false;
            // The flag is cleared without invoking InvalidChanged, so the parent hears about
            // validity only after the next edit.
            Service.HasInvalidInput = false;
        }

        private Task SetInterval(int? value)
        {
            _interval = value;
            // A cleared field leaves Service.PollingInterval at its previous value, and only
            // _interval becomes null, which ValidateInput then treats as invalid.
            if (value.HasValue)
            {
                Service.PollingInterval = value.Value;
            }

            return ValidateInput();
        }

        // Keep the parent ServiceViewModel in sync so validation reflects what the user sees
        private Task SetTime(TimeOnly? value, bool start)
        {
            if (start)
            {
                _start = value;
                if (value.HasValue)
                {
                    // The existing date is kept and only the time of day is replaced, so a start
                    // at 08:00 that is changed to 17:30:15 becomes 17:30:15 on the same day.
                    Service.PollingStartTime = Service.PollingStartTime.Date.Add(value.Value.ToTimeSpan());
                }
            }
            else
            {
                _end = value;
                if (value.HasValue)
                {
                    // Same date-preserving replacement as for the start time, applied to
                    // PollingEndTime.
                    Service.PollingEndTime = Service.PollingEndTime.Date.Add(value.Value.ToTimeSpan());
                }
            }

            return ValidateInput();
        }

        private Task SetInvalidNumber(bool value)
        {
            _invalidNumber = value;
            return ValidateInput();
        }

        // Validation only blocks saving for process services (interval, start and end times)
        private Task ValidateInput()
        {
            // For non-process services this is always false. For example, a process service with
            // interval 5, a start time and a cleared end time gives true.
            Service.HasInvalidInput = IsProcessService
                && (_invalidNumber || !_interval.HasValue || !_start.HasValue || !_end.HasValue);
            return InvalidChanged.InvokeAsync(Service.HasInvalidInput);
        }

        private bool GetChecked(List<string> list, string item)
        {
            return list.Contains(item);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The alert shows only in edit mode and reflects the flag from the last validation or
            // reset.
            if (IsEditing && Service.HasInvalidInput)
            {
                builder.OpenComponent<EvviviaAlert>(0);
                builder.AddComponentParameter(1, "Status", EvviviaStatus.Error);
                builder.AddComponentParameter(2, "Text", "Vul een geldig interval en beide tijdstippen in.");
                builder.CloseComponent();
            }

            // Each call site uses a fixed sequence number, and conditional blocks keep their own
            // numbers, so Blazor's diff can match frames between renders.
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "service-content");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "column");
            AddField(builder, 7, "field", L["Display_Name"], BuildDisplayName);
            if (IsProcessService)
            {
                AddField(builder, 8, "field", L["Project"], BuildProjectSelect);
            }
            builder.CloseElement();

            if (IsProcessService)
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "column");
                AddField(builder, 11, "field", L["Polling_Interval"], BuildIntervalInput);
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "servicedaycontainer");
                // Each iteration opens a region with the same sequence, so the numbers 0 to 4
                // inside BuildDayToggle are scoped per toggle and do not clash.
                for (int i = 0; i < DayKeys.Length; i++)
                {
                    builder.OpenRegion(14);
                    BuildDayToggle(builder, i, L[DayKeys[i]]);
                    builder.CloseRegion();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "column");
                AddField(builder, 17, "field", L["From"], b => BuildTimePicker(b, true));
                AddField(builder, 18, "field", L["To"], b => BuildTimePicker(b, false));
                builder.CloseElement();

                // Account fields are left-aligned while editing and inline when only viewing.
                string accountFieldClass = IsEditing ? "field left-align-field" : "field inline-field";
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "column service-accounts");
                AddField(builder, 21, accountFieldClass, L["AssignedAccounts"],
                    b => BuildAccountSelect(b, Service.ActivatedAccounts, value => Service.ActivatedAccounts = value));
                AddField(builder, 22, accountFieldClass, L["PreferredAccounts"],
                    b => BuildAccountSelect(b, Service.PreferredAccounts, value => Service.PreferredAccounts = value));

                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "dossier-balance-option");
                builder.AddAttribute(25, "title", (string)L["Balance_Dossiers_Description"]);
                builder.OpenComponent<EvviviaCheckbox>(26);
                builder.AddComponentParameter(27, "Label", (string)L["Balance_Dossiers"]);
                builder.AddComponentParameter(28, "Value", Service.IsBalanceDossiers);
                // The checkbox writes back only in edit mode and is otherwise rendered disabled.
                if (IsEditing)
                {
                    builder.AddComponentParameter(29, "ValueChanged",
                        EventCallback.Factory.Create<bool>(this, value => Service.IsBalanceDossiers = value));
                }
                else
                {
                    builder.AddComponentParameter(30, "Disabled", true);
                }
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// The region gives the frames inside it their own numbering from 0, independent of the
        /// caller's sequence, and content becomes the field's ChildContent.
        /// </summary>
        private static void AddField(RenderTreeBuilder builder, int sequence, string cssClass, string label, RenderFragment content)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", cssClass);
            builder.OpenComponent<EvviviaField>(2);
            builder.AddComponentParameter(3, "Class", "portal-inline-field");
            builder.AddComponentParameter(4, "Label", label);
            builder.AddAttribute(5, "ChildContent", content);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }

        private void BuildDisplayName(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EvviviaTextInput>(0);
            if (!IsEditing)
            {
                builder.AddComponentParameter(1, "Disabled", true);
            }
            // Input mode writes DisplayName on every keystroke rather than on change.
            builder.AddComponentParameter(2, "UpdateOn", EvviviaUpdateOn.Input);
            builder.AddComponentParameter(3, "Value", Service.DisplayName);
            builder.AddComponentParameter(4, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => Service.DisplayName = value));
            builder.CloseComponent();
        }

        private void BuildProjectSelect(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EvviviaSelect<string>>(0);
            builder.AddComponentParameter(1, "Options",
                PortalOptions.From<ProjectComponent, string>(ProjectsList, item => item.Name, item => item.Name));
            // Disabled is set only in view mode, and even then it follows Service.IsEditing, so a
            // service flagged as editing stays selectable.
            if (!IsEditing)
            {
                builder.AddComponentParameter(2, "Disabled", !Service.IsEditing);
            }
            builder.AddComponentParameter(3, "Placeholder",
                (string)(ProjectsList.Any() ? L["PlaceHolder_Select_Project"] : L["No_Available_Projects"]));
            builder.AddComponentParameter(4, "Value", Service.ActivatedProjectId);
            builder.AddComponentParameter(5, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => Service.ActivatedProjectId = value));
            builder.CloseComponent();
        }

        private void BuildIntervalInput(RenderTreeBuilder builder)
        {
            // Edit mode binds the nullable local value and routes changes through SetInterval and
            // SetInvalidNumber for validation, while view mode binds Service.PollingInterval
            // directly without validation.
            if (IsEditing)
            {
                builder.OpenComponent<EvviviaNumberInput<int?>>(0);
                builder.AddComponentParameter(1, "Value", _interval);
                builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<int?>(this, SetInterval));
                builder.AddComponentParameter(3, "InvalidChanged", EventCallback.Factory.Create<bool>(this, SetInvalidNumber));
                builder.CloseComponent();
            }
            else
            {
                // Its separate sequence numbers make a mode switch replace the component, since
                // its type argument differs from the edit-mode input.
                builder.OpenComponent<EvviviaNumberInput<int>>(4);
                builder.AddComponentParameter(5, "Disabled", !Service.IsEditing);
                builder.AddComponentParameter(6, "Value", Service.PollingInterval);
                builder.AddComponentParameter(7, "ValueChanged",
                    EventCallback.Factory.Create<int>(this, value => Service.PollingInterval = value));
                builder.CloseComponent();
            }
        }

        private void BuildDayToggle(RenderTreeBuilder builder, int day, string label)
        {
            builder.OpenComponent<EvviviaToggleButton>(0);
            if (!IsEditing)
            {
                builder.AddComponentParameter(1, "Disabled", !Service.IsEditing);
            }
            // The day index is captured per call, so each toggle's callback writes only its own
            // entry.
            builder.AddComponentParameter(2, "Selected", Service.PollingDays[day]);
            builder.AddComponentParameter(3, "SelectedChanged",
                EventCallback.Factory.Create<bool>(this, value => Service.PollingDays[day] = value));
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(b => b.AddContent(0, label)));
            builder.CloseComponent();
        }

        private void BuildTimePicker(RenderTreeBuilder builder, bool start)
        {
            builder.OpenComponent<EvviviaTimePicker>(0);
            if (IsEditing)
            {
                // Reading the local fields lets a cleared picker stay empty instead of snapping
                // back to the value on Service.
                builder.AddComponentParameter(1, "Value", start ? _start : _end);
                builder.AddComponentParameter(2, "ValueChanged",
                    EventCallback.Factory.Create<TimeOnly?>(this, value => SetTime(value, start)));
                builder.AddComponentParameter(3, "Seconds", true);
            }
            else
            {
                DateTime current = start ? Service.PollingStartTime : Service.PollingEndTime;
                builder.AddComponentParameter(4, "Value", (TimeOnly?)TimeOnly.FromDateTime(current));
                builder.AddComponentParameter(5, "ValueChanged",
                    EventCallback.Factory.Create<TimeOnly?>(this, value =>
                    {
                        // In view mode a cleared picker is ignored and Service stays unchanged,
                        // and no validation runs on this path.
                        if (!value.HasValue)
                        {
                            return;
                        }

                        if (start)
                        {
                            Service.PollingStartTime = Service.PollingStartTime.Date.Add(value.Value.ToTimeSpan());
                        }
                        else
                        {
                            Service.PollingEndTime = Service.PollingEndTime.Date.Add(value.Value.ToTimeSpan());
                        }
                    }));
                builder.AddComponentParameter(6, "Seconds", true);
                builder.AddComponentParameter(7, "Disabled", !Service.IsEditing);
            }
            builder.CloseComponent();
        }

        private void BuildAccountSelect(RenderTreeBuilder builder, List<string> selected, Action<List<string>> setSelected)
        {
            builder.OpenComponent<PortalMultiSelect<string>>(0);
            if (!IsEditing)
            {
                builder.AddComponentParameter(1, "Disabled", true);
            }
            builder.AddComponentParameter(2, "Placeholder", (string)L["PlaceHolder_Select_Accounts"]);
            // Both account selects offer the same options from Service.AccountsStringList, and
            // only the selected list and setter differ.
            builder.AddComponentParameter(3, "Options", PortalOptions.From<string>(Service.AccountsStringList));
            builder.AddComponentParameter(4, "Values", selected);
            builder.AddComponentParameter(5, "ValuesChanged", EventCallback.Factory.Create<List<string>>(this, setSelected));
            builder.CloseComponent();
        }
    }
}
