using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Aspose.Pdf.Devices;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Designer.Helper_Classes;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.DocumentViewerDialogViewModels
{
    /// <summary>
    /// View model of the document viewer: one page image of a test file with the zones of the
    /// results found on it. The zones are scaled to the pixel size of the page shown.
    /// </summary>
    public class DocumentViewerImageDialogViewModel : ViewModelBase
    {
        private string _header;
        private ImageSource _image;
        private int _pageIndex;
        private List<SelectionZone> _zones = new List<SelectionZone>();

        /// <summary>
        /// Loads the page image at once; the document, when given, brings the OCR results of its
        /// first medium.
        /// </summary>
        public DocumentViewerImageDialogViewModel(IAlternative alternative, string imgSrcPath, WorkflowDocument document, string header)
        {
            Alternative = alternative;
            Document = document;
            ImgSrcPath = imgSrcPath;
            _header = header;
            OcrResults = document?.Media?.FirstOrDefault()?.OcrResults;
            ShowImageCommand = new DelegateCommand(_ => ShowImage());
            ShowImage();
        }

        public IAlternative Alternative { get; set; }

        public WorkflowDocument Document { get; set; }

        /// <summary>
        /// The image file shown; ShowImageCommand loads it after a change.
        /// </summary>
        public string ImgSrcPath { get; set; }

        public List<OcrResult> OcrResults { get; set; }

        public DelegateCommand ShowImageCommand { get; }

        public string Header
        {
            get => _header;
            set
            {
                _header = value;
                OnPropertyChanged(nameof(Header));
            }
        }

        public ImageSource Image
        {
            get => _image;
            private set
            {
                _image = value;
                OnPropertyChanged(nameof(Image));
            }
        }

        public double ImageWidth => (_image as BitmapSource)?.PixelWidth ?? 0;

        public double ImageHeight => (_image as BitmapSource)?.PixelHeight ?? 0;

        /// <summary>
        /// The page (frame of a multi-page image) shown; changing it loads that page.
        /// </summary>
        public int PageIndex
        {
            get => _pageIndex;
            set
            {
                _pageIndex = value;
                OnPropertyChanged(nameof(PageIndex));
                ShowImage();
            }
        }

        public List<SelectionZone> Zones
        {
            get => _zones;
            set
            {
                _zones = value ?? new List<SelectionZone>();
                ScaleZones();
                OnPropertyChanged(nameof(Zones));
            }
        }

        private void ShowImage()
        {
            if (string.IsNullOrEmpty(ImgSrcPath) || !File.Exists(ImgSrcPath))
            {
                Image = null;
                return;
            }

            bool pdf = Path.GetExtension(ImgSrcPath).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
            using (var stream = pdf ? RenderPdfPage() : File.OpenRead(ImgSrcPath))
            {
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                Image = decoder.Frames[Math.Clamp(_pageIndex, 0, decoder.Frames.Count - 1)];
            }
            ScaleZones();
            OnPropertyChanged(nameof(ImageWidth));
            OnPropertyChanged(nameof(ImageHeight));
        }

        /// <summary>
        /// The decoder reads images only: the page of a PDF is rendered to a PNG first.
        /// </summary>
        private Stream RenderPdfPage()
        {
            using var pdf = new Aspose.Pdf.Document(ImgSrcPath);
            var png = new MemoryStream();
            new PngDevice(new Resolution(150)).Process(pdf.Pages[Math.Clamp(_pageIndex + 1, 1, pdf.Pages.Count)], png);
            png.Position = 0;
            return png;
        }

        private void ScaleZones()
        {
            foreach (var zone in _zones)
            {
                zone.ImgWidth = ImageWidth;
                zone.ImgHeight = ImageHeight;
                zone.RefreshZone();
            }
        }
    }
}
