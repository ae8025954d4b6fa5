/*
 * Represents a registration mark, a point that stays inside its zone's region. Here X and Y move
 * the mark point (PositionX and PositionY, percentages of the image) instead of the rectangle,
 * clamped to the region's bounds. XPerc and YPerc apply the same clamp to raw percentages.
 * ResetPosition asks the zone engine to find the mark on CurrentImage and moves the point there
 * through those setters. Setting Type to Registration also disables the inherited zone test
 * command.
 */
using System.Collections.Generic;
using System.Threading;
using Brateria.Enterprise.Activities.Recognition.Engines;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Telerik.Windows.Controls;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels
{
    public class LocatorZoneRegFieldMarkViewModel : LocatorZoneItemViewModel
    {
        public LocatorZoneRegFieldMarkViewModel(int imgWidth, int imgHeight, IZoneLocatorRegField field, List<IZoneLocatorItem> fields, string srcFile, ZoneLocatorTemplateDialogViewModel parent) : base(imgWidth, imgHeight, field, fields, srcFile, parent)
        {
            Type = ZoneLocatorFieldTypes.Registration;
        }

        /// <summary>
        /// The constructor accepts only registration fields, so this cast succeeds unless Settings
        /// is later replaced.
        /// </summary>
        public IZoneLocatorRegField Field => Settings as IZoneLocatorRegField;

        /// <summary>
        /// Overrides the base rectangle position: X moves the mark, while the region itself is
        /// edited through the inherited Region* properties. Example: with a region at LocX 10 and
        /// Width 20 on an 800 px image, 40 px (5%) pins PositionX at 10, and 240 px (30%) is stored
        /// as 30.
        /// </summary>
        public override double X
        {
            get => ImgWidth / 100 * Field.PositionX;
            set
            {
                if (value / ImgWidth * 100 < Settings.Region.LocX)
                {
                    Field.PositionX = Settings.Region.LocX;
                    OnPropertyChanged("X");
                }
                else if (value / ImgWidth * 100 > Settings.Region.Width + Settings.Region.LocX)
                {
                    Field.PositionX = Settings.Region.Width + Settings.Region.LocX;
                    OnPropertyChanged("X");
                }
                else
                {
                    Field.PositionX = value / ImgWidth * 100;
                    OnPropertyChanged("X");
                }
            }
        }

        /// <summary>
        /// Same clamping on the vertical axis, between LocY and LocY + Height.
        /// </summary>
        public override double Y
        {
            get => ImgHeight / 100 * Field.PositionY;
            set
            {
                if (value / ImgHeight * 100 < Settings.Region.LocY)
                {
                    Field.PositionY = Settings.Region.LocY;
                    OnPropertyChanged("Y");
                }
                else if (value / ImgHeight * 100 > Settings.Region.Height + Settings.Region.LocY)
                {
                    Field.PositionY = Settings.Region.Height + Settings.Region.LocY;
                    OnPropertyChanged("Y");
                }
                else
                {
                    Field.PositionY = value / ImgHeight * 100;
                    OnPropertyChanged("Y");
                }
            }
        }

        /// <summary>
        /// Percentage form of X for direct entry. It also raises X so the point on the canvas
        /// follows.
        /// </summary>
        public double XPerc
        {
            get => Field.PositionX;
            set
            {
                if (value < Settings.Region.LocX)
                {
                    Field.PositionX = Settings.Region.LocX;
                    OnPropertyChanged("X");
                    OnPropertyChanged("XPerc");
                }
                else if (value > Settings.Region.Width + Settings.Region.LocX)
                {
                    Field.PositionX = Settings.Region.Width + Settings.Region.LocX;
                    OnPropertyChanged("X");
                    OnPropertyChanged("XPerc");
                }
                else
                {
                    Field.PositionX = value;
                    OnPropertyChanged("X");
                    OnPropertyChanged("XPerc");
                }
            }
        }

        /// <summary>
        /// Percentage form of Y, clamped and notified like XPerc.
        /// </summary>
        public double YPerc
        {
            get => Field.PositionY;
            set
            {
                if (value < Settings.Region.LocY)
                {
                    Field.PositionY = Settings.Region.LocY;
                    OnPropertyChanged("Y");
                    OnPropertyChanged("YPerc");
                }
                else if (value > Settings.Region.Height + Settings.Region.LocY)
                {
                    Field.PositionY = Settings.Region.Height + Settings.Region.LocY;
                    OnPropertyChanged("Y");
                    OnPropertyChanged("YPerc");
                }
                else
                {
                    Field.PositionY = value;
                    OnPropertyChanged("Y");
                    OnPropertyChanged("YPerc");
                }
            }
        }

        private DelegateCommand _resetPositionCommand;
        /// <summary>
        /// Always executable; created on first access and cached.
        /// </summary>
        public DelegateCommand ResetPositionCommand
        {
            get
            {
                if (_resetPositionCommand is null)
                {
                    _resetPositionCommand = new DelegateCommand((obj) =>
                    {
                        ResetPosition();
                    },
                        obj => true);
                }
                return _resetPositionCommand;
            }
        }

        /// <summary>
        /// Moves the point to the mark the engine detects on CurrentImage. Assigning through XPerc and
        /// YPerc runs their clamping, so a detection outside the region lands on its edge. A mark
        /// that is not found leaves the point where it was. Engine exceptions are not caught here.
        /// </summary>
        private void ResetPosition()
        {
            CancellationTokenSource cancelSource = new CancellationTokenSource();
            ConsoleProgress<ProgressMessage> outputProgress = new ConsoleProgress<ProgressMessage>((data =>
            {
                SendMessage(data);
            }));

            ZoneEngineAbbyy tokenizeEngine = new ZoneEngineAbbyy(outputProgress, 0, cancelSource.Token);
            // Only Item1 of the returned tuple is read.
            var result = tokenizeEngine.GetRegistrationPointPosition(CurrentImage, Field);
            if (result.Item1 != null)
            {
                // X is set before Y, and each axis is clamped separately against the region.
                XPerc = result.Item1.LocX;
                YPerc = result.Item1.LocY;
            }
        }

        private void SendMessage(ProgressMessage data)
        {
        }
    }
}
