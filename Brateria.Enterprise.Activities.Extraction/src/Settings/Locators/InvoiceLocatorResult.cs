using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System;
using System.IO;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
	/// <summary>
	/// Invoice locator result settings
	/// </summary>
	[Serializable]
	public class InvoiceLocatorResult : IInvoiceLocatorResult
	{
		/// <summary>
		/// Get or set the net amount
		/// </summary>
		public IAlternative NetAmount0 { get; set; }

		/// <summary>
		/// Get or set the net amount
		/// </summary>
		public IAlternative NetAmount1 { get; set; }

		/// <summary>
		/// Get or set the net amount
		/// </summary>
		public IAlternative NetAmount2 { get; set; }

		/// <summary>
		/// Get or set the net amount
		/// </summary>
		public IAlternative NetAmount3 { get; set; }

		/// <summary>
		/// Get or set the net amount
		/// </summary>
		public IAlternative NetAmount4 { get; set; }

		/// <summary>
		/// Get or set the tax amount
		/// </summary>
		public IAlternative TaxAmount1 { get; set; }

		/// <summary>
		/// Get or set the tax amount
		/// </summary>
		public IAlternative TaxAmount2 { get; set; }

		/// <summary>
		/// Get or set the tax amount
		/// </summary>
		public IAlternative TaxAmount3 { get; set; }

		/// <summary>
		/// Get or set the tax amount
		/// </summary>
		public IAlternative TaxAmount4 { get; set; }

		/// <summary>
		/// Get or set the tax rate
		/// </summary>
        public IAlternative TaxRate1 { get; set; }

		/// <summary>
		/// Get or set the tax rate
		/// </summary>
        public IAlternative TaxRate2 { get; set; }

		/// <summary>
		/// Get or set the tax rate
		/// </summary>
        public IAlternative TaxRate3 { get; set; }

		/// <summary>
		/// Get or set the tax rate
		/// </summary>
        public IAlternative TaxRate4 { get; set; }

		/// <summary>
		/// Get or set the subtotal amount
		/// </summary>
		public IAlternative SubTotal { get; set; }

		/// <summary>
		/// Get or set the total amount
		/// </summary>
		public IAlternative Total { get; set; }

		/// <summary>
		/// Get or set the total tax amount
		/// </summary>
		public IAlternative TaxTotal { get; set; }

		/// <summary>
		/// Get or set the cost
		/// </summary>
		public IAlternative Cost1 { get; set; }

		/// <summary>
		/// Get or set the cost
		/// </summary>
		public IAlternative Cost2 { get; set; }

		/// <summary>
		/// Get or set the discount amount
		/// </summary>
		public IAlternative Discount { get; set; }

		/// <summary>
		/// Get or set the currency
		/// </summary>
		public IAlternative Currency { get; set; }

		/// <summary>
		/// Get or set the ivnoice number
		/// </summary>
		public IAlternative InvoiceNumber { get; set; }

		/// <summary>
		/// Get or set the invoice date
		/// </summary>
		public IAlternative InvoiceDate { get; set; }

        /// <summary>
        /// Get or set the invoice type
        /// </summary>
        public IAlternative InvoiceType { get; set; }

        /// <summary>
        /// Exposes the filename of the document
        /// </summary>
        public string FileNameFull { get; set; }

		/// <summary>
		/// Get or set the document
		/// </summary>
		public WorkflowDocument Document { get; set; }

        /// <summary>
        /// Gets the file name of the document without its path
        /// </summary>
        public string FileName => Path.GetFileName(FileNameFull);
    }
}
