/*
 * Writes the fields of export documents as an XML tree, optionally passed through an XSL
 * transform, either to disk or back to the caller as a string in test mode. In Combined mode
 * ExportBatch sends the whole batch to ExportDocument and gets one file named after the first
 * document. In Separate mode it makes one single-document call per document. When the destination
 * is Documents, it attaches the written files to the workflow process. ExportDocument builds the
 * tree in memory, writes it to a .tmp file and moves that file onto the target name, retrying the
 * write up to five times.
 */
using Brateria.Enterprise.Activities.ExportGeneral.Settings;
using Brateria.Enterprise.Activities.ExportGeneral.Structures;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Xsl;

namespace Brateria.Enterprise.Activities.ExportGeneral;

public class ExporterXml(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
{
    public void ExportBatch(GeneralBatchStruct batchStruct, ExportSettings settings, int processId, IDocumentProcess docProcess)
    {
        progress.Report(new ProgressMessage(
            $"Exporting batch to xml",
            processId));
        switch (settings.ExportContentType)
        {
            case ExportSettings.ExportContentTypes.Combined:
                // All documents go into one file, whose path comes from the first document's
                // ExportFileName.
                ExportDocument(batchStruct.StatsExportDocs, settings, processId, false, false, docProcess);
                // ExportDocument leaves ExportFileName unchanged, so the batch name is the first
                // document's name as supplied.
                batchStruct.GenExportFileName = (batchStruct.StatsExportDocs.FirstOrDefault() as GeneralDocStruct).ExportFileName;
                foreach (var page in batchStruct.StatsExportDocs)
                {
                    (page as GeneralDocStruct).ExportFileName = null;
                }
                if (settings.ExportDestination == ExportSettings.ExportDestinations.Documents)
                {
                    docProcess.Attachments.Add(new WorkflowDocument(System.IO.Path.GetFileName(batchStruct.GenExportFileName), batchStruct.GenExportFileName)
                    {
                        OriginType = OriginTypes.GeneratedExportFile
                    });
                }
                break;
            case ExportSettings.ExportContentTypes.Separate:
                foreach (var page in batchStruct.StatsExportDocs)
                {
                    // Wraps each document in its own list so that every document gets its own
                    // file.
                    ExportDocument(new List<StatsExportDoc> { page }, settings, processId, false, false, docProcess);
                    if (settings.ExportDestination == ExportSettings.ExportDestinations.Documents)
                    {
                        // The attachment path comes from ExportName, not from ExportFileName.
                        docProcess.Attachments.Add(new WorkflowDocument(System.IO.Path.GetFileName(page.ExportName), page.ExportName)
                        {
                            OriginType = OriginTypes.GeneratedExportFile
                        });
                    }
                }
                break;
            default:
                throw new Exception("Unknown Xml Export Type: " + settings.ExportContentType.ToString());
        }
    }

    /// <summary>
    /// Returns the XML, or its XSL output, for the first document only, without writing files; an
    /// empty batch gives an empty string.
    /// </summary>
    public string ImportTestBatch(StatsExportBatch batchStruct, Common.Interfaces.IExportSettings iSettings)
    {
        var settings = iSettings as ExportSettings;
        foreach (var page in batchStruct.StatsExportDocs)
        {
            return ExportDocument(new List<StatsExportDoc> { page }, settings, 0, false, true, null);
        }
        return "";
    }



    /// <summary>
    /// Returns the XML text in test mode, and an empty string for no documents or after a
    /// successful write. A failed test run returns null; failures outside test mode are reported
    /// and rethrown.
    /// </summary>
    private string ExportDocument(ICollection<StatsExportDoc> docs, ExportSettings settings, int processId, bool bImportOriginal, bool isTest, IDocumentProcess docProcess)
    {
        var typeSettings = settings.ExportTypeSettings as ExportTypeSettingsXml;
        if (docs == null || docs.Count == 0) return "";
        try
        {
            var xmlStr = string.Empty;
            progress.Report(new ProgressMessage(
                $"Creating xml file:  " + (docs.First() as GeneralDocStruct).ExportFileName,
                processId));
            var encoding = Encoding.GetEncodings().First(p => p.DisplayName.Equals(settings.FileEncoding)).GetEncoding();
            var xmlDoc = new XmlDocument();
            // The declaration names the configured encoding, and XmlDocument.Save uses it when
            // writing the untransformed file.
            var xmldecl = xmlDoc.CreateXmlDeclaration("1.0", encoding.BodyName, null);
            xmlDoc.AppendChild(xmldecl);
            var xmlRoot = xmlDoc.CreateElement("export");
            var xmlRootVersion = xmlDoc.CreateAttribute("version");
            // The root's version attribute holds the version of the assembly running this code.
            xmlRootVersion.Value = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            xmlRoot.Attributes.Append(xmlRootVersion);
            xmlDoc.AppendChild(xmlRoot);

            var xmlDocs = xmlDoc.CreateElement("documents");
            foreach (GeneralDocStruct page in docs)
            {
                var xmlDocument = xmlDoc.CreateElement("document");
                var xmlFields = xmlDoc.CreateElement("fields");
                foreach (var fieldLink in page.DocumentContentType.FieldLinks)
                {
                    // Field names become element names, so a name that is not a valid XML name
                    // makes CreateElement throw, and the outer catch reports it.
                    var xmlField = xmlDoc.CreateElement(fieldLink.Name);
                    // Setting InnerText escapes markup characters by itself; ReplaceSpecialChars
                    // returns its input unchanged.
                    xmlField.InnerText = ReplaceSpecialChars(fieldLink.Value);
                    xmlFields.AppendChild(xmlField);
                }
                xmlDocument.AppendChild(xmlFields);
                xmlDocs.AppendChild(xmlDocument);
            }
            xmlRoot.AppendChild(xmlDocs);
            var xmlSettings = new XmlWriterSettings();
            var xTransformer = new XslCompiledTransform();

            xmlDoc.XmlResolver = null;//Do not resolve external resources
            //We don't want to remove the white space because it can create problems with the reader
            xmlDoc.PreserveWhitespace = true;
            // Indent and Encoding apply only to output written through an XmlWriter, which happens
            // only on the XSL paths.
            xmlSettings.Indent = true;

            //Ensure XML file is in the correct encoding
            xmlSettings.Encoding = encoding;
            if (isTest)
            {
                if (typeSettings.IsXslEnabled)
                {
                    // The transform reads a fresh parse of the serialized tree rather than the
                    // XmlDocument object.
                    using var sReader = new StringReader(xmlDoc.InnerXml);
                    using var xReader = XmlReader.Create(sReader);
                    xTransformer.Load(typeSettings.XslFileName);
                    using var sw = new StringWriter();
                    using (var xWriter = XmlWriter.Create(sw, xmlSettings))
                    {
                        xTransformer.Transform(xReader, xWriter);
                        // A StringWriter is UTF-16, so the writer declares utf-16; the declaration
                        // is rewritten here to name the configured encoding.
                        xmlStr = sw.ToString().Replace("encoding=\"utf-16\"?>", "encoding=\"" + encoding.BodyName + "\"?>");
                    }
                }
                else
                {
                    // Without XSL the test result is the serialized tree, with its declaration and
                    // no indentation.
                    return xmlDoc.InnerXml;
                }
            }
            else
            {
                
                // Only the first document's path is used, in both Combined and Separate mode.
                var page = docs.First() as GeneralDocStruct;
                var exportDir = System.IO.Path.GetDirectoryName(page.ExportFileName);

                if (settings.IsRequireFolderExists)
                {
                    if (!System.IO.Directory.Exists(exportDir)) 
                        throw new Exception("Folder doesn't exist: " + exportDir);
                }
                else
                {
                    System.IO.Directory.CreateDirectory(exportDir);
                }

                int tries = 0;

                // Each attempt rewrites the .tmp file from scratch; there are up to five attempts,
                // with a one-second pause after each of the first four failures.
                while (tries < 5)
                {
                    try
                    {
                        //Delete any temp file if any still exists
                        if (File.Exists(Path.ChangeExtension(page.ExportFileName, ".tmp")))
                        {
                            File.Delete(Path.ChangeExtension(page.ExportFileName, ".tmp"));
                        }
                        if (typeSettings.IsXslEnabled)
                        {
                            using var xStreamWriter = XmlWriter.Create(Path.ChangeExtension(page.ExportFileName, ".tmp"), xmlSettings);
                            xTransformer.Load(typeSettings.XslFileName);
                            xTransformer.Transform(xmlDoc, xStreamWriter);
                            // Closing flushes and releases the .tmp file before it is moved.
                            xStreamWriter.Close();
                        }
                        else
                        {                                
                            xmlDoc.Save(Path.ChangeExtension(page.ExportFileName, ".tmp"));
                        }

                        // Without IsOverwrite, an existing target makes File.Move throw; that
                        // counts as a failed attempt, and after the fifth failure the exception is
                        // rethrown.
                        if (settings.IsOverwrite && System.IO.File.Exists(page.ExportFileName))
                        {
                            System.IO.File.Delete(page.ExportFileName);
                        }
                        // The target name appears only once the .tmp file has been written
                        // completely.
                        System.IO.File.Move(Path.ChangeExtension(page.ExportFileName, ".tmp"), page.ExportFileName);
                        break;
                    }
                    catch (Exception ex)
                    {
                        progress.Report(new ProgressMessage(
                            $"Xml generation failed: " + ex.Message));
                        tries++;
                        if (tries < 5)
                        {
                            Thread.Sleep(1000);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            // Holds the transformed text after an XSL test run, otherwise the empty string.
            return xmlStr;
        }
        catch (Exception e)
        {
            // The error is always reported; outside test mode it is rethrown, so a failure left
            // after the retries above ends up here.
            progress.Report(new ProgressMessage(
           "Error generating xml for file " + (docs.First() as GeneralDocStruct).OriginalFileName + ". Message: " + e.Message,
           e, false, processId));
            if (!isTest)
            {
                throw;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the text unchanged.
    /// </summary>
    public string ReplaceSpecialChars(string sText)
    {
        return sText;
    }
}
