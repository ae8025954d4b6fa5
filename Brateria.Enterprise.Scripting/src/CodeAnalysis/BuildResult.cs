using System.Collections.Immutable;
using Microsoft.CodeAnalysis;

namespace Brateria.Enterprise.Scripting.CodeAnalysis
{
	/// <summary>
	/// Outcome of an in-memory build of the script project: the compiler diagnostics, and the
	/// assembly and symbol bytes, both null when emitting failed.
	/// </summary>
	public class BuildResult
	{
		public BuildResult(ImmutableArray<Diagnostic> diagnostic, byte[] inMemoryAssembly, byte[] inMemorySymbolStore)
		{
			Diagnostic = diagnostic;
			InMemoryAssembly = inMemoryAssembly;
			InMemorySymbolStore = inMemorySymbolStore;
		}

		public ImmutableArray<Diagnostic> Diagnostic { get; }

		public byte[] InMemoryAssembly { get; }

		public byte[] InMemorySymbolStore { get; }
	}
}
