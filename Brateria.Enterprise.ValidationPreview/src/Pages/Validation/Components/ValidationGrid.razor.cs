/*
 * Code-behind for a Telerik grid component that shows and edits the rows of one table field. The
 * parent supplies `Field`, `Parent` and `Table`. Row handlers change `Field`'s rows and then call
 * `StateHasChanged` so the grid redraws. Focus and key events pass the chosen cell and its
 * validation to `Parent`, and the style members set each border from its edit and validation
 * state.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.ValidationPreview.Data;
using Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels;
using Telerik.Blazor.Components;

namespace Brateria.Enterprise.ValidationPreview.Pages.Validation.Components;

public partial class ValidationGrid : ComponentBase
{
  [Parameter]
  public ValidationFormTable Table { get; set; }

  [Parameter]
  public FieldTableViewModel Field { get; set; }

  [Parameter]
  public BaseFieldsViewModel Parent { get; set; }

  [Inject]
  private IStringLocalizer<ValidationBatch> L { get; set; }

  protected TelerikGrid<FieldTableRowViewModel> Grid { get; set; }
  protected FieldTableRowViewModel currentItem { get; set; }

  protected Task CloseEditor()
  {
    return Task.CompletedTask;
  }

  /// <summary>
  /// Empties every row through `Field` rather than through the grid, so a redraw is forced
  /// afterwards.
  /// </summary>
  protected void ClearHandler(GridCommandEventArgs args)
  {
    Field.ClearTable();
    StateHasChanged();
  }

  protected Task UpdateHandler(GridCommandEventArgs args)
  {
    return Task.CompletedTask;
  }

  /// <summary>
  /// The new row comes from `Field.AddRow`, not from the grid's event args.
  /// </summary>
  protected Task CreateHandler(GridCommandEventArgs args)
  {
    Field.AddRow();

    StateHasChanged();
    return Task.CompletedTask;
  }

  protected Task DeleteHandler(GridCommandEventArgs args)
  {
    return Task.CompletedTask;
  }

  /// <summary>
  /// Read-only gets no border and a selection gets blue. Otherwise a modified or invalid field is
  /// red, so `IsModified` true with `IsValid` true still shows red.
  /// </summary>
  public string Style
  {
    get
    {
      if (Field.IsReadOnly) return "text-align: left;";
      if (Field.IsSelection) return "text-align: left; border: 1px solid #5A8DEE; margin-right: 8px;";
      return Field.IsModified || !Field.IsValid
        ? "text-align: left; margin-right: 8px; border: 1px solid Red;"
        : "text-align: left; margin-right: 8px; border: 1px solid Green;";
    }
  }

  protected void RemoveSelectedRow()
  {
    var rowToBeDeleted = Field.SelectedRow;
    // With no selected row nothing is removed and no redraw happens.
    if (rowToBeDeleted is null) return;

    var fields = Field.Rows;
    // Removing the only row when the table may not be empty adds a fresh row and then marks
    // every cell of that new row with an error.
    if (fields.Count == 1 && fields.IndexOf(rowToBeDeleted) == 0 && !Field.Settings.AllowEmptyTable)
    {
      fields.Remove(rowToBeDeleted);
      Field.AddRow();
      fields[0].Fields.ForEach(p => p.Alternative.ErrDescription = "Table cannot be empty");
    }
    else
    {
      fields.Remove(rowToBeDeleted);
    }

    StateHasChanged();
  }

  /// <summary>
  /// For a cell named "Qty" at row 2, field 1, this gives "Qty_2_1".
  /// </summary>
  protected string GetCellInputId(int rowIndex, int fieldIndex, FieldTableFieldViewModel cell)
  {
    return $"{cell.Name}_{rowIndex}_{fieldIndex}";
  }

  /// <summary>
  /// Uses the same border rules as `Style`, but for a single cell.
  /// </summary>
  protected static string GetCellStyle(FieldTableFieldViewModel cell)
  {
    if (cell.IsReadOnly) return "text-align: left;";
    if (cell.IsSelection) return "text-align: left; border: 1px solid #5A8DEE; margin-right: 8px;";
    return cell.IsModified || !cell.IsValid
      ? "text-align: left; margin-right: 8px; border: 1px solid Red;"
      : "text-align: left; margin-right: 8px; border: 1px solid Green;";
  }

  private void FocusIn(Microsoft.AspNetCore.Components.Web.FocusEventArgs args, FieldTableFieldViewModel altField)
  {
    if (Field.IsReadOnly) return;

    // This cell becomes the target of the Enter validation in `KeyUp`.
    Parent.SelectedField = altField;
  }

  private void KeyUp(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
  {
    if (Field.IsReadOnly) return;

    // Enter marks the selected field as modified and revalidates it against `Parent.DocProcess`.
    if (args.Key.Equals("Enter"))
    {
      Parent.SelectedField.IsModified = true;
      Parent.SelectedField?.ValidateField(Parent.DocProcess, true);
    }
    // Escape hides the lookup dialog and redraws only that region.
    if (args.Key.Equals("Escape"))
    {
      Parent.BaseParent.IsLookupVisible = false;
      Parent.BaseParent.StateHasChanged(ViewRegions.LookupDialog);
    }
  }
}
