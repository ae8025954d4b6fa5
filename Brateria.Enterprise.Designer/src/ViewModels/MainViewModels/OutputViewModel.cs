/*
 * Collects the text of every message and error sent through the four MessageHandler events into
 * one buffer that is exposed as Output. The popup variants drop the header and keep only the
 * content. ClearCommand empties the buffer.
 */
using System.Text;
using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows.Controls;
#pragma warning disable CS0169

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels;

public class OutputViewModel : ViewModelBase
{
    #region Fields

    private readonly StringBuilder _sb;
    private DelegateCommand _clearCommand;

    #endregion

    #region Constructors

    public OutputViewModel()
    {
        // The handlers are attached once per instance, and nothing in this class detaches them.
        MessageHandler.SendMessage += msg =>
        {
            HandleMessage(msg);
        };
        MessageHandler.SendPopupMessage += (header, content) =>
        {
            HandleMessage(content);
        };
        MessageHandler.SendError += HandleError;
        MessageHandler.SendPopupError += (header, content) =>
        {
            HandleError(content);
        };
        _sb = new StringBuilder();
    }

    #endregion

    #region Public properties

    /// <summary>
    /// Builds the whole text each time it is read; the setter discards whatever is assigned.
    /// </summary>
    public string Output { get => _sb.ToString(); set { } }
    /// <summary>
    /// Clearing raises the Output notice so bound views show the empty text.
    /// </summary>
    public DelegateCommand ClearCommand => _clearCommand ?? (_clearCommand = new DelegateCommand(p => { _sb.Clear(); OnPropertyChanged("Output"); }, p => true));

    #endregion

    #region Private methods

    /// <summary>
    /// Errors and plain messages are appended the same way, one line each, with no marker to tell
    /// them apart.
    /// </summary>
    private void HandleError(string msg)
    {
        _sb.AppendLine(msg);
        OnPropertyChanged("Output");
    }
    private void HandleMessage(string msg)
    {
        _sb.AppendLine(msg);
        OnPropertyChanged("Output");
    }

    #endregion
}
