/*
 * Wraps one browser-selected file as a row for the upload grid. It exposes the file's name and
 * size, and turns the integer Progress into display text and CSS colour variables. Only the values
 * 0 and 100 get their own text and colours; every other value counts as in progress.
 */
using Microsoft.AspNetCore.Components.Forms;

namespace Brateria.Enterprise.Portal.Pages
{
    public class FileUploadItem
    {
        public string? Name => this.Entry.Name;

        public long Size => this.Entry.Size;

        /// <summary>
        /// The size is shown in mebibytes with two decimals. For example, 3,145,728 bytes gives
        /// 3145728 / 1024 / 1024 = 3.00.
        /// </summary>
        public string SizeString => $"{this.Entry.Size / 1024.0 / 1024.0:0.00}";

        /// <summary>
        /// Any value other than 0 or 100, including negatives and values above 100, shows the fixed
        /// in-progress text.
        /// </summary>
        public string ProgressString => this.Progress switch
        {
            0 => "0%",
            100 => "100%",
            _ => "Laden..."
        };

        public string Color => this.Progress switch
        {
            0 => "var(--color-greydark)",
            100 => "var(--color-greendark)",
            _ => "var(--color-bluedark)"
        };

        public string ColorBg => this.Progress switch
        {
            0 => "var(--color-greylight)",
            100 => "var(--color-greenlight)",
            _ => "var(--color-bluelight)"
        };

        public int Progress { get; set; }

        public bool IsFinished { get; set; }

        public bool IsSelected { get; set; }

        public string? ErrDesc { get; set; }

        public IBrowserFile? Entry { get; set; }

        public long UploadedBytes { get; set; }
    }
}
