/*
 * Page-selection settings that name pages with a page string and a step value, both saved as child
 * elements and read back through SettingsLoader. Validation checks that the string is not blank
 * and that ProcessPagesGenerator can expand it.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System.Xml;

namespace Brateria.Enterprise.Activities.Removal.Settings.PageRemovalType;

[Serializable]
public class PageRemovalTypeFixed: ActivityProcessType
{
    public PageRemovalTypeFixed()
    {
        // The defaults select page 1 with a step of 1.
        PagesToRemove = "1";
        Step = 1;
    }

    public string PagesToRemove { get; set; }
    public int Step { get; set; }

    public override XmlElement SaveToXml(XmlDocument xml)
    {
        XmlElement xeMain = base.SaveToXml(xml);

        XmlElement xeTemp;

        xeTemp = xml.CreateElement("PagesToRemove");
        xeTemp.InnerText = PagesToRemove;
        xeMain.AppendChild(xeTemp);

        xeTemp = xml.CreateElement("Step");
        xeTemp.InnerText = Step.ToString();
        xeMain.AppendChild(xeTemp);

        return xeMain;
    }
    public override ActivityProcessType LoadFromXml(XmlNode xnMain, bool optional)
    {
        base.LoadFromXml(xnMain, optional);

        PagesToRemove = SettingsLoader.LoadString(xnMain, "PagesToRemove", optional);
        Step = SettingsLoader.LoadInteger(xnMain, "Step", optional);

        return this;
    }
    public override List<ValidateResult> Validate()
    {
        var lsResult = new List<ValidateResult>();

        if (string.IsNullOrWhiteSpace(PagesToRemove))
            lsResult.Add(new ValidateResult("Page to remove string cannot be empty"));

        try
        {
            // A trial expansion with the fixed arguments 10 and 1 only tests whether parsing
            // throws; the result itself is discarded.
            ProcessPagesGenerator.GenerateProcessPages(PagesToRemove, 10, 1);
        }
        catch (Exception)
        {
            lsResult.Add(new ValidateResult("Pages to remove string is not valid"));
        }

        return lsResult;
    }


}
