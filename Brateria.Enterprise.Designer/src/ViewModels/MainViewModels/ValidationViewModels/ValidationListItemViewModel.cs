/*
 * Wraps one ValidateResult as a row in the validation list. The string "EMPTY" in ErrString marks
 * the placeholder row that ValidationListViewModel adds when there are no results; for it every
 * text column is blank, no icon is shown and GoToError does nothing. For real rows, GoToError
 * reports the error text and raises the static GotoValidationError event with the result as
 * sender.
 */
using System;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationViewModels
{
    public class ValidationListItemViewModel : TreeViewItemViewModel
    {
        /// <summary>
        /// The event is static, so one subscriber hears from every row of every list, and any
        /// handler added stays referenced by the class until removed.
        /// </summary>
        public static event GotoValidationErrorHandler GotoValidationError;

        public ValidationListItemViewModel(ValidateResult result, TreeViewItemViewModel parent)
            : base(parent, false, result.ErrString)
        {
            Result = result;
        }

        public ValidateResult Result { get; set; }

        /// <summary>
        /// Weight is passed through without the "EMPTY" check, so the placeholder row still reports
        /// whatever weight its result carries.
        /// </summary>
        public ValidateResult.Weights Weight => Result.Weight;

        public string Description => Result.ErrString.Equals("EMPTY") ? "" : Result.ErrString;

        public string ObjectName => Result.ErrString.Equals("EMPTY") ? "" : Result.ObjectName;
        public string ObjectTypeString => Result.ErrString.Equals("EMPTY") ? "" : Result.ObjectTypeString;
        public string ObjectGroup => Result.ErrString.Equals("EMPTY") ? "" : Result.ObjectType.ToString();

        public string ImageSrc
        {
            get
            {
                if (Result.ErrString.Equals("EMPTY"))
                    return null;

                switch (Result.Weight)
                {
                    case ValidateResult.Weights.Error:
                        return "/Brateria.Enterprise.Designer;component/Images/error.png";
                       
                    case ValidateResult.Weights.Warning:
                        return "/Brateria.Enterprise.Designer;component/Images/warning.png";
                        
                    default:
                        // Any weight other than Error or Warning throws when a view reads the
                        // icon.
                        throw new Exception("Invalid weight");
                }
            }
        }


        public void GoToError()
        {
            if (Result.ErrString.Equals("EMPTY"))
                return;

            MessageHandler.SendError(Result.ErrString);
            OnGotoValidationError();
        }

        protected void OnGotoValidationError()
        {
            // The ValidateResult is passed as sender, with null event arguments.
            GotoValidationError?.Invoke(Result, null);
        }
    }
}
