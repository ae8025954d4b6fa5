using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls;
using Telerik.Windows.Documents.Fixed.Model;
using Telerik.Windows.Documents.Fixed.Model.Editing;

namespace Brateria.Enterprise.Designer.Helper_Classes
{
    /// <summary>
    /// Puts a diagram (a rules flow or a workflow) on a page of a fixed document, for its PDF export.
    /// </summary>
    public static class WorkflowExportHelper
    {
        /// <summary>
        /// A page of the size of the bounds (in diagram coordinates) showing the shapes and connections inside them, as
        /// they are drawn on the diagram's canvas, whatever the zoom and scroll of the view.
        /// </summary>
        public static RadFixedPage ExportDiagram(RadDiagram diagram, Rect bounds)
        {
            var page = new RadFixedPage { Size = bounds.Size };
            var canvas = diagram.Items.OfType<Visual>().Select(VisualTreeHelper.GetParent).OfType<Visual>().FirstOrDefault();
            if (canvas == null || bounds.IsEmpty)
            {
                return page;
            }

            var drawing = new DrawingVisual();
            using (var context = drawing.RenderOpen())
            {
                context.DrawRectangle(Brushes.White, null, new Rect(bounds.Size));
                context.DrawRectangle(new VisualBrush(canvas) { Viewbox = bounds, ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill }, null, new Rect(bounds.Size));
            }

            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(bounds.Width), (int)Math.Ceiling(bounds.Height), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(drawing);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var image = new MemoryStream();
            encoder.Save(image);
            image.Position = 0;
            new FixedContentEditor(page).DrawImage(image, bounds.Width, bounds.Height);
            return page;
        }
    }
}
