/*
 * Process-wide registry of callbacks. Code without a reference to the UI sends messages, errors,
 * confirmations, prompts, counters, status and log lines through it to whichever host registered a
 * handler. Each property is a plain get and set over a private static delegate, so a new
 * assignment replaces the previous handler, while "+=" on a property reads, combines and writes
 * back, adding a handler. A handler that was never assigned is null, so callers must check for
 * null or use ?.Invoke. A host must register its handlers before senders call them.
 */
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Common.UI.Gui;

public static class MessageHandler
{
    /// <summary>
    /// Every backing field starts null until a host assigns the matching property.
    /// </summary>
    private static System.Action _updateCurrentFieldError;
    private static System.Action<string> _message;
    private static System.Action<string> _messageRulesFlow;
    private static System.Action<string> _messageProcessFlow;
    private static System.Action<string, string> _popupMessage;
    private static System.Action<string> _error;
    private static System.Action<string> _errorRulesFlow;
    private static System.Action<string> _errorProcessFlow;
    private static System.Action<string, string> _popupError;
    private static System.Action<string> _fatalError;
    private static System.Func<string, string, bool> _confirm;
    private static System.Func<string, string, bool> _prompt;
    private static System.Action<string> _batchName;
    private static System.Action<string> _documentCounter;
    private static System.Action<string> _mediaCounter;
    private static System.Action<string> _configurationFilename;
    private static System.Action<int> _serviceStatus;
    private static System.Action<object> testResults;
    private static System.Action<TreeViewItemViewModel> _activeTreeViewItem;
    private static System.Action<string, int> _log;

    public static System.Action<string> SendMessage
    {
        get
        {
            return _message;
        }
        set
        {
            _message = value;
        }
    }

    public static System.Action<string> SendRulesFlowMessage
    {
        get
        {
            return _messageRulesFlow;
        }
        set
        {
            _messageRulesFlow = value;
        }
    }

    public static System.Action<string> SendProcessFlowMessage
    {
        get
        {
            return _messageProcessFlow;
        }
        set
        {
            _messageProcessFlow = value;
        }
    }

    /// <summary>
    /// Carries two strings per popup; the handler decides how to show them.
    /// </summary>
    public static System.Action<string, string> SendPopupMessage
    {
        get
        {
            return _popupMessage;
        }
        set
        {
            _popupMessage = value;
        }
    }

    public static System.Action<string> SendError
    {
        get
        {
            return _error;
        }
        set
        {
            _error = value;
        }
    }

    public static System.Action<string> SendRulesFlowError
    {
        get
        {
            return _errorRulesFlow;
        }
        set
        {
            _errorRulesFlow = value;
        }
    }

    public static System.Action<string> SendProcessFlowError
    {
        get
        {
            return _errorProcessFlow;
        }
        set
        {
            _errorProcessFlow = value;
        }
    }

    public static System.Action<string, string> SendPopupError
    {
        get
        {
            return _popupError;
        }
        set
        {
            _popupError = value;
        }
    }

    public static System.Action<string> SendFatalError
    {
        get
        {
            return _fatalError;
        }
        set
        {
            _fatalError = value;
        }
    }

    /// <summary>
    /// Unlike the Send actions, this returns the handler's bool, so the sender gets the user's
    /// answer back; with no handler, invoking it throws.
    /// </summary>
    public static System.Func<string, string, bool> SendConfirm
    {
        get
        {
            return _confirm;
        }
        set
        {
            _confirm = value;
        }
    }

    /// <summary>
    /// Returns a bool to the caller, like SendConfirm.
    /// </summary>
    public static System.Func<string, string, bool> SendPrompt
    {
        get
        {
            return _prompt;
        }
        set
        {
            _prompt = value;
        }
    }

    public static System.Action<string> SendCurrentBatch
    {
        get
        {
            return _batchName;
        }
        set
        {
            _batchName = value;
        }
    }

    public static System.Action<string> SendDocumentCounter
    {
        get
        {
            return _documentCounter;
        }
        set
        {
            _documentCounter = value;
        }
    }

    public static System.Action<string> SendMediaCounter
    {
        get
        {
            return _mediaCounter;
        }
        set
        {
            _mediaCounter = value;
        }
    }

    public static System.Action<string> SendConfigurationFilename
    {
        get
        {
            return _configurationFilename;
        }
        set
        {
            _configurationFilename = value;
        }
    }

    /// <summary>
    /// Passes an int status code to the host.
    /// </summary>
    public static System.Action<int> SendServiceStatus
    {
        get
        {
            return _serviceStatus;
        }
        set
        {
            _serviceStatus = value;
        }
    }

    /// <summary>
    /// Accepts any object, so the handler must cast to the type the sender uses.
    /// </summary>
    public static System.Action<object> SendTestResults
    {
        get
        {
            return testResults;
        }


        set
        {
            testResults = value;
        }
    }

    /// <summary>
    /// Supply there tree view item ( e.g. a SetupGuiViewModel )
    /// </summary>
    public static System.Action<TreeViewItemViewModel> SendActiveTreeViewItem
    {
        get
        {
            return _activeTreeViewItem;
        }
        set
        {
            _activeTreeViewItem = value;
        }
    }

    /// <summary>
    /// Takes a message and an int; both are passed to the handler unchanged.
    /// </summary>
    public static System.Action<string, int> Log
    {
        get
        {
            return _log;
        }
        set
        {
            _log = value;
        }
    }

    /// <summary>
    /// Takes no arguments; the handler must find the current field error itself.
    /// </summary>
    public static System.Action UpdateCurrentFieldError
    {
        get
        {
            return _updateCurrentFieldError;
        }
        set
        {
            _updateCurrentFieldError = value;
        }
    }
}
