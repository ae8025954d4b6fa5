using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Common.Interfaces
{
    /// <summary>
    /// An object which represents the result of validating a specified entity. It stores
    /// error information and sub results
    /// </summary>
    public class ValidateResult
    {
        #region CTOR
        /// <summary>
        /// Creates a new entity
        /// </summary>
        /// <param name="errString"></param>
        public ValidateResult( string errString, Weights weight, ObjectTypes objectType, List<Guid> parentIds = null )
        {
            // bool defaults to false, so every constructor yields an invalid result. Callers must
            // set IsValid to true themselves.
            ObjectType = objectType;
            IsValid = false;
            ErrString = errString;
            Weight = weight;
            Results = new List<ValidateResult>();
            // Keeps the caller's list reference. The other constructors leave ParentIds null, so
            // readers must check for null.
            ParentIds = parentIds;
        }

        /// <summary>
        /// Creates a new entity
        /// </summary>
        /// <param name="errString"></param>
        public ValidateResult( string errString, Weights weight )
        {
            // ObjectType is left at its default, ObjectTypes.None.
            ErrString = errString;
            Weight = weight;
            Results = new List<ValidateResult>();
        }

        /// <summary>
        /// Create a new entity
        /// </summary>
        /// <param name="message"></param>
        public ValidateResult( string message )
        {
            // Weight is left at its default, Weights.Error, because Error is the first enum member
            // with value 0. ObjectType stays None.
            ErrString = message;
            Results = new List<ValidateResult>();
        }
        #endregion

        #region Properties
        /// <summary>
        /// The id of the object of concern
        /// </summary>
        public Guid ObjectId { get; set; }

        /// <summary>
        /// The weight of the error
        /// </summary>
        public Weights Weight { get; set; }

        /// <summary>
        /// The type of object of concern
        /// </summary>
        public ObjectTypes ObjectType { get; set; }

        /// <summary>
        /// Whether the object of concern is valid
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// The error description
        /// </summary>
        public string ErrString { get; set; }

        /// <summary>
        /// Textual description of the type of object of concern
        /// </summary>
        public string ObjectTypeString { get; set; }

        /// <summary>
        /// The name of the object of concern
        /// </summary>
        public string ObjectName { get; set; }

        /// <summary>
        /// Sub validation results
        /// </summary>
        public List<ValidateResult> Results;
        #endregion

        /// <summary>
        /// List of ids of parent objects
        /// </summary>
        public List<Guid> ParentIds;

        #region Nested Types
        /// <summary>
        /// Error weights
        /// </summary>
        public enum Weights
        {
            /// <summary>
            /// Error must stay first: it is the value any unset Weight takes. Reordering these
            /// members changes that default and every stored numeric value.
            /// </summary>
            Error,

            Warning,

            Information,

            None,
        }

        /// <summary>
        /// Object of concern
        /// </summary>
        public enum ObjectTypes
        {
            /// <summary>
            /// None
            /// </summary>
            None,

            /// <summary>
            /// Config Rule
            /// </summary>
            Rule,

            /// <summary>
            /// Config Account
            /// </summary>
            Account,

            /// <summary>
            /// Root Configuration
            /// </summary>
            Configuration,

            /// <summary>
            /// Configuration logging
            /// </summary>
            Logging,

            /// <summary>
            /// System License
            /// </summary>
            License,

            /// <summary>
            /// Accounts Collection
            /// </summary>
            Accounts,

            /// <summary>
            /// Rules Collection
            /// </summary>
            Rules,

            /// <summary>
            /// A final exportable activity type e.g. export object, send mail etc.
            /// </summary>
            Activity,

            /// <summary>
            /// Export configuration property
            /// </summary>
            Export,

            /// <summary>
            /// Database reference
            /// </summary>
            Locator,

            /// <summary>
            /// Dervidation Table settings
            /// </summary>
            Database,

            /// <summary>
            /// A validation rule e.g. valid the same date with a boolean result
            /// </summary>
            ValidationRule,

            /// <summary>
            /// A property which modifies the value of a field result e.g. calculate the next multiple of 5 after a number
            /// </summary>
            FieldFormatter,

            /// <summary>
            /// A settings profile which is independant of the connection string.
            /// </summary>
            Profile,
            /// <summary>
            /// Automated activity containers
            /// </summary>
            Project,
            /// <summary>
            /// Members take sequential numeric values. Inserting a new member before RulesFlow
            /// shifts its value, so append new members at the end.
            /// </summary>
            Reporting,
            Workflow,
            
            Department,

            /// <summary>
            /// Rules flow
            /// </summary>
            RulesFlow,

            BaseRecognition,

            Extraction,

            /// <summary>
            /// A setting of the configuration that is none of the kinds above, such as a linked project
            /// </summary>
            Setting,

            /// <summary>
            /// Extraction field
            /// </summary>
            Field,

            /// <summary>
            /// A script of the project's scripting
            /// </summary>
            Script
        }
        #endregion
    }
}
