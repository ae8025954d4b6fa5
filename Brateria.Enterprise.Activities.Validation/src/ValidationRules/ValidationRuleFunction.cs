/*
 * Validates an alternative by handing it to a function object (IBAN, SSN or VAT) selected by
 * FunctionType. FunctionType and FunctionTypeObject are kept in step: setting a new type builds a
 * fresh object of the matching class, and assigning an object copies its type back. SaveToXml
 * writes the type as an integer followed by the object's own XML. LoadFromXml sets the type first,
 * which creates the object, and then lets that object read its nested element.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.ValidationRuleFunctions;
using System;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;


namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationRules
{
    [Serializable]
    public class ValidationRuleFunction : ValidationRuleBase
    {




        private FunctionBase _function;
        private ValidationRuleFunctionTypes _validationRuleFunctionType;

        #region Constructor
        public ValidationRuleFunction()
            : base()
        {
            // Goes through the FunctionType setter, which builds a function object only when the
            // value differs from the current one.
            FunctionType = ValidationRuleFunctionTypes.Iban;
        }
        #endregion Constructor

        #region Properties
        public override ValidationRuleTypes ValidationRuleType { get; } = ValidationRuleTypes.Function;

        public FunctionBase FunctionTypeObject
        {
            get { return _function; }
            set
            {
                _function = value;
                // Assigning null clears the object but leaves the recorded type as it was.
                if (value != null)
                    _validationRuleFunctionType = value.FunctionType;
            }
        }

        /// <summary>
        /// Excluded from XmlSerializer output; SaveToXml writes it explicitly as an integer
        /// instead.
        /// </summary>
        [XmlIgnore]
        public ValidationRuleFunctionTypes FunctionType
        {
            get { return _validationRuleFunctionType; }
            set
            {
                // Assigning the current type again keeps the existing object and its settings. For
                // example, LoadFromXml reuses the object when the saved type matches the current
                // one.
                if (_validationRuleFunctionType != value)
                {
                    _validationRuleFunctionType = value;
                    switch (_validationRuleFunctionType)
                    {
                        case ValidationRuleFunctionTypes.Iban:
                            FunctionTypeObject = new FunctionIban();
                            break;
                        case ValidationRuleFunctionTypes.Ssn:
                            FunctionTypeObject = new FunctionSsn();
                            break;
                        case ValidationRuleFunctionTypes.Vat:
                            FunctionTypeObject = new FunctionVat();
                            break;
                        default:
                            // Any value outside the three handled types throws, and the current
                            // type has already been overwritten by then.
                            throw new NotImplementedException("Unknown ocr engine type: " + _validationRuleFunctionType.ToString());
                    }
                }
            }
        }
        #endregion Properties


        #region Methods
        public override IValidationRuleResult ValidateAlternatives(WorkflowDocument doc, IExtractionResult field, IAlternative currAlternative, IValidationRuleField subField, IDocumentProcess docProcess, IProgress<ProgressMessage> progress, CancellationToken ct, SettingsProfile validationSettings = null)
        {
            // When there is no document process, process id 0 is passed to the function.
            return FunctionTypeObject.Validate(doc, field, currAlternative, docProcess?.ProcessId ?? 0, progress, ct);                        
        }


        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xeSub;

            var xeMain = base.SaveToXml(xml);

            xeSub = xml.CreateElement("FunctionType");
            // Saved as the numeric enum value, so saved settings depend on the enum's numbering
            // staying the same.
            xeSub.InnerText = ((int)FunctionType).ToString();
            xeMain.AppendChild(xeSub);

            // LoadFromXml reads this nested element back from a child named FunctionTypeObject.
            xeMain.AppendChild(FunctionTypeObject.SaveToXml(xml));

            return xeMain;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            // The type must be set before the next line so that the object loading its settings is
            // of the matching class.
            FunctionType = (ValidationRuleFunctionTypes)SettingsLoader.LoadInteger(xnMain, "FunctionType", optional);
            FunctionTypeObject.LoadFromXml(xnMain.SelectSingleNode("FunctionTypeObject"), optional);

            return this;
        }
        #endregion Methods
    }
}
