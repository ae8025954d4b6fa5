/*
 * Cleans image files either with Magick.NET in process or by running an external command for each
 * file. The list overload of PerformCleanup builds an output name for each file and checks for
 * cancellation. In Internal and Predefined modes it loads one frame at a time, cleans it with the
 * single-image overload, writes it as a temporary TIFF beside the source, and then joins the pages
 * into the output file. The single-image overload works in a fixed order: predefined process, mono
 * conversion, scaling, resolution limits, deskew, trim, despeckle, line removal and rotation.
 * Command-line mode fills path placeholders in an argument template and passes the child's output
 * lines to the progress reporter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using ImageMagick;
using Brateria.Enterprise.Activities.ImageCleanup.Settings;
using Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters.Predefined;
using System.Diagnostics;
using Process = System.Diagnostics.Process;
using AlphaOption = ImageMagick.AlphaAction;

namespace Brateria.Enterprise.Activities.ImageCleanup
{

    public class ImageCleaner
	{

        /// <summary>
        /// Also called from the process output handlers, which .NET raises on thread-pool threads
        /// while a command runs.
        /// </summary>
        public IProgress<ProgressMessage> progress;



        private readonly CancellationToken _ct;
		private readonly int _processId;
        /// <summary>
        /// Reassigned from the settings argument for every file that PerformCleanup processes.
        /// </summary>
        private CleanupSettings _settings;



        /// <summary>
        /// processId is attached to the Normal-type messages that this instance reports for files,
        /// pages and command lines.
        /// </summary>
        public ImageCleaner(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
		{
			this.progress = progress;
			this._processId = processId;
			this._ct = ct;
		}

        /// <summary>
        /// Returns output paths in source order, one for each file that produced an output. A file
        /// is skipped when the CleanupProcess value matches no case, or when ExecuteCmdLine returns
        /// false. Cancellation is checked once per file, before work on that file starts, so a file
        /// already being processed runs to the end.
        /// </summary>
        public List<string> PerformCleanup(List<string> srcFiles, CleanupSettings settings)
        {
            // Output list
            var outFiles = new List<String>();

            // Loop through supplied source path file
            foreach(var filename in srcFiles)
            {

                // Create output file name based on input
                var outFilename = "";
                // The extension is compared in lowercase. "C:\in\A.PDF" becomes "C:\in\A_cp.pdf",
                // and "C:\in\scan.TIF" becomes "C:\in\scan_ct.TIF", keeping its original
                // extension.
                if (Path.GetExtension(filename).ToLower().Equals(".pdf"))
                    outFilename = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + "_cp" + ".pdf");
                else
                    outFilename = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + "_ct" + Path.GetExtension(filename));

                // Prepare arguments
                this._settings = settings;

                // Perform cancellation check
                _ct.ThrowIfCancellationRequested();

                // Switch the cleanup process mode
                switch (settings.CleanupProcess)
                {

                    // Execute commmand line execution of the cleanup
                    case CleanupProcess.CommandLine:
                        // With the code shown, ExecuteCmdLine returns true once the process has
                        // exited, whatever its exit code.
                        if (this.ExecuteCmdLine(filename, outFilename, settings.CmdLineFileName, settings.CmdLineArgs))
                            outFiles.Add(outFilename);
                        break;

                    // Perform the conversion directly in the program
                    case CleanupProcess.Internal:
                    case CleanupProcess.Predefined:

                        progress.Report(new ProgressMessage("Processing file " + Path.GetFileName(filename), this._processId, ProgressTypes.Normal));

                        // Reads only frame information, to count the pages. Pages are then loaded
                        // one at a time, so the whole document is never held in memory.
                        var imagesCount = MagickImageInfo.ReadCollection(filename).Count();

                        var outPages = new List<String>();

                        for(int i=0; i<imagesCount; i++)
                        {

                            // FrameIndex i together with FrameCount 1 loads only page i. i starts
                            // at 0, so Math.Max never changes it.
                            var magickReadSettings = new MagickReadSettings
                            {
                                FrameIndex = (uint)Math.Max(0, i),
                                FrameCount = 1
                            };

                            using (var image = new MagickImage(filename, magickReadSettings))
                            {
                                progress.Report(new ProgressMessage("Cleaning page " + (i + 1) +" of " + imagesCount, this._processId, ProgressTypes.Normal));

                                this.PerformCleanup(settings, image);
                                // The temporary name is the source path plus "_" and the page
                                // index, so "scan.pdf" page 0 becomes "scan.pdf_0". The page is
                                // always stored in TIFF format, whatever that name suggests.
                                image.Write(filename + "_" + i, MagickFormat.Tiff);
                                outPages.Add(filename + "_" + i);

                            }
                        }

                        // Build the output file from the cleaned pages
                        using (var images = new MagickImageCollection())
                        {
                            foreach (var item in outPages)
                                images.Add(new MagickImage(item));

                            // Magick.NET picks the output format from the extension of
                            // outFilename, so PDF input is written back as PDF.
                            images.Write(outFilename);

                            // Disposes the page images explicitly, before the collection itself is
                            // disposed.
                            foreach (var image in images)
                                image.Dispose();

                        }

                        // Remove the temporary page files
                        foreach (var item in outPages)
                            File.Delete(item);

                        outFiles.Add(outFilename);
                        break;

                    default:
                        break;
                }

            }

            return outFiles;
        }

        /// <summary>
        /// Perform the cleanup.
        /// </summary>
        /// <param name="workImage"></param>
        /// <param name="settings"></param>
        /// <returns></returns>
        public void PerformCleanup(CleanupSettings settings, IMagickImage workImage)
        {
            // Predefined process
            switch (settings.PredefinedProcessType)
            {
                case PredefinedProcessTypes.None:
                    break;

                case PredefinedProcessTypes.LZW_Contrast:
                    // The cast gives null when PredefinedProcess holds any type other than
                    // PredefLzwContrast.
                    ExecuteReadSoftImport(workImage, settings.PredefinedProcess as PredefLzwContrast);
                    break;
                    
                default:
                    // Any enum value not listed throws before the image has been changed.
                    throw new Exception("Invalid predefined process: " + settings.PredefinedProcessType.ToString());
            }

            // Convert color mode
            if(settings.ImageColorMode == ImageColorModes.Mono && workImage.Depth>1)
            {
                switch (settings.ConvertMonoSettings.MonoConversionMode)
                {

                    // Floyd-Steinberg dithering down to two gray levels. ContrastStretch(0) then
                    // spreads those two levels to full black and full white.
                    case MonoConversionModes.QuantizeDither:
                        var mQuantizeSettings = new QuantizeSettings
                        {
                            DitherMethod = DitherMethod.FloydSteinberg,
                            ColorSpace = ColorSpace.Gray,
                            Colors = 2
                        };

                        workImage.Quantize(mQuantizeSettings);
                        workImage.Depth = 1;
                        workImage.ContrastStretch(new Percentage(0));
                        break;

                    // Same as the dithered mode without dithering. Here the contrast stretch runs
                    // before the depth is set to 1.
                    case MonoConversionModes.QuantizeNoDither:
                        var mQuantizeSettings1 = new QuantizeSettings
                        {
                            DitherMethod = DitherMethod.No,
                            ColorSpace = ColorSpace.Gray,
                            Colors = 2
                        };
                        workImage.Quantize(mQuantizeSettings1);
                        workImage.ContrastStretch(new Percentage(0));
                        workImage.Depth = 1;
                        break;

                    case MonoConversionModes.Bilevel:
                        workImage.ColorType = ColorType.Bilevel;
                        workImage.Depth = 1;
                        break;

                    // Pixels above 30% of the quantum range become white and the rest become
                    // black. Only the depth is set afterwards.
                    case MonoConversionModes.Treshold:
                        workImage.Threshold(new Percentage(30));
                        workImage.Depth = 1;
                        break;

                    default:
                        break;
                }


            }

            // Apply resizing
            if (settings.RescalePerc != 100)
                workImage.Scale(new Percentage(settings.RescalePerc));
            
            // Check whether the resize is needed
            if ((settings.RescaleMaxHeight > 0) || (settings.RescaleMaxWidth > 0))
            {
                var geometry = new MagickGeometry((uint)Math.Max(0, settings.RescaleMaxWidth),(uint) Math.Max(0, settings.RescaleMaxHeight));
                geometry.IgnoreAspectRatio = false;

                // Resizes only when the image exceeds a limit that is set (above 0). The aspect
                // ratio is kept, so a 3000x2000 image with limits of 1500x1500 becomes 1500x1000.
                if(((settings.RescaleMaxWidth > 0)&&(settings.RescaleMaxWidth < workImage.Width))||((settings.RescaleMaxHeight > 0)&&(settings.RescaleMaxHeight < workImage.Height)))
                    workImage.Resize(geometry);
            }

            // Read resolution
            int oriRes;

            // Converts the density to DPI. 118 pixels per centimetre gives 118 * 2.54 = 299.72,
            // which the cast truncates to 299. Undefined units are treated as DPI. oriRes is read
            // once and used for all four limit checks below, even after a resample has changed the
            // density.
            switch(workImage.Density.Units)
            {
                case DensityUnit.PixelsPerInch:
                    oriRes = (int)workImage.Density.X;
                    break;

                case DensityUnit.PixelsPerCentimeter:
                    oriRes = (int)(workImage.Density.X * 2.54);
                    break;

                default:
                    oriRes = (int)workImage.Density.X;
                    break;
            }

            // Apply the resampling that changes the number of pixels in the image
            if ((settings.ResampleDpiUpperLimit > 0) && (oriRes > settings.ResampleDpiUpperLimit))
                workImage.Resample(new PointD(settings.ResampleDpiUpperLimit, settings.ResampleDpiUpperLimit));

            // The lower limit allows one DPI of tolerance, so 299 DPI against a limit of 300 is
            // not resampled (299 < 299 is false). Resample changes the pixel count, while the
            // density steps below change only the metadata.
            if ((settings.ResampleDpiLowerLimit > 0) && (oriRes < settings.ResampleDpiLowerLimit-1))
                workImage.Resample(new PointD(settings.ResampleDpiLowerLimit, settings.ResampleDpiLowerLimit));

            // Apply resampling that is used to specify the pixel density of the image
            if ((settings.DensityDpiUpperLimit > 0) && (oriRes > settings.DensityDpiUpperLimit))
                workImage.Density = new Density(settings.DensityDpiUpperLimit, DensityUnit.PixelsPerInch);

            // This check has no tolerance, so the same 299 DPI image still has its density set to
            // 300.
            if ((settings.DensityDpiLowerLimit > 0) && (oriRes < settings.DensityDpiLowerLimit))
                workImage.Density = new Density(settings.DensityDpiLowerLimit, DensityUnit.PixelsPerInch);

            // Straighen image
            if (settings.Deskew.IsEnabled == true)
                workImage.Deskew(new Percentage(40));

            // Trim black borders away
            if(settings.BlackBorderRemoval.IsEnabled)
                workImage.Trim();
            
            // Remove speckles
            if(settings.Despeckle.IsEnabled)
                workImage.Despeckle();

            // Remove horizontal lines
            if (settings.HorLineRemoval.IsEnabled)
            {
                // A Close (dilate, then erode) with a rectangle one pixel wide and six high. On
                // dark content over a light background, this removes dark horizontal strokes
                // thinner than the kernel's height.
                var morpSettings = new MorphologySettings
                {
                    Method = MorphologyMethod.Close,
                    Kernel = Kernel.Rectangle,
                    KernelArguments = "1x6",
                    Iterations = 1
                };

                workImage.Morphology(morpSettings);
            }

            // Remove vertical lines
            if (settings.VertLineRemoval.IsEnabled)
            {
                // A horizontal 4x1 kernel whose two middle cells are active. Closing with it
                // removes dark vertical strokes narrower than that span.
                var morpSettings = new MorphologySettings
                {
                    Method = MorphologyMethod.Close,
                    Kernel = Kernel.UserDefined,
                    KernelArguments = "4x1: 0,1,1,0",
                    Iterations = 1
                };

                workImage.Morphology(morpSettings);
            }

            // Rotate page
            if (settings.Rotation > 0)
                workImage.Rotate((double)settings.Rotation);

            // Reset page
            workImage.ResetPage();

        }


        /// <summary>
        /// Turns the image into a grayscale image without alpha and raises its contrast along a
        /// sigmoid curve. It then sets the depth and sets LZW compression and quality for the later
        /// write.
        /// </summary>
        private void ExecuteReadSoftImport(IMagickImage image, PredefLzwContrast settings)
        {
            image.Alpha(AlphaOption.Deactivate);
            image.ColorSpace = ColorSpace.Gray;

            // Reads the quantum range as text, for example "65535" in a 16-bit build. It is used
            // to express MidPoint as an absolute value.
            var imgFlags = int.Parse(image.FormatExpression("%[fx:quantumrange]"));

            // MidPoint is a percentage of the range. With 50 and 65535 the midpoint is 32767.5.
            image.SigmoidalContrast(settings.Contrast, settings.MidPoint/100f*imgFlags);

            // A negative Depth setting is clamped to 0. A depth of 1 also switches the color type
            // to bilevel.
            image.Depth = (uint)Math.Max(0, settings.Depth);

            if (image.Depth == 1)
                image.ColorType = ColorType.Bilevel;

            image.SetCompression(CompressionMethod.LZW);
            image.Quality = (uint)Math.Max(0, settings.CompressionQuality);

        }



        /// <summary>
        /// Placeholders that already carry quotes are replaced first, so "\"{INFILE}\"" is not
        /// quoted twice. Then bare {INFILE} and {OUTFILE} are replaced. For example, -i "{INFILE}"
        /// -o {OUTFILE} becomes -i "C:\a b.tif" -o "C:\a b_ct.tif".
        /// </summary>
        private bool ExecuteCmdLine(string srcFile, string outFile, string cmdFileName, string cmdArgs)
        { 

            cmdArgs = cmdArgs.Replace("\"{INFILE}\"", QuoteArgument(srcFile));
            cmdArgs = cmdArgs.Replace("\"{OUTFILE}\"", QuoteArgument(outFile));

            cmdArgs = cmdArgs.Replace("{INFILE}", QuoteArgument(srcFile));
            cmdArgs = cmdArgs.Replace("{OUTFILE}", QuoteArgument(outFile));
  
            Process p = new Process();
            p.StartInfo.FileName = cmdFileName;
            p.StartInfo.Arguments = cmdArgs;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;

            // Log the execution of the command line
            this.progress.Report(new ProgressMessage("Converting " + Path.GetFileName(srcFile) + " to " + Path.GetFileName(outFile) + " with command line: " + cmdFileName + " " + cmdArgs, this._processId, ProgressTypes.Normal));

            // The handlers are attached before Start, and the Begin*ReadLine calls come after it,
            // as asynchronous reading in .NET requires. WaitForExit() with no timeout also waits
            // until both redirected streams have been drained.
            p.OutputDataReceived += new DataReceivedEventHandler(process_OutputDataReceived);
            p.ErrorDataReceived += new DataReceivedEventHandler(process_ErrorDataReceived);

            p.Start();
            p.BeginErrorReadLine();
            p.BeginOutputReadLine();

            p.WaitForExit();

            return true;
        }

        // Quotes a value as a single command line argument, escaping embedded quotes
        private static string QuoteArgument(string value)
        {
            // Quotes the value following Windows argument rules. Backslashes before a quote are
            // doubled plus one, and trailing backslashes are doubled before the closing quote. Any
            // other backslashes stay literal. C:\dir\ becomes "C:\dir\\", a"b becomes "a\"b", and
            // null becomes "".
            var sb = new StringBuilder("\"");
            var backslashes = 0;

            foreach (var c in value ?? "")
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                    sb.Append('\\', backslashes * 2 + 1);
                else
                    sb.Append('\\', backslashes);

                backslashes = 0;
                sb.Append(c);
            }

            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }



        /// <summary>
        /// Null data marks the end of the stream, and empty lines are skipped as well. Each
        /// remaining line is reported and echoed to the console.
        /// </summary>
        private void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                progress.Report(new ProgressMessage(e.Data));
                Console.WriteLine("=> " + e.Data);
            }
        }

        private void process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                // Each stderr line is reported with an exception built from the same text, and
                // echoed with an "Error:" prefix.
                progress.Report(new ProgressMessage(e.Data, new Exception(e.Data)));
                Console.WriteLine("Error:" + e.Data);
            }
        }


    }

}
