using System;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels;

/// <summary>Raised before the main view model changes the page it shows.</summary>
public delegate void ViewModelChangedHandler(object sender, EventArgs e);

/// <summary>Raised when the user asks to go to the item of a validation result.</summary>
public delegate void GotoValidationErrorHandler(ValidateResult result, object b);

/// <summary>Raised when new log lines have been read.</summary>
public delegate void TextLinesFilledHandler(string serverName, object b);
