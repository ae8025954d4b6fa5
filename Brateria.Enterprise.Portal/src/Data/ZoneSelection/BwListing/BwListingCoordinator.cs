/*
 * Runs the black/white listing workflow for a zone-selection batch view model. Dossier-wide
 * extrapolation and field deletion go through a BwListingService, and their results pile up in
 * vm.TempBwListChanges. The options, changes and details dialogs are then shown, and their
 * handlers apply all of the collected changes, only those on unconfident documents, a user-picked
 * subset, or none, before refreshing the zones and the view. Every method reads and writes state
 * on the view model captured by the constructor. The remaining methods read the custom tags file
 * and write the whitelist, blacklist and tags value files under the converted listing path.
 */
using Brateria.Enterprise.Activities.ZoneSelection.BwListing;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Portal.Data.Shared;

using Translation = Brateria.Enterprise.Portal.Resources.Pages.ZoneSelectionStrings;
namespace Brateria.Enterprise.Portal.Data.ZoneSelection.BwListing;

/// <summary>
/// Keeps no field besides the captured view model, so all shared state lives on vm: the temp
/// changes, the dialog view models and the value lists.
/// </summary>
internal sealed class BwListingCoordinator(ZoneSelectionBatchViewModel vm)
{
   internal async Task ExtrapolateDossier(BwListingService dossierService)
   {
      // This check sits outside the try, so returning here skips the finally and leaves the
      // running operation's flag and spinner alone; this keeps a second extrapolation from
      // starting while one is in progress.
      if (vm.IsOperationRunning) return;

      try
      {
         // With no listing path nothing runs, but because this return is inside the try, the
         // finally below still hides the spinner and resets the flag.
         if (string.IsNullOrWhiteSpace(vm.Settings.BwListsPath)) return;

         vm.IsOperationRunning = true;
         vm.LogInformation("Start ExtrapolateDossier");
         vm.SpinnerService.Show(vm.GetTranslation(Translation.Message_Spinner_Extrapolating), 500);

         // Documents is an array snapshot taken now. The progress callback fills the translated
         // message with the document index it receives and updates the spinner text; it runs
         // whenever the service invokes it, which may be on the worker thread started below.
         var parameters = new BwListingParameters
         {
            DocProcess = vm.DocProcess,
            Settings = vm.Settings,
            IsOriginDossierManager = vm.IsOriginDossierManager,
            Documents = [.. vm.Documents.Select(d => d.Document)],
            CancellationToken = vm.Cts.Token,
            ProgressCallback = docIndex =>
            {
               var docString = string.Format(vm.GetTranslation(Translation.Message_Spinner_Extrapolating_Doc), docIndex);
               vm.SpinnerService.Update(docString);
            }
         };

         // The service call, the append to TempBwListChanges and the zone refresh all run on a
         // thread-pool thread. New results are added to any earlier changes rather than replacing
         // them.
         await Task.Run(() =>
         {
            var result = dossierService.ExtrapolateDossier(parameters);
            vm.TempBwListChanges.AddRange(result.Results);
            vm.ImageViewerViewModel.UpdateZoneSelectionZones();
         });

         vm.LogDebug("End ExtrapolateDossier");
      }
      catch (Exception ex)
      {
         // Any exception is logged and reported with the translated extrapolation message and is
         // not rethrown, including one the service may raise when vm.Cts is cancelled.
         vm.LogError(ex, "Error extrapolating text");
         vm.SendError(Translation.Message_Error_Extrapolation);
      }
      finally
      {
         // Runs after success, failure and the early return, so the spinner is hidden and the
         // flag is cleared in every case.
         vm.SpinnerService?.Hide();
         vm.IsOperationRunning = false;
      }
   }

   /// <summary>
   /// Synchronous counterpart of ExtrapolateDossier, with no running-flag check, spinner,
   /// cancellation token or progress callback. Its results go into the same TempBwListChanges list,
   /// so deletions and extrapolations wait together for the changes dialog.
   /// </summary>
   internal void DeleteFieldDossier(BwListingService dossierService)
   {
      try
      {
         if (string.IsNullOrWhiteSpace(vm.Settings.BwListsPath)) return;

         vm.LogInformation("Start DeleteFieldDossier");
         BwListingParameters parameters = new()
         {
            DocProcess = vm.DocProcess,
            Settings = vm.Settings,
            IsOriginDossierManager = vm.IsOriginDossierManager,
            Documents = [.. vm.Documents.Select(d => d.Document)]
         };

         var result = dossierService.DeleteFieldDossier(parameters);
         vm.TempBwListChanges.AddRange(result.Results);
         vm.ImageViewerViewModel.UpdateZoneSelectionZones();
      }
      catch (Exception ex)
      {
         vm.LogError(ex, "Error deleting zones on dossier");
         vm.SendError(Translation.Message_Error_DeleteField);
      }
   }

   /// <summary>
   /// When DocProcess is null, only the two debug lines are written and no dialog opens.
   /// </summary>
   internal void ShowBwListingOptionsDialog(bool isBlackList)
   {
      vm.LogDebug("Start ShowBwListingOptionsDialog");

      try
      {
         if (vm.DocProcess is not null)
         {
            if (vm.BwListingOptionsDialogVm is null)
            {
               // The flag passed here is true only when the user holds the black/white listing
               // claim.
               vm.BwListingOptionsDialogVm = new Dialogs.BwListingOptionsDialogViewModel(vm.HasGeneralClaim(ClaimTypesGeneral.ZsBWListing));
            }
            else
            {
               // A reused dialog is reset to CurrentDocument, while a new one keeps whatever
               // default its constructor sets.
               vm.BwListingOptionsDialogVm.Option = Dialogs.BwListingOptions.CurrentDocument;
            }

            // IsBlackList picks the title here and, later in HandleBwListingOptions, whether
            // fields are deleted or extrapolated.
            vm.BwListingOptionsDialogVm.IsBlackList = isBlackList;

            if (isBlackList)
            {
               vm.BwListingOptionsDialogVm.Title = "Overal openbaar maken";
            }
            else
            {
               vm.BwListingOptionsDialogVm.Title = "Overal aflakken";
            }

            vm.BwListingOptionsDialogVm.IsVisible = true;
            // Re-renders only the dialog region so the now-visible dialog appears.
            vm.StateHasChanged(ViewRegions.Dialogs);
         }
      }
      catch (Exception ex)
      {
         vm.LogError(ex, "Error showing BwListingOptionsDialog");
         vm.SendError(ex.Message);
      }
      vm.LogDebug("End ShowBwListingOptionsDialog");
   }

   internal void ShowBwListingChangesDialog()
   {
      vm.LogDebug("Start ShowBwListingChangesDialog");

      try
      {
         if (vm.BwListingChangesDialogVm is null)
         {
            vm.BwListingChangesDialogVm = new Dialogs.BwListingChangesDialogViewModel();
         }
         else
         {
            // A reopened changes dialog starts on IgnoreChanges, so confirming without a choice
            // discards nothing and applies nothing.
            vm.BwListingChangesDialogVm.Option = Dialogs.BwListingChangesOptions.IgnoreChanges;
         }

         vm.BwListingChangesDialogVm.IsVisible = true;
         vm.StateHasChanged(ViewRegions.Dialogs);
      }
      catch (Exception ex)
      {
         vm.LogError(ex, "Error showing ShowBwListingChangesDialog");
         vm.SendError(ex.Message);
      }

      vm.LogDebug("End ShowBwListingChangesDialog");
   }

   internal void ShowBwListingChangesDetails()
   {
      vm.LogDebug("Start ShowBwListingChangesDetails");

      try
      {
         // Always builds a new details view model that splits TempBwListChanges by action: Removed
         // into blacklist rows, Added into whitelist rows and RefusalGroundChanged into
         // refusal-ground rows. Other actions, such as PageUnconfirmed, get no rows here.
         vm.BwListingChangesDetailsDialogVm = new Dialogs.BwListingChangesDetailsDialogViewModel
         {
            IsVisible = true,
            BlacklistChanges = BwListingChangeMapper.GetChangesFromTemp(vm.TempBwListChanges, BwListResultItem.Actions.Removed),
            WhitelistChanges = BwListingChangeMapper.GetChangesFromTemp(vm.TempBwListChanges, BwListResultItem.Actions.Added),
            RefusalGroundChanges = BwListingChangeMapper.GetChangesFromTemp(vm.TempBwListChanges, BwListResultItem.Actions.RefusalGroundChanged)
         };

         vm.StateHasChanged(ViewRegions.Dialogs);
      }
      catch (Exception ex)
      {
         vm.LogError(ex, "Error showing ShowBwListingChangesDetails");
         vm.SendError(ex.Message);
      }

      vm.LogDebug("End ShowBwListingChangesDetails");
   }

   /// <summary>
   /// Applies only the rows ticked in the details dialog. It reads the details view model and at
   /// the end hides both the details and the changes dialogs, so both must exist; otherwise the
   /// resulting exception is logged and reported by the catch.
   /// </summary>
   internal void HandleBwListingChangesDetails()
   {
      vm.LogInformation("Load HandleBwListingChangesDetails");

      try
      {
         // Get selected changes from the dialog
         var selectedBlacklistChanges = vm.BwListingChangesDetailsDialogVm.BlacklistChanges
            .Where(c => c.IsSelected).ToList();
         var selectedWhitelistChanges = vm.BwListingChangesDetailsDialogVm.WhitelistChanges
            .Where(c => c.IsSelected).ToList();
         var selectedRefusalGroundChanges = vm.BwListingChangesDetailsDialogVm.RefusalGroundChanges
            .Where(c => c.IsSelected).ToList();

         vm.LogInformation($"Selected changes: {selectedBlacklistChanges.Count} blacklist, {selectedWhitelistChanges.Count} whitelist, {selectedRefusalGroundChanges.Count} refusal ground");
         vm.LogInformation($"Total changes: {vm.BwListingChangesDetailsDialogVm.BlacklistChanges.Count} blacklist, {vm.BwListingChangesDetailsDialogVm.WhitelistChanges.Count} whitelist, {vm.BwListingChangesDetailsDialogVm.RefusalGroundChanges.Count} refusal ground");

         // Create a new service instance and apply only the selected changes
         var dossierService = new BwListingService(new FieldPopulator());

         // Convert selected changes back to BwListResultItem format for the service
         var filteredChanges = ConvertSelectedChangesToTempFormat(
            selectedBlacklistChanges,
            selectedWhitelistChanges,
            selectedRefusalGroundChanges);

         vm.LogInformation($"Applying {filteredChanges.Count} converted changes");

         // HandleBwListingChanges passes true for ApplyOnUnconfident and false for ApplyOnAll, so
         // the chosen subset is applied the way ApplyOnAll applies changes.
         dossierService.ApplyTempBwListChanges(false, filteredChanges);

         // TempBwListChanges is left untouched here, so the full set is still there if the changes
         // dialog is handled later.
         vm.BwListingChangesDetailsDialogVm.IsVisible = false;
         vm.BwListingChangesDialogVm.IsVisible = false;
         vm.ImageViewerViewModel.UpdateZoneSelectionZones();
         vm.StateHasChanged(ViewRegions.All);
      }
      catch (Exception ex)
      {
         vm.LogError(ex, "Error handling HandleBwListingChangesDetails");
         vm.SendError(ex.Message);
      }

      vm.LogInformation("End HandleBwListingChangesDetails");
   }

   /// <summary>
   /// Rebuilds result items from TempBwListChanges rather than from the dialog rows. For each temp
   /// item with the matching action, it keeps only the Alternatives equal to some passed row's
   /// Alternative and emits a copy carrying that reduced list. Example: a Removed item with
   /// alternatives A, B and C, with blacklist rows for A and C, yields an item with A and C, while
   /// an item with no matching row is dropped. Matching uses the == operator of the alternative
   /// type.
   /// </summary>
   private List<BwListResultItem> ConvertSelectedChangesToTempFormat(
   List<Dialogs.BwListingChange> blacklistChanges,
   List<Dialogs.BwListingChange> whitelistChanges,
   List<Dialogs.BwListingChange> refusalGroundChanges)
   {
      var logger = vm;
      logger.LogInformation($"Converting selected changes: {blacklistChanges.Count(c => c.IsSelected)} blacklist, {whitelistChanges.Count(c => c.IsSelected)} whitelist, {refusalGroundChanges.Count(c => c.IsSelected)} refusal ground");

      var result = new List<BwListResultItem>();

      // Add selected blacklist changes
      foreach (var tempItem in vm.TempBwListChanges.Where(t => t.Action == BwListResultItem.Actions.Removed))
      {
         // Temp items with null Alternatives produce nothing.
         if (tempItem.Alternatives is not null)
         {
            var selectedAlternatives = tempItem.Alternatives.Where(alt =>
               blacklistChanges.Any(change => change.Alternative == alt)).ToList();

            if (selectedAlternatives.Any())
            {
               result.Add(new BwListResultItem(
                  tempItem.Document,
                  selectedAlternatives,
                  tempItem.Action,
                  tempItem.ExtractionResult,
                  tempItem.SourceList)
               {
                  PageIndex = tempItem.PageIndex
               });
            }
         }
      }

      // Add selected whitelist changes
      foreach (var tempItem in vm.TempBwListChanges.Where(t => t.Action == BwListResultItem.Actions.Added))
      {
         if (tempItem.Alternatives is not null)
         {
            var selectedAlternatives = tempItem.Alternatives.Where(alt =>
               whitelistChanges.Any(change => change.Alternative == alt)).ToList();

            if (selectedAlternatives.Any())
            {
               result.Add(new BwListResultItem(
                  tempItem.Document,
                  selectedAlternatives,
                  tempItem.Action,
                  tempItem.ExtractionResult,
                  tempItem.SourceList)
               {
                  PageIndex = tempItem.PageIndex
               });
            }
         }
      }

      // Add selected refusal ground changes
      foreach (var tempItem in vm.TempBwListChanges.Where(t => t.Action == BwListResultItem.Actions.RefusalGroundChanged))
      {
         if (tempItem.Alternatives is not null)
         {
            var selectedAlternatives = tempItem.Alternatives.Where(alt =>
               refusalGroundChanges.Any(change => change.Alternative == alt)).ToList();

            if (selectedAlternatives.Any())
            {
               // Only refusal-ground copies carry over the existing and new description values.
               result.Add(new BwListResultItem(
                  tempItem.Document,
                  selectedAlternatives,
                  tempItem.Action,
                  tempItem.ExtractionResult,
                  tempItem.SourceList)
               {
                  PageIndex = tempItem.PageIndex,
                  ExistingDescriptionValue = tempItem.ExistingDescriptionValue,
                  NewDescriptionValue = tempItem.NewDescriptionValue
               });
            }
         }
      }

      // Add "Unconfident" page items for pages that have selected changes
      AddSelectedPageUnconfirmedChanges(result);

      return result;
   }

   /// <summary>
   /// Adds the PageUnconfirmed temp items for pages touched by the selection. It first collects
   /// distinct Document, PageIndex and SourceList triples from the non-PageUnconfirmed results,
   /// taking the page from each alternative rather than from the item. Distinct compares the
   /// anonymous-type members by value. Example: a selected alternative on page 3 of document D from
   /// list L pulls in the PageUnconfirmed item for D, page 3, L, while one for page 4 stays out.
   /// </summary>
   private void AddSelectedPageUnconfirmedChanges(List<BwListResultItem> filteredChanges)
   {
      // Get unique combinations of Document and PageIndex from selected changes
      var selectedPageIndices = filteredChanges
         .Where(item => item.Action != BwListResultItem.Actions.PageUnconfirmed && item.Alternatives is not null)
         .SelectMany(item => item.Alternatives!.Select(alt => new
         {
            item.Document,
            PageIndex = alt.PageIndex,
            SourceList = item.SourceList
         }))
         .Distinct()
         .ToList();

      // Add corresponding "Unconfirmed Changes" items
      foreach (var pageChange in vm.TempBwListChanges.Where(item => item.Action == BwListResultItem.Actions.PageUnconfirmed))
      {
         if (selectedPageIndices.Any(selected =>
             selected.Document == pageChange.Document &&
             selected.PageIndex == pageChange.PageIndex &&
             selected.SourceList == pageChange.SourceList))
         {
            // Check if this page change item is already in the filtered list to avoid duplicates
            if (!filteredChanges.Any(item =>
                item.Action == BwListResultItem.Actions.PageUnconfirmed &&
                item.Document == pageChange.Document &&
                item.PageIndex == pageChange.PageIndex &&
                item.SourceList == pageChange.SourceList))
            {
               // The check just above means that when TempBwListChanges holds two PageUnconfirmed
               // items for the same document, page and list, only the first one is added.
               filteredChanges.Add(pageChange);
            }
         }
      }
   }

   /// <summary>
   /// Carries out the option chosen in the options dialog. A blacklist dialog deletes fields and a
   /// whitelist dialog extrapolates them, at page, document, BatchInvalid or batch scope;
   /// UnconfidentDocuments maps to BatchInvalid. AllDocuments with IsLearnGlobal assigns to the
   /// black or white list instead. Undo items are cleared before any of these runs, and an option
   /// matching no case does nothing.
   /// </summary>
   internal async Task<bool> HandleBwListingOptions()
   {
      vm.LogInformation($"Load HandleBwListingOptions {vm.BwListingOptionsDialogVm.Option}");
      vm.ImageViewerViewModel.ClearUndoItems();

      if (vm.BwListingOptionsDialogVm.IsBlackList)
      {
         switch (vm.BwListingOptionsDialogVm.Option)
         {
            case Dialogs.BwListingOptions.CurrentPage:
               vm.ImageViewerViewModel.DeleteField(Data.ZoneSelection.ImageViewerViewModels.SearchLocations.Page, false);
               break;
            case Dialogs.BwListingOptions.CurrentDocument:
               vm.ImageViewerViewModel.DeleteField(Data.ZoneSelection.ImageViewerViewModels.SearchLocations.Document, false);
               break;
            case Dialogs.BwListingOptions.UnconfidentDocuments:
               vm.ImageViewerViewModel.DeleteField(Data.ZoneSelection.ImageViewerViewModels.SearchLocations.BatchInvalid, false);
               break;
            case Dialogs.BwListingOptions.AllDocuments:
               if (vm.BwListingOptionsDialogVm.IsLearnGlobal)
               {
                  vm.ImageViewerViewModel.AssignToBlackList(true);
               }
               else
               {
                  vm.ImageViewerViewModel.DeleteField(Data.ZoneSelection.ImageViewerViewModels.SearchLocations.Batch, false);
               }
               break;
         }
      }
      else
      {
         switch (vm.BwListingOptionsDialogVm.Option)
         {
            case Dialogs.BwListingOptions.CurrentPage:
               await vm.ImageViewerViewModel.ExtrapolateField(Data.ZoneSelection.ImageViewerViewModels.SearchLocations.Page, false);
               break;
            case Dialogs.BwListingOptions.CurrentDocument:
               await vm.ImageViewerViewModel.ExtrapolateField(Data.ZoneSelection.ImageViewerViewModels.SearchLocations.Document, false);
               break;
            case Dialogs.BwListingOptions.UnconfidentDocuments:
               await vm.ImageViewerViewModel.ExtrapolateField(Data.ZoneSelection.ImageViewerViewModels.SearchLocations.BatchInvalid, false);
               break;
            case Dialogs.BwListingOptions.AllDocuments:
               if (vm.BwListingOptionsDialogVm.IsLearnGlobal)
               {
                  vm.ImageViewerViewModel.AssignToWhiteList();
               }
               else
               {
                  await vm.ImageViewerViewModel.ExtrapolateField(Data.ZoneSelection.ImageViewerViewModels.SearchLocations.Batch, false);
               }
               break;
         }
      }

      // Dropping the view model makes the next ShowBwListingOptionsDialog build a fresh one, so
      // its reset branch applies only while this handler has not run since the last show.
      vm.BwListingOptionsDialogVm = null;
      return true;
   }

   /// <summary>
   /// ApplyOnUnconfident passes true, ApplyOnAll passes false and IgnoreChanges applies nothing. In
   /// every case the dialog view model is dropped and zones and all regions refresh,
   /// TempBwListChanges is not cleared here, and the result is an already completed task.
   /// </summary>
   internal Task<bool> HandleBwListingChanges()
   {
      vm.LogInformation($"Load HandleBwListingChanges {vm.BwListingChangesDialogVm.Option}");

      var dossierService = new BwListingService(new FieldPopulator());

      switch (vm.BwListingChangesDialogVm.Option)
      {
         case Dialogs.BwListingChangesOptions.ApplyOnUnconfident:
            dossierService.ApplyTempBwListChanges(true, vm.TempBwListChanges);
            break;
         case Dialogs.BwListingChangesOptions.ApplyOnAll:
            dossierService.ApplyTempBwListChanges(false, vm.TempBwListChanges);
            break;
         case Dialogs.BwListingChangesOptions.IgnoreChanges:
            break;
      }

      vm.BwListingChangesDialogVm = null;
      vm.ImageViewerViewModel.UpdateZoneSelectionZones();
      vm.StateHasChanged(ViewRegions.All);
      return Task.FromResult(true);
   }

   /// <summary>
   /// Reads the process's _Tags.txt file under the converted listing path. Each non-blank line
   /// yields the text after its first ';' or, with no ';', the whole line. The split limit of 2
   /// keeps later semicolons, so "x;a;b" gives "a;b". Values equal ignoring case are kept once, in
   /// the first spelling seen. A missing file gives an empty list, and any exception is logged and
   /// also gives an empty list.
   /// </summary>
   internal List<string> LoadCustomTagsFile()
   {
      try
      {
         var basePath = new FieldPopulator().ConvertPath(vm.Settings.BwListsPath!, vm.DocProcess);
         var filePath = Path.Combine(basePath!, $"[{vm.DocProcess!.ProcessIdExternal}]_Tags.txt");
         var tags = new List<string>();

         if (File.Exists(filePath))
         {
            var lines = Common.IO.EncodingTextFileHelper.ReadAllLines(filePath);
            foreach (var line in lines)
            {
               if (!string.IsNullOrWhiteSpace(line))
               {
                  var segments = line.Split(';', 2);
                  var value = segments.Length == 2 ? segments[1] : line;
                  if (!tags.Contains(value, StringComparer.OrdinalIgnoreCase))
                  {
                     tags.Add(value);
                  }
               }
            }
         }

         return tags;
      }
      catch (Exception ex)
      {
         vm.LogError(ex, "Error loading custom tags file");
         return [];
      }
   }

   /// <summary>
   /// Writes the value files under the converted listing path.
   /// </summary>
   internal void StoreExtrapolateDossierValues()
   {
      var basePath = new FieldPopulator().ConvertPath(vm.Settings.BwListsPath!, vm.DocProcess);

      // A blank converted path means no file is written.
      if (string.IsNullOrWhiteSpace(basePath)) return;

      // Only for the origin dossier manager are the four process files written. Each whitelist
      // file omits every value on either removal list, and each blacklist file omits every key on
      // either extrapolate list, so a value moved to one side is taken off the other.
      if (vm.IsOriginDossierManager)
      {
         StoreValuesFileWhiteList(vm.DossierExtrapolateValuesAll, Path.Combine(basePath, $"[{vm.DocProcess!.ProcessIdExternal}]_WL_ALL.txt"),
            [.. vm.DossierRemoveValuesAll.Union(vm.DossierRemoveValuesInvalid)]);
         StoreValuesFileWhiteList(vm.DossierExtrapolateValuesInvalid, Path.Combine(basePath, $"[{vm.DocProcess!.ProcessIdExternal}]_WL_Invalid.txt"),
            [.. vm.DossierRemoveValuesAll.Union(vm.DossierRemoveValuesInvalid)]);
         StoreValuesFile(vm.DossierRemoveValuesAll, Path.Combine(basePath, $"[{vm.DocProcess!.ProcessIdExternal}]_BL_ALL.txt"),
            [.. vm.DossierExtrapolateValuesAll.Union(vm.DossierExtrapolateValuesInvalid).Select(p => p.Key)]);
         StoreValuesFile(vm.DossierRemoveValuesInvalid, Path.Combine(basePath, $"[{vm.DocProcess!.ProcessIdExternal}]_BL_Invalid.txt"),
            [.. vm.DossierExtrapolateValuesAll.Union(vm.DossierExtrapolateValuesInvalid).Select(p => p.Key)]);
      }

      // The global whitelist and blacklist are written for every caller, each omitting the other's
      // values.
      StoreValuesFileWhiteList(vm.DossierExtrapolateValuesGlobal, Path.Combine(basePath, "[Global]_WL_ALL.txt"),
         [.. vm.DossierRemoveValuesGlobal]);
      StoreValuesFile(vm.DossierRemoveValuesGlobal, Path.Combine(basePath, "[Global]_BL_ALL.txt"),
         [.. vm.DossierExtrapolateValuesGlobal.Select(p => p.Key)]);

      if (!vm.IsOriginDossierManager) return;

      // The tags file gets the current tags plus pending additions, with pending removals passed
      // as values to omit.
      var allTagValues = new List<string>();
      allTagValues.AddRange(vm.DossierCustomTags);
      allTagValues.AddRange(vm.TempCustomTagChanges);
      StoreValuesFile(allTagValues, Path.Combine(basePath, $"[{vm.DocProcess!.ProcessIdExternal}]_Tags.txt"),
         vm.TempCustomTagRemovals);
   }

   private void StoreValuesFile(List<string> valuesList, string file, List<string> valuesToOmit)
   {
      // Plain values are wrapped as pairs with null descriptions so both file kinds share one
      // routine.
      StoreValuesFileCore([.. valuesList.Select(p => new KeyValuePair<string, string?>(p, null))], file, valuesToOmit, includeDescription: false);
   }

   private void StoreValuesFileWhiteList(List<KeyValuePair<string, string?>> valuesList, string file, List<string> valuesToOmit)
   {
      StoreValuesFileCore(valuesList, file, valuesToOmit, includeDescription: true);
   }

   /// <summary>
   /// Deduplicates by key, then only when something is to be added or omitted reads the existing
   /// lines, merges them using the current local time as the timestamp, and writes back only when
   /// the merger reports a change. Failures are logged and not thrown, so one bad file does not
   /// stop the other files from being written.
   /// </summary>
   private void StoreValuesFileCore(List<KeyValuePair<string, string?>> valuesList, string file,
      List<string> valuesToOmit, bool includeDescription)
   {
      try
      {
         var valuesToStore = BwValuesFileMerger.DistinctByKey(valuesList);

         if (!File.Exists(file))
         {
            // Creates the file empty even when there is nothing to store, so after a call the file
            // exists.
            vm.ExecuteFileOperationWithRetry(() => File.WriteAllText(file, ""), "Create values file", file);
         }

         if (valuesToStore.Any() || valuesToOmit.Any())
         {
            var timestamp = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            var lines = Common.IO.EncodingTextFileHelper.ReadAllLines(file);
            var wlStrings = BwValuesFileMerger.MergeLines(lines, valuesToStore, valuesToOmit, includeDescription, timestamp, out var changed);
            if (changed)
            {
               vm.ExecuteFileOperationWithRetry(() => Common.IO.EncodingTextFileHelper.WriteAllLines(file, wlStrings.ToArray()), "Write values file", file);
            }

            // The count logged is the deduplicated input size, not the number of lines that
            // actually changed.
            vm.LogInformation($"Stored {valuesToStore.Count} new values with timestamps to {Path.GetFileName(file)}");
         }
      }
      catch (Exception ex)
      {
         vm.LogError(ex, $"Error storing new values to {Path.GetFileName(file)}");
      }
   }
}
