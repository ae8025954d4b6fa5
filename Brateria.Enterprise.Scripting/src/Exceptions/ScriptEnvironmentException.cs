using System;

namespace Brateria.Enterprise.Scripting.Exceptions
{
	/// <summary>
	/// Thrown when the MSBuild workspace or the script solution cannot be set up.
	/// </summary>
	public class ScriptEnvironmentException : Exception
	{
		public ScriptEnvironmentException(string message) : base(message)
		{
		}
	}
}
