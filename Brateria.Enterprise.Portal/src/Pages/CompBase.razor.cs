/*
 * Gives Blazor pages a shared base. The generic class shows localized success and error toasts,
 * turns a free-text query string into FilterCondition objects, and drives a grid's filter row from
 * up to six text boxes. The non-generic base holds the toast service, the cascaded main layout and
 * the Serilog wrappers, and its Dispose() runs the abstract Dispose(bool) that derived pages
 * chain. A page must set ColumnFilters and theFilterContext before the filter methods run, since
 * SetupFilterRule indexes the first and dereferences the second.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Portal.Shared;
using Brateria.Enterprise.Portal.Services;
using Serilog;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.Blazor.Components.Common;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;

namespace Brateria.Enterprise.Portal.Pages
{
    /// <summary>
    /// TLocalize selects the resource set behind Localize, so every message key and filter label a
    /// page passes is looked up in that component's strings.
    /// </summary>
    public class CompBase<TLocalize> : CompBase where TLocalize : BaseComponent
    {
        [Inject]
        internal IStringLocalizer<TLocalize> Localize { get; set; } = null!;

        [Inject]
        protected IConfiguration Configuration { get; set; } = null!;

        /// <summary>
        /// Looks up the message key, fills its {0}-style placeholders and shows the result as a
        /// success toast. For example, key "Message_Workflow_Updated" with parameters ["Sales"] and
        /// a localized text "Workflow {0} saved" gives "Workflow Sales saved". string.Format throws
        /// FormatException if the text refers to more placeholders than there are parameters.
        /// </summary>
        internal protected virtual void SendMessage(string message, string[]? parameters = null, string title = "")
        {
            // Dispose sets Localize to null, so a message sent after disposal is dropped silently
            // instead of throwing.
            if (Localize == null)
            {
                return;
            }

            string toastMessage = Localize[message];

            if (parameters != null)
            {
                toastMessage = string.Format(toastMessage, parameters);
            }

            string toastTitle = "";
            // A blank title stays empty rather than being looked up, so toasts without a heading
            // need no resource key.
            if (!string.IsNullOrWhiteSpace(title))
            {
                toastTitle = Localize[title];
            }

            Toaster.ShowSuccess(toastMessage, toastTitle);
        }

        /// <summary>
        /// The pages also pass the values of the message one by one.
        /// </summary>
        internal protected void SendMessage(string message, params object[] parameters)
            => SendMessage(message, parameters.Select(p => p?.ToString() ?? "").ToArray());

        /// <summary>
        /// Each argument becomes its ToString() text, with null becoming an empty string, before
        /// the string[] overload formats it.
        /// </summary>
        internal protected void SendError(string message, params object[] parameters)
            => SendError(message, parameters.Select(p => p?.ToString() ?? "").ToArray());

        /// <summary>
        /// Same flow as SendMessage but ends in an error toast; the same null check makes it do
        /// nothing after disposal.
        /// </summary>
        internal protected virtual void SendError(string message, string[]? parameters = null, string title = "")
        {
            if (Localize == null)
            {
                return;
            }

            string toastMessage = Localize[message];

            if (parameters != null)
            {
                toastMessage = string.Format(toastMessage, parameters);
            }

            string toastTitle = "";
            if (!string.IsNullOrWhiteSpace(title))
            {
                toastTitle = Localize[title];
            }

            Toaster.ShowError(toastMessage, toastTitle);
        }


        /// <summary>
        /// Parses a query such as "order=desc&amp;user=smith&amp;invoice" into conditions. The text
        /// is lowercased, stripped of every character outside letters, digits, space, =, &amp;, !,
        /// ., @, the listed accented letters and hyphen, then split on &amp;. Traced: "user=smith"
        /// gives User Equal "smith", "invoice" gives All None "invoice", and "user!smith" gives
        /// User NotEqual "smith". Empty or blank input returns an empty list, and any exception
        /// ends parsing and returns the conditions gathered so far.
        /// </summary>
        protected List<FilterCondition> CleanBatchFilter(string filter)
        {
            var list = new List<FilterCondition>();
            try
            {
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    // The descending flag is read from the raw text before sanitizing and is
                    // placed ahead of the per-part conditions.
                    if (filter.ToLower().Contains("order=desc"))
                    {
                        list.Add(new FilterCondition(FilterCondition.Fields.Order, "desc", FilterCondition.Conditions.Equal));
                    }
                    Regex rgx = new Regex("[^a-zA-Z0-9 =&!.@àéèùëêç-]");
                    var arrParams = rgx.Replace(filter.ToLower(), "").Split("&", StringSplitOptions.RemoveEmptyEntries);
                    foreach (var item in arrParams)
                    {
                        // A part with neither = nor ! is a free-text term matched against all
                        // fields; Any() skips parts that are only whitespace.
                        if (!item.Contains('=') && !item.Contains('!') && item.Trim().Any())
                        {
                            list.Add(new FilterCondition(FilterCondition.Fields.All, item.Trim(), FilterCondition.Conditions.None));
                        }
                        else
                        {
                            // = takes precedence over !. Because the split uses both characters, a
                            // part such as "user!=x" yields three pieces and the length check
                            // below drops it.
                            var Condition = item.Contains('=') ? FilterCondition.Conditions.Equal : FilterCondition.Conditions.NotEqual;
                            var arrValues = item.Trim().Split(['=', '!']);
                            // A missing or blank value, as in "user=", adds nothing.
                            if (arrValues.Length == 2 && !string.IsNullOrWhiteSpace(arrValues[1]))
                            {
                                // Enum parsing ignores case and also accepts numbers, so "user"
                                // maps to Fields.User and "1" maps to Fields.ProcessTag1 by its
                                // value.
                                if (Enum.TryParse<FilterCondition.Fields>(arrValues[0].Trim(), true, out var theResult))
                                {
                                    list.Add(new FilterCondition(theResult, arrValues[1].Trim(), Condition));
                                }
                                else
                                {
                                    
                                    // Otherwise the key is compared with the configured display
                                    // names of the process tags. If a ProcessTags entry is missing
                                    // from configuration, Value is null and Equals throws, so the
                                    // catch returns what was already parsed.
                                    if (Configuration.GetSection("ProcessTags:ProcessTag1").Value!.Equals(arrValues[0], System.StringComparison.OrdinalIgnoreCase))
                                    {
                                        list.Add(new FilterCondition(FilterCondition.Fields.ProcessTag1, arrValues[1].Trim(), Condition));
                                    }
                                    if (Configuration.GetSection("ProcessTags:ProcessTag2").Value!.Equals(arrValues[0], System.StringComparison.OrdinalIgnoreCase))
                                    {
                                        list.Add(new FilterCondition(FilterCondition.Fields.ProcessTag2, arrValues[1].Trim(), Condition));
                                    }
                                    if (Configuration.GetSection("ProcessTags:ProcessTag3").Value!.Equals(arrValues[0], System.StringComparison.OrdinalIgnoreCase))
                                    {
                                        list.Add(new FilterCondition(FilterCondition.Fields.ProcessTag3, arrValues[1].Trim(), Condition));
                                    }
                                    if (Configuration.GetSection("ProcessTags:ProcessTag4").Value!.Equals(arrValues[0], System.StringComparison.OrdinalIgnoreCase))
                                    {
                                        list.Add(new FilterCondition(FilterCondition.Fields.ProcessTag4, arrValues[1].Trim(), Condition));
                                    }
                                    if (Configuration.GetSection("ProcessTags:ProcessTag5").Value!.Equals(arrValues[0], System.StringComparison.OrdinalIgnoreCase))
                                    {
                                        list.Add(new FilterCondition(FilterCondition.Fields.ProcessTag5, arrValues[1].Trim(), Condition));
                                    }
                                    if (Configuration.GetSection("ProcessTags:ProcessTagDesc").Value!.Equals(arrValues[0], System.StringComparison.OrdinalIgnoreCase))
                                    {
                                        list.Add(new FilterCondition(FilterCondition.Fields.ProcessTagDesc, arrValues[1].Trim(), Condition));
                                    }

                                    // Next the key is compared with the localized column labels.
                                    // These are independent ifs, so a key that matches several
                                    // labels adds one condition per match.
                                    if (Localize["List_ActivityName"].Value.Equals(arrValues[0], System.StringComparison.OrdinalIgnoreCase))
                                    {
                                        list.Add(new FilterCondition(FilterCondition.Fields.ActivityName, arrValues[1].Trim(), Condition));
                                    }
                                    if (Localize["List_Id"].Value.Equals(arrValues[0], System.StringComparison.OrdinalIgnoreCase))
                                    {
                                        list.Add(new FilterCondition(FilterCondition.Fields.ProcessId, arrValues[1].Trim(), Condition));
                                    }
                                    if (Localize["List_Note"].Value.Equals(arrValues[0], System.StringComparison.OrdinalIgnoreCase))
                                    {
                                        list.Add(new FilterCondition(FilterCondition.Fields.Note, arrValues[1].Trim(), Condition));
                                    }
                                    if (Localize["Account"].Value.Equals(arrValues[0], System.StringComparison.OrdinalIgnoreCase))
                                    {
                                        list.Add(new FilterCondition(FilterCondition.Fields.Account, arrValues[1].Trim(), Condition));
                                    }
                                    if (Localize["Workflow"].Value.Equals(arrValues[0], System.StringComparison.OrdinalIgnoreCase))
                                    {
                                        list.Add(new FilterCondition(FilterCondition.Fields.Workflow, arrValues[1].Trim(), Condition));
                                    }
                                    if (Localize["List_ActivityState"].Value.Equals(arrValues[0], System.StringComparison.OrdinalIgnoreCase))
                                    {
                                        list.Add(new FilterCondition(FilterCondition.Fields.ActivityState, arrValues[1].Trim(), Condition));
                                    }
                                    if (Localize["List_TypeString"].Value.Equals(arrValues[0], System.StringComparison.OrdinalIgnoreCase))
                                    {
                                        list.Add(new FilterCondition(FilterCondition.Fields.TypeString, arrValues[1].Trim(), Condition));
                                    }
                                    if (Localize["List_User"].Value.Equals(arrValues[0], System.StringComparison.OrdinalIgnoreCase))
                                    {
                                        list.Add(new FilterCondition(FilterCondition.Fields.User, arrValues[1].Trim(), Condition));
                                    }
                                    if (Localize["List_Priority"].Value.Equals(arrValues[0], System.StringComparison.OrdinalIgnoreCase))
                                    {
                                        list.Add(new FilterCondition(FilterCondition.Fields.Priority, arrValues[1].Trim(), Condition));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            return list;
        }


        /// <summary>
        /// Filter-cell context taken from the grid's filter template; SetupFilterRule dereferences
        /// it, so it must be assigned before the first Enter.
        /// </summary>
        protected internal FilterCellTemplateContext? theFilterContext { get; set; }

        /// <summary>
        /// Grid member names in filter-box order: entry i is the column filtered by
        /// FilterValString(i+1).
        /// </summary>
        protected List<string> ColumnFilters { get; set; } = null!;

        /// <summary>
        /// Text-box values bound by the page; a blank value means no filter on that column.
        /// </summary>
        public string FilterValString1 { get; set; } = null!;
        public string FilterValString2 { get; set; } = null!;
        public string FilterValString3 { get; set; } = null!;
        public string FilterValString4 { get; set; } = null!;
        public string FilterValString5 { get; set; } = null!;
        public string FilterValString6 { get; set; } = null!;

        /// <summary>
        /// Applies the filters only on Enter from the main keyboard or the numeric keypad, so
        /// typing alone does not refilter the grid.
        /// </summary>
        protected async Task FilterOnEnter(KeyboardEventArgs args)
        {
            if (args.Code == "Enter" || args.Code == "NumpadEnter")
            {
                await SetupFilterRule();
            }
        }

        /// <summary>
        /// Builds one Contains descriptor for each non-blank box, replaces the grid's existing
        /// descriptors with them and refilters; when every box is blank it clears the filter
        /// instead. With ColumnFilters ["Name", "ProjectName", "TenantName"] and only box 2 set to
        /// "crm", the grid filters on ProjectName containing "crm". A non-blank box past the number
        /// of ColumnFilters entries throws ArgumentOutOfRangeException.
        /// </summary>
        private async Task SetupFilterRule()
        {
            var temp = new List<FilterDescriptor>();

            if (!string.IsNullOrWhiteSpace(FilterValString1))
            {
                temp.Add(new FilterDescriptor { MemberType =  typeof (string) ,Member = ColumnFilters[0], Operator = FilterOperator.Contains, Value = FilterValString1 });
            }
            if (!string.IsNullOrWhiteSpace(FilterValString2))
            {
                temp.Add(new FilterDescriptor { MemberType = typeof(string), Member = ColumnFilters[1], Operator = FilterOperator.Contains, Value = FilterValString2 });
            }
            if (!string.IsNullOrWhiteSpace(FilterValString3))
            {
                temp.Add(new FilterDescriptor { MemberType = typeof(string), Member = ColumnFilters[2], Operator = FilterOperator.Contains, Value = FilterValString3 });
            }
            if (!string.IsNullOrWhiteSpace(FilterValString4))
            {
                temp.Add(new FilterDescriptor { Member = ColumnFilters[3], Operator = FilterOperator.Contains, Value = FilterValString4 });
            }
            if (!string.IsNullOrWhiteSpace(FilterValString5))
            {
                temp.Add(new FilterDescriptor { MemberType = typeof(string), Member = ColumnFilters[4], Operator = FilterOperator.Contains, Value = FilterValString5 });
            }
            if (!string.IsNullOrWhiteSpace(FilterValString6))
            {
                temp.Add(new FilterDescriptor { MemberType = typeof(string), Member = ColumnFilters[5], Operator = FilterOperator.Contains, Value = FilterValString6 });
            }
            if (temp.Any())
            {
                // Clearing first makes the boxes the whole filter set, so a box emptied since the
                // last Enter stops filtering.
                theFilterContext!.FilterDescriptor.FilterDescriptors.Clear();
                theFilterContext.FilterDescriptor.FilterDescriptors.AddRange(temp);
                await theFilterContext.FilterAsync();
            }
            else
            {
                await theFilterContext!.ClearFilterAsync();
            }
        }


        protected virtual string GetTranslation(string text)
        {
            return Localize[text];
        }

        /// <summary>
        /// Builds a relative help path from a module name and a language. Traced: module
        /// "Workflows" with UI culture "de-DE" gives "helpfiles/Workflows/de-DE/index.html". An
        /// explicit defaultLanguage skips the culture lookup, and an empty culture name, as with
        /// the invariant culture, falls back to "en".
        /// </summary>
        protected string GetHelpfileLocation(string moduleName, string defaultLanguage = "") 
        {
            string url = "";

            try
            {
                string lang = defaultLanguage;
                
                if (string.IsNullOrEmpty(defaultLanguage))
                {
                    lang = GetCulture();
                }

                if (string.IsNullOrEmpty(lang))
                {
                    lang = "en";
                }

                url = $"helpfiles/{moduleName}/{lang}/index.html";
            }
            catch (Exception)
            {
                SendMessage("Message_Error_HelpFileNotFound", [url]);
            }

            return url;
        }

        /// <summary>
        /// Runs only for explicit disposal and not once isDisposed is set. It clears pending
        /// toasts, nulls Localize so that later SendMessage and SendError calls return early, and
        /// tells the main layout to drop this page. Derived pages call it first and set isDisposed
        /// themselves.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (isDisposed) { return; }
            if (!disposing) { return; }
            Toaster.Clear();
            Localize = null!;
            MainLayout?.RemovePage();
            MainLayout = null!;
        }
    }

    /// <summary>
    /// Non-generic root that holds what every page shares whatever its resource type: toasts, the
    /// cascaded main layout, Serilog wrappers and the dispose pattern.
    /// </summary>
    public abstract class CompBase : BaseComponent, IDisposable
    {
        /// <summary>
        /// Set by derived Dispose(bool) overrides, so a repeated disposal returns early.
        /// </summary>
        protected bool isDisposed;

        abstract protected void Dispose(bool disposing);

        [Inject]
        protected ToastService Toaster { get; set; } = null!;

        /// <summary>
        /// Supplied by an ancestor that cascades a value named "TheMainLayout"; Dispose uses it to
        /// unregister the page.
        /// </summary>
        [CascadingParameter(Name = "TheMainLayout")]
        protected MainLayout MainLayout { get; set; } = null!;

        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;

        /// <summary>
        /// A null message is logged as an empty template instead of being passed to Serilog as
        /// null.
        /// </summary>
        internal virtual void LogInfo(string message, params object[] parameters)
        {
            Log.Information(message ?? "", parameters);
        }

        internal virtual void LogInfo(string message)
        {
            Log.Information(message ?? "");
        }

        internal virtual void LogDebug(string message, params object[]? parameters)
        {
            Log.Debug(message ?? "", parameters);
        }

        internal virtual void LogError(Exception? ex, string message, params object[]? parameters)
        {
            Log.Error(ex, message ?? "", parameters);
        }

        internal protected virtual void TogglePageSettingsDialog()
        {
            IsSettingsVisible = !IsSettingsVisible;
        }

        internal protected bool IsSettingsVisible { get; set; }

        /// <summary>
        /// Returns the UI culture name, such as "fr-BE", or an empty string for the invariant
        /// culture; GetHelpfileLocation uses it as a folder name.
        /// </summary>
        public string GetCulture()
        {
            return CultureInfo.CurrentUICulture.Name ?? "";
        }

        /// <summary>
        /// Runs the derived cleanup with disposing set to true, then suppresses finalization
        /// because the managed cleanup is already done.
        /// </summary>
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// One parsed filter term: the field, the value and how the two are compared.
    /// </summary>
    public class FilterCondition(FilterCondition.Fields fieldName, string value, FilterCondition.Conditions condition)
    {
        /// <summary>
        /// Order and All have negative values because they are not columns: Order carries the sort
        /// direction and All marks a free-text term. The rest start at 0 and can be named by number
        /// in a query.
        /// </summary>
        public enum Fields
        {
            Order = -2,
            All = -1,
            ActivityName = 0,
            ProcessTag1 = 1,
            ProcessTag2 = 2,
            ProcessTag3 = 3,
            ProcessTag4 = 4,
            ProcessTag5 = 5,
            Note = 6,
            Account = 7,
            Workflow = 8,
            ProcessTagDesc = 9,
            ImportObjectType = 10,
            ActivityState = 11,
            TypeString= 12,
            User = 13,
            Priority = 14,
            ProcessId = 15,
            ProcessIds = 16,
            App = 17,
            AccessLabel = 18,
            ProcessState = 19,
            DateCreated = 20
        }

        /// <summary>
        /// CleanBatchFilter produces only None, Equal and NotEqual.
        /// </summary>
        public enum Conditions
        {
            None,
            Equal,
            NotEqual,
            Contains,
            StartsWith,
            EndsWith,
            GreaterOrEqual,
            LessOrEqual
        }

        public OverviewStates OverviewState { get; set; }

        public Fields FieldName { get; set; } = fieldName;

        public string Value { get; set; } = value;

        public Conditions Condition { get; set; } = condition;

        public FilterCondition? OrCondition { get; set; }
    }

    /// <summary>
    /// Pairs a field with a sort direction.
    /// </summary>
    public class SortCondition(FilterCondition.Fields fieldName, bool descending)
    {
        public FilterCondition.Fields FieldName { get; set; } = fieldName;

        public bool Descending { get; set; } = descending;
    }
}
