/*
 * Edits a rectangular page `Region` on a 0–100 scale. The setters keep `LocX + Width` and `LocY +
 * Height` from exceeding 100. Each position or size change raises the static `RegionChanged` event
 * with an `Alternative` whose single word holds the region divided by 100.
 * `ConfigureRegionsCommand` is enabled only while `TestFileName` names an existing file; it opens
 * a document viewer on that file with the region marked. `XlsMaxRowCountVisibility` is visible
 * only when both it and `RegionCoordsVisibility` are `Visible`.
 */
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels
{
	#region

	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Windows;

	using Brateria.Enterprise.Common;
	using Brateria.Enterprise.Common.Interfaces;
	using Brateria.Enterprise.Common.Settings;
	using Brateria.Enterprise.Common.Structures;
	using Brateria.Enterprise.Common.UI.Gui;
	using Brateria.Enterprise.Designer.Properties;
	using Brateria.Enterprise.Designer.ViewModels.Dialogs.DocumentViewerDialogViewModels;
	using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
	using Brateria.Enterprise.Designer.Views.Dialogs;

	#endregion

	public class RegionViewModel : ViewModelBase
	{
		private DocumentViewerImageDialogViewModel _viewerVm;

		private string _testFileName;

		private Visibility _regionCoordsVisibility;

		private Visibility _xlsMaxRowCountVisibility;

		public RegionViewModel(Region region)
		{
			this.Region = region;
			// `_regionCoordsVisibility` keeps its default, which is `Visibility.Visible`, so the
			// row-count field depends only on this value until coordinates are hidden.
			this.XlsMaxRowCountVisibility = Visibility.Hidden;
		}

		/// <summary>
		/// The event is static, so subscribers receive changes from every `RegionViewModel`
		/// instance, not just one.
		/// </summary>
		public static event RegionChangedHandler RegionChanged;

		public string TestFileName
		{
			get
			{
				return this._testFileName;
			}
			set
			{
				this._testFileName = value;
				this.OnPropertyChanged("TestFileName");
				// The command's enabled state depends on the file name, so bound buttons must
				// re-query it.
				this.ConfigureRegionsCommand.InvalidateCanExecute();
			}
		}

		public Region Region { get; set; }

		public Visibility RegionCoordsVisibility
		{
			get
			{
				return this._regionCoordsVisibility;
			}
			set
			{
				this._regionCoordsVisibility = value;
				this.OnPropertyChanged("RegionCoordsVisibility");
				// `XlsMaxRowCountVisibility` is derived from this value, so its binding must
				// refresh as well.
				this.OnPropertyChanged("XlsMaxRowCountVisibility");
			}
		}

		public Visibility XlsMaxRowCountVisibility
		{
			get
			{
				// For example, if the row count is set `Visible` but coordinates are `Hidden`,
				// this returns `Hidden`.
				if (this._xlsMaxRowCountVisibility != Visibility.Visible
					|| this.RegionCoordsVisibility != Visibility.Visible)
				{
					return Visibility.Hidden;
				}
				return Visibility.Visible;
			}
			set
			{
				this._xlsMaxRowCountVisibility = value;
				this.OnPropertyChanged("XlsMaxRowCountVisibility");
			}
		}

		public int RegionLocX
		{
			get
			{
				return (int)this.Region.LocX;
			}
			set
			{
				this.Region.LocX = value;
				// Shrinks the width to fit, so the region never passes the right edge. For
				// example, `LocX` 70 with width 40 becomes width 30. This goes through the
				// `RegionWidth` setter, so `RegionChanged` fires twice.
				if ((int)this.Region.Width > 100 - value)
				{
					this.RegionWidth = 100 - value;
				}

				this.OnPropertyChanged("RegionLocX");
				this.OnRegionChanged();
			}
		}

		public int RegionLocY
		{
			get
			{
				return (int)this.Region.LocY;
			}
			set
			{
				this.Region.LocY = value;
				// Same clamp as for `LocX`: `LocY` 80 with height 30 becomes height 20.
				if ((int)this.Region.Height > 100 - value)
				{
					this.RegionHeight = 100 - value;
				}

				this.OnPropertyChanged("RegionLocY");
				this.OnRegionChanged();
			}
		}

		public int RegionWidth
		{
			get
			{
				return (int)this.Region.Width;
			}
			set
			{
				// A width that would pass 100 is dropped, but the notification still fires, so the
				// bound control snaps back to the stored width. For example, at `LocX` 60 a width
				// of 50 is rejected.
				if (value <= 100 - (int)this.Region.LocX)
				{
					this.Region.Width = value;
				}

				this.OnPropertyChanged("RegionWidth");
				this.OnRegionChanged();
			}
		}

		public int RegionHeight
		{
			get
			{
				return (int)this.Region.Height;
			}
			set
			{
				if (value <= 100 - (int)this.Region.LocY)
				{
					this.Region.Height = value;
				}

				this.OnPropertyChanged("RegionHeight");
				this.OnRegionChanged();
			}
		}

		public int RegionStep
		{
			get
			{
				return this.Region.Step;
			}
			set
			{
				this.Region.Step = value;
				this.OnPropertyChanged("RegionStep");
			}
		}

		public int XlsMaxRowCount
		{
			get
			{
				return this.Region.XlsMaxRowCount;
			}
			set
			{
				this.Region.XlsMaxRowCount = value;
				this.OnPropertyChanged("XlsMaxRowCount");
			}
		}

		public string SearchablePages
		{
			get
			{
				return this.Region.SearchablePages;
			}
			set
			{
				// An unchanged value is ignored. Because of the null check, the first assignment
				// always continues to validation.
				if (this.Region.SearchablePages != null && this.Region.SearchablePages.Equals(value))
				{
					return;
				}

				try
				{
					// The generated pages are discarded; the call only checks that the expression
					// is valid. If it throws, the old value is kept and no notification or message
					// appears.
					ProcessPagesGenerator.GenerateProcessPages(value, 5, this.RegionStep);

					this.Region.SearchablePages = value;
					this.OnPropertyChanged("SearchablePages");
				}
				catch (Exception)
				{
				}
			}
		}

		private DelegateCommand _configureRegionsCommand;

		public DelegateCommand ConfigureRegionsCommand
		{
			get
			{
				// Created on first access. It is enabled only when `TestFileName` is non-blank and
				// exists on disk.
				return this._configureRegionsCommand ?? (this._configureRegionsCommand =
					new DelegateCommand(p => { this.ShowRegions(); },
						p => !string.IsNullOrWhiteSpace(TestFileName) && File.Exists(this.TestFileName)));
			}
		}

		/// <summary>
		/// Shows the selected region in the document viewer
		/// </summary>
		private void ShowRegions()
		{
			try
			{
				// Create a line with the selected region
				OcrLine ocrLine = new OcrLine();
				// The region's 0–100 values are divided by 100 for the viewer.
				ocrLine.Words.Add(new OcrWord()
					{ Left = this.Region.LocX / 100, Top = this.Region.LocY / 100, Width = this.Region.Width / 100, Height = this.Region.Height / 100 });

				string imagePath = this.TestFileName;
				Alternative alternative = new Alternative { Line = ocrLine };

				// Create and show region selection dialog

				_viewerVm = new DocumentViewerImageDialogViewModel(alternative, imagePath, null, Path.GetFileName(TestFileName));
				
				// The viewer is shown non-modally and kept on top, with the application's first
				// window as owner.
				DocumentViewerImageDialog viewerDialog = new DocumentViewerImageDialog()
					{ IsTopmost = true, DataContext = _viewerVm };
				
				// The handler unsubscribes and clears `_viewerVm` when the viewer closes.
				viewerDialog.Closed += this.viewerDialog_Closed;
				viewerDialog.Owner = (System.Windows.Controls.ContentControl)Application.Current.Windows[0];
				viewerDialog.Show();
				// Mark area to show selected region in dialog
				List<Helper_Classes.SelectionZone> zones =
					new List<Helper_Classes.SelectionZone>()
						{ new Helper_Classes.SelectionZone(0, 0, alternative) };
				// Zones are set after `Show`, on the view model the open dialog is bound to. The
				// single zone marks the region's line.
				_viewerVm.Zones = zones;
			}
			catch (Exception)
			{
				// Any failure while building or showing the viewer ends in this one generic error
				// popup.
				MessageHandler.SendPopupError(Resources.Message_DocumentViewer_Title,
					Resources.Message_Error_DocumentViewer);
			}
		}


		private void viewerDialog_Closed(object sender, Telerik.Windows.Controls.WindowClosedEventArgs e)
		{
			DocumentViewerImageDialog fileViewerDialog = sender as DocumentViewerImageDialog;
			fileViewerDialog.Closed -= this.viewerDialog_Closed;
			this._viewerVm = null;
		}

		/// <summary>
		/// Builds the `Alternative` only when someone is subscribed. It uses the same divide-by-100
		/// scaling as `ShowRegions`, and the second argument is always null.
		/// </summary>
		internal void OnRegionChanged()
		{
			if (RegionChanged != null)
			{
				// Create a line with the selected region
				OcrLine ocrLine = new OcrLine();
				ocrLine.Words.Add(new OcrWord()
					{ Left = this.Region.LocX / 100, Top = this.Region.LocY / 100, Width = this.Region.Width / 100, Height = this.Region.Height / 100 });

				Alternative alternative = new Alternative { Line = ocrLine };
				RegionChanged(alternative, null);
			}
		}

		public delegate void RegionChangedHandler(IAlternative alternative, object notUsed);
	}
}
