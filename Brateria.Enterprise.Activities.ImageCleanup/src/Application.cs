/*
 * Reads cleanup settings from the XML file named by the second command-line argument and sets up a
 * cancellation source and a progress object. Each progress message goes to SendMessage, which
 * prints it to the console with a prefix for its type.
 */
using System;
using ImageMagick;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.ImageCleanup.Settings;
using Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters.Abbyy;
using System.Threading;

namespace Brateria.Enterprise.Activities.ImageCleanup
{
    public class Application
    {

        private static void Main(string[] args)
        {

            // Cancellation token
            var cts = new CancellationTokenSource();
            var ct = cts.Token;
                
            // Settings
            var settings = ObjectXmlSerializer.DeSerializeObjectFromFile<CleanupSettings>(args[1]);

            // Remote progress object
            var progress = new ConsoleProgress<ProgressMessage>(data => { SendMessage(data);});

        }

        /// <summary>
        /// Message, Block and Error lines are printed with prefixes. Every other type, such as
        /// Normal, prints nothing.
        /// </summary>
        private static void SendMessage(ProgressMessage message)
        {
            switch (message.Type)
            {
                case ProgressTypes.Message:
                    Console.WriteLine("MSG:"+message.Text);
                    break;

                case ProgressTypes.Block:
                    Console.WriteLine("BLOCK:" + message.Text);
                    break;

                case ProgressTypes.Error:
                    Console.WriteLine("ERR:" + message.Text);
                    break;

                default:
                    break;
            }

        }

    }

}
