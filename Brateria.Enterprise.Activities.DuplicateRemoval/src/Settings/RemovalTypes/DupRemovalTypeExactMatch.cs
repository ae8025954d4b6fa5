/*
 * Mode object for local exact matching, with no options of its own: saving writes only the base
 * ActivityProcessType element that holds the type name, loading reads nothing, and validation adds
 * no results.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System.Xml;

namespace Brateria.Enterprise.Activities.DuplicateRemoval.Settings.RemovalTypes
{
    [Serializable]
     
    public class DupRemovalTypeExactMatch : DupRemovalTypeBase
    {
     

        public DupRemovalTypeExactMatch() : base()
        {
            
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xnMain = base.SaveToXml(xml);
            
          
            return xnMain;
        }

        public override ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            return this;
        }

        public override List<ValidateResult> Validate()
        {
            var validateResult = base.Validate();
           


            return validateResult;
        }

        
    }
}
