/*
 * Embeds every font of a Foxit PDF document by driving the SDK's progressive embedding until it
 * reports 100 percent progress or a finished state. An error state raises an exception. Any
 * exception whose message contains "not supported" is caught and ignored, so the method then
 * returns normally with embedding left incomplete.
 */
using foxit.pdf;
using System;

namespace Brateria.Enterprise.Activities.ZoneRemoval.Common
{
    internal class FontEmbedder
    {
        internal static void StartEmbedAllFonts(PDFDoc pdfDoc)
        {
            try
            {
                foxit.common.Progressive stateEmbeddingFonts = pdfDoc.StartEmbedAllFonts(null);

                // The loop has no iteration limit; it ends only on 100 percent progress, on
                // e_Finished, on e_Error, or when Continue throws.
                while (true)
                {
                    int progressRate = stateEmbeddingFonts.GetRateOfProgress();

                    if (progressRate == 100)
                    {
                        break;
                    }

                    foxit.common.Progressive.State thisState = stateEmbeddingFonts.Continue();

                    if (thisState == foxit.common.Progressive.State.e_Finished)
                    {
                        break;
                    }
                    else if (thisState == foxit.common.Progressive.State.e_Error)
                    {
                        // This message does not contain "not supported", so the filter below lets
                        // it through to the caller.
                        throw new System.Exception("An error occurred during font embedding.");
                    }
                }
            }
            catch (System.Exception ex) when (ex.Message.Contains("not supported"))
            {
                // Workaround for Foxit SDK exception regarding unsupported operations.
            }
        }
    }
}
