/*
 * Shows a tree of WorkflowDocument objects as a RadDiagram and lets the user open a node's media
 * file. GenerateRadDiagram clears the diagram, resets the column offsets for each depth, and walks
 * the tree depth-first. It places one shape per document, puts each depth on its own row, and
 * draws an arrow from each parent to each child. Selecting a shape writes its document to the view
 * model's SelectedDocument. The hyperlink inside a node opens that document's first media file
 * through the shell, or shows an error popup if the file does not exist.
 */
using Brateria.Enterprise.Common.Structures;
using Process = System.Diagnostics.Process;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs.StructureLogViewModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Diagrams.Core;

namespace Brateria.Enterprise.Designer.Views.Dialogs
{
    /// <summary>
    /// StructureLogDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class StructureLogDialog : RadWindow
    {
        /// <summary>
        /// Holds the next free X position for each tree depth, indexed by level. It is sized for
        /// levels 0 to 9.
        /// </summary>
        private int[] _offsetXArray;

        /// <summary>
        /// With 140-pixel shapes, a 180-pixel step leaves a 40-pixel gap between neighbouring
        /// shapes, both horizontally and vertically.
        /// </summary>
        private const int StepX = 180;
        private const int StepY = 180;
        private const int ShapeWidth = 140;
        private const int ShapeHeight = 140;

        //==================================================//
        //	constructors
        //==================================================//
        /// <summary>
        /// 初期化
        /// </summary>
        public StructureLogDialog(StructureLogDialogViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
            vm.Dialog = this;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        internal void GenerateRadDiagram(List<WorkflowDocument> docs)
        {

            this.diagram.Items.Clear();
            // Every level's column restarts at zero on each regeneration, so shapes from an
            // earlier call do not shift the new layout.
            _offsetXArray = new int[10];
            // Top-level documents start at depth 0 and Y = 0 with no parent shape, so they get no
            // incoming connection.
            GenerateDocumentShapes(docs, this.diagram, 0, 0, null);
            diagram.AutoFit(new Thickness(100), true);
        }

        private void GenerateDocumentShapes(List<WorkflowDocument> Documents, RadDiagram diagram, int offsetY
                                            , int level, IShape parentShape)
        {

            foreach (WorkflowDocument wfDoc in Documents)
            {
                RadDiagramShape newShape = new RadDiagramShape()
                {
                    Style = (Style)this.Resources["docNodeStyle"],
                    Width = ShapeWidth,
                    Height = ShapeHeight,
                    Position = new Point()
                    {
                        X = _offsetXArray[level],
                        Y = offsetY,
                    },
                };


                // Each list becomes a bullet block: the first item gets a leading "* ", and later
                // items are joined with CRLF plus " * ". An empty list yields just "* ". Text is
                // blue for documents with children and white otherwise.
                NodeData nodeData = new()
                {
                    DocumentTypes = "* " + string.Join("\r\n * ", wfDoc.DocumentTypes.Select(x => x.Name)),
                    MediaTitle = $"Media({wfDoc.Media.Count()}):",
                    MediaFile = "* " + string.Join("\r\n * ", wfDoc.Media.Select(x => Path.GetFileName(x.FileName))),

                    FontColor = wfDoc.Children.Any() ? new SolidColorBrush(Colors.Blue) : new SolidColorBrush(Colors.White),
                    Document = wfDoc,
                };

                // Content holds the display values for the node. DataContext holds the document
                // itself, which diagram_SelectionChanged reads back.
                newShape.Content = nodeData;

                newShape.DataContext = wfDoc;

                // Documents that have children get a black foreground and a GhostWhite background,
                // which sets parent nodes apart from leaves.
                if (wfDoc.Children.Any())
                {
                    newShape.Foreground = new SolidColorBrush(Colors.Black);
                    newShape.Background = new SolidColorBrush(Colors.GhostWhite);

                }

                if (parentShape != null)
                {
                    // The connection runs from the parent's bottom connector to this shape's top
                    // connector, with an arrow only at the child end.
                    var connection = new RadDiagramConnection()
                    {
                        Source = parentShape,
                        SourceConnectorPosition = "Bottom",
                        Target = newShape,
                        TargetConnectorPosition = "Top",
                        SourceCapType = CapType.None,
                        TargetCapType = CapType.Arrow1,
                    };
                    diagram.Items.Add(connection);
                }

                // Columns advance per depth, not per parent, so a child need not sit under its
                // parent. Example: root A has children B and C, and B has child D. A lands at
                // (0,0), B at (0,180), D at (0,360) and C at (180,180).
                _offsetXArray[level] += StepX;

                this.diagram.Items.Add(newShape);


                // Children are laid out before the next sibling, one row lower and one level
                // deeper, with this shape as their parent.
                if (wfDoc.Children.Any())
                    GenerateDocumentShapes(wfDoc.Children, diagram
                                           , (offsetY + StepY), (level + 1), newShape);
            }
        }

        private void diagram_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var vm = DataContext as StructureLogDialogViewModel;
            // If nothing is selected, or the selected item is not a shape (for example a
            // connection), the "as" casts give null and SelectedDocument becomes null.
            vm.SelectedDocument = (this.diagram.SelectedItem as RadDiagramShape)?.DataContext as WorkflowDocument;
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            var nodeData = (sender as Hyperlink).DataContext as NodeData;
            // Only the first media entry of the node's document is opened.
            var file = nodeData.Document.Media[0].FileName;
            if (File.Exists(file))
            {
                // UseShellExecute lets the operating system open the file with the application
                // associated with its type.
                ProcessStartInfo si = new System.Diagnostics.ProcessStartInfo()
                {
                    FileName = nodeData.Document.Media[0].FileName,
                    UseShellExecute = true
                };
                var process = Process.Start(si);
            }
            else
                MessageHandler.SendPopupError(Properties.Resources.Message_FileLoad_Title, string.Format(Properties.Resources.Message_Error_FileDoesNotExist, file));
        }
    }



    /// <summary>
    /// Display values set as each diagram node's Content: the bulleted document types and media
    /// file names, the media count title, the text brush, and the source document used by the
    /// hyperlink handler.
    /// </summary>
    public class NodeData
    {
        public string DocumentTypes { get; set; }
        public string MediaTitle { get; set; }
        public string MediaFile { get; set; }

        public WorkflowDocument Document { get; set; }

        public SolidColorBrush FontColor { get; set; }
    }

}
