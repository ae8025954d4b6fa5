/*
 * Holds process-wide static settings: folders, base URLs, Abbyy licence values and the ids of the
 * loaded configuration, service and project. Most properties start as null or zero until a caller
 * assigns them. Two members add logic: SetAuthenticationType accepts only the first value that is
 * not Undefined, and ResolveServiceIndex picks a service index from an override, the command line
 * or a default.
 */
using System;

namespace Brateria.Enterprise.Common
{
	public static class Global
	{
		// ---------------------------------------------------------------- //
		// Change the property below if you want             				//
		// debug or release mode. Do not set to Development directly		//
		// ---------------------------------------------------------------- //
		
		public static readonly ExecutionModes ExecutionMode = ExecutionModes.Release;
		public static Applications LoadedPlugin { get; set; } = default!;

		public static string StructureLogFolder { get; set; } = default!;
		public static ExecutingAssembly ExecutingAssembly { get; set; } = default!;
		public static Uri PortalBaseUrl { get; set; } = default!;
		public static Uri ApiBaseUrl { get; set; } = default!;
		/// <summary>
		/// The private setter makes SetAuthenticationType the only way to change this value.
		/// </summary>
		public static AuthenticationTypes AuthenticationType { get; private set; } = AuthenticationTypes.Undefined;

		public static void SetAuthenticationType(AuthenticationTypes type)
		{
			// The first real value wins: SetAuthenticationType(A) followed by
			// SetAuthenticationType(B) leaves A. Passing Undefined changes nothing and keeps the
			// slot open.
			if (AuthenticationType == AuthenticationTypes.Undefined)
			{
				AuthenticationType = type;
			}
		}


		public static string AbbyyTempFolder { get; set; } = default!;
		public static string AbbyyFolder { get; set; } = default!;

		public static string AbbyyFolderDesigner { get; set; } = default!;

		public static string AbbyyLicenseKeyFixed { get; set; } = default!;
		public static string AbbyyLicenseKeyActive { get; set; } = default!;

		public static string AbbyyLicenseKey { get; set; } = default!;

		public static string AbbyyLicenseKeyDesigner { get; set; } = default!;

		public static string AbbyyLicenseOnlinePath { get; set; } = default!;

		public static string AbbyyLicenseOnlinePassword { get; set; } = default!;


		public static String LoadedProjectFolder { get; set; } = default!;		
		
		public static System.Collections.Generic.Dictionary<Guid, Guid> UpdatedStoredIds { get; set; } = default!;
		public static Guid LoadedConfigId { get; set; } = default!;		
		/// <summary>
		/// Starts at -1, unlike ActiveProjectId and LoadedConfigId, which start at their zero
		/// values.
		/// </summary>
		public static int ActiveServiceId { get; set; } = -1;
		public static int ActiveProjectId { get; set; } = default!;		

		public static int? ServiceIndexOverride { get; set; } = default!;

		/// <summary>
		/// The order of precedence is a positive override, then a positive first command-line
		/// argument, then defaultValue. For example, with no override and the process started as
		/// "app 3" the result is 3. An override of 0 or below is ignored, and "app x" gives the
		/// default 1.
		/// </summary>
		public static int ResolveServiceIndex(int defaultValue = 1)
		{
			if (ServiceIndexOverride is not null)
			{
				if(ServiceIndexOverride.Value > 0)
				{
					return ServiceIndexOverride.Value;
				}
			}

			// Element 0 of GetCommandLineArgs is the program itself, so args[1] is the first user
			// argument.
			var args = Environment.GetCommandLineArgs();
			if (args.Length > 1 && int.TryParse(args[1], out int psIndex) && psIndex > 0)
			{
				return psIndex;
			}

			return defaultValue;
		}	

		public static bool IsDesignerModeAdvanced { get; set; } = default!;

		public static char[] AnonIgnoreChars = new char[]
		{
			'.', ',', ';', ':', '?', '!'
		};

		public static int DownloadPartSize { get; set; } = 0;
		public static int DownloadMaxSize { get; set; } = 0;
		public static int RegexTimeout = 120 * 1000; // Regex timeout in milliseconds (2 minutes)
		public static bool EnableJwtViews { get; set; } = false;

        public static bool IsSpacyInitialized { get; set; }
    }
}
