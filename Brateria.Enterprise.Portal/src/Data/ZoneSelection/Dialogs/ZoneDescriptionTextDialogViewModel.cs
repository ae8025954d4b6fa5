/*
 * Backs a description picker whose first item is a localized free-text option, followed by every
 * entry of an optional dictionary. The constructor preselects the entry matching the current
 * description. Selecting an entry by index or key copies its replacement value, or its key when
 * that is blank, into DescriptionValue, and index 0 means free text. Dispose drops the callback,
 * items and localizer.
 */
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.ZoneSelection;
using Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs;
using Brateria.Enterprise.Portal.Extensions;
using Brateria.Enterprise.Portal.Pages;
using Brateria.Enterprise.Portal.Shared;
using Telerik.Reporting;
using Microsoft.Extensions.Localization;
using Serilog;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs;

public class ZoneDescriptionTextDialogViewModel: IDisposable
{
    private List<DictionaryData> _items;
    private int _selectedIndex;
    private string _selectedValue;
    private bool _isDisposed;


    public ZoneDescriptionTextDialogViewModel(string descriptionValue, Dictionary dict, Action closeAction, IStringLocalizer<ZoneSelectionBatch> localizer, bool isFreeText)
    {
      
        CloseAction = closeAction;
        Localize = localizer;

        if (dict != null)
        {
            dict.LoadDataList();
            // An empty list after loading triggers one unload and reload before the items are
            // built.
            if (dict.DictionaryDataList.Any() == false)
            {
                dict.UnloadDatabase();
                dict.LoadDataList();
            }
            Items.Add(new DictionaryData(Localize["FreeText_Option"]));
            int index = 0;
            foreach (DictionaryData data in dict.DictionaryDataList)
            {
                Items.Add(data);
                // A key with parentheses is matched on the text inside its first pair: "Name
                // (ABC)" splits into "Name ", "ABC" and "", so "ABC" is compared.
                if (data.Key.Contains("("))
                {
                    var checkValue = data.Key.Split(new[] { '(', ')' })[1];
                    if (checkValue.Equals(descriptionValue, StringComparison.OrdinalIgnoreCase))
                    {
                        // The last matching entry wins; with no match, or no dictionary, the index
                        // stays 0, the free-text option.
                        index = _items.Count - 1;
                    }
                }
                else
                {

                    if (data.Key.Equals(descriptionValue, StringComparison.OrdinalIgnoreCase))
                    {
                        index = _items.Count - 1;
                    }
                }
            }
            _selectedIndex = index;
        }

        // Free text overrides any dictionary match.
        if (isFreeText)
            _selectedIndex = 0;

        if (string.IsNullOrWhiteSpace(descriptionValue))
        {
            DescriptionValue = string.Empty;
        }
        else
            DescriptionValue = descriptionValue;
    }

    private IStringLocalizer<ZoneSelectionBatch> Localize { get; set; }
    internal Action CloseAction { get; set; }

    public string DescriptionValue { get; set; }

    public List<DictionaryData> Items
    {
        get
        {
            if (_items == null)
            {
                _items = new List<DictionaryData>();
            }

            return _items;
        }
    }

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            _selectedIndex = value;
            // Selecting index 0 leaves DescriptionValue as it is, so typed free text survives;
            // other indexes overwrite it.
            if (value > 0)
            {
                DescriptionValue =  string.IsNullOrWhiteSpace(Items[_selectedIndex].ReplaceValue) ? Items[_selectedIndex].Key : Items[_selectedIndex].ReplaceValue;
            }
        }
    }

    public string SelectedValue
    {
        get
        {
            // Reads Items at the current index, so a dictionary must have been given before this
            // is read.
            return Items[_selectedIndex].Key;
        }
        set
        {
            // Keys are compared by exact case and unknown keys are ignored; unlike SelectedIndex,
            // choosing the free-text key clears DescriptionValue.
            if (Items.FindIndex(p => p.Key.Equals(value)) > -1)
            {
                _selectedIndex = Items.FindIndex(p => p.Key.Equals(value));
                _selectedValue = value;
                if (_selectedIndex > 0)
                {
                    DescriptionValue = string.IsNullOrWhiteSpace(Items[_selectedIndex].ReplaceValue) ? Items[_selectedIndex].Key : Items[_selectedIndex].ReplaceValue;

                }
                else
                {
                    DescriptionValue = "";
                }

            }

        }
    }

    public bool ItemsVisibility => _items != null && _items.Count > 0;

    public bool FreeTextVisibility => _selectedIndex == 0;
    public void Dispose()
    {
        Log.Debug("Disposing ZoneDescriptionTextDialog");
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    protected virtual void Dispose(bool disposing)
    {
        Log.Debug("Disposing ZoneDescriptionTextDialog {disposing}", disposing);

        // After the first call, repeated calls only log.
        if (_isDisposed)
        {
            return;
        }

        if (disposing)
        {
            CloseAction = null;
            Items.Clear();
            // After this, reading Items creates a new empty list.
            _items = null;
            Localize = null;

        }
        _isDisposed = true;
    }

   
}
