/*
 * Kinds of pattern a rule can match on, ranging from mail fields and PDF traits to file names,
 * folder names and date periods. Only some members carry a Description attribute.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Core.Settings
{
    public enum RulePatternTypes
    {
        [Description("All - Patterns are ignored")]
        All,            //0

        From,       //1
        To,       //2
        Subject,        //3
        Body,               //4
        /// <summary>
        /// The explicit 6 leaves value 5 unused. Each later member counts up from here, so
        /// DatePeriod ends at 22.
        /// </summary>
        [Description("PDF - Protected")]
        PdfProtected = 6,   //6
        [Description("PDF - Signed")]
        PdfSigned,      //7
        [Description("PDF - Image + Text")]
        PdfText,        //8
        [Description("Locator")]
        Locator,        //9
        [Description("Attachment Count Include")]
        AttCountInclude,    //10
        [Description("Attachment Count Exclude")]
        AttCountExclude,       //11
        [Description("Mail folder")]
        MailFolder,        //12
        [Description("Script")]
        Script,        //13
        BodyHtml,        //14
        [Description("Batch Import Field")]
        BatchImportField,    //15
        FileName,           //16
        FolderName,         //17
        ParentFolderLvl1, //18
        ParentFolderLvl2, //19
        ParentFolderLvl3, //20
        FileExtension,  //21
        DatePeriod, //22
    }

}
