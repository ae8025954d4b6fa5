/*
 * Maintains the C# scripting project in one of two modes and compiles it. In advanced mode it
 * registers an MSBuild instance, opens the scripting solution through an MSBuildWorkspace and
 * keeps the current Roslyn snapshot in the static Project property. Document edits, renames and
 * reference changes replace that immutable snapshot and set IsDirty; they reach disk through
 * SaveSolution or through the methods that rewrite the project file and reload it. In simple mode
 * it loads a prebuilt assembly named after the loaded config id and answers class queries by
 * reflection. In advanced mode InitializeEnvironment must run before InitializeScriptSolution,
 * because the second method opens the solution with the workspace that the first one creates.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Scripting.CodeAnalysis;
using Brateria.Enterprise.Scripting.Exceptions;
using Microsoft.Build.Locator;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.MSBuild;
using Microsoft.CodeAnalysis.Text;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Brateria.Enterprise.Scripting
{
	/// <summary>
	/// All state is static, so every instance shares one workspace and one Project; instances are
	/// only a way to call the two Initialize methods.
	/// </summary>
	public class ScriptHandler
	{
		/// <summary>
		/// Set once registration has run, so later InitializeEnvironment calls reuse _workSpace. It
		/// is public and writable, so resetting it makes the next call run registration and
		/// workspace creation again.
		/// </summary>
		public static bool IsWorkSpaceInitialized = false;
		/// <summary>
		/// Name of the generated global-usings document. ApplyDefaultUsingOptions removes any
		/// document with this name before adding a new one, so repeated calls leave exactly one
		/// copy.
		/// </summary>
		private const string DefaultUsingsDocumentName = "BrateriaScripting.DefaultUsings.g.cs";
		/// <summary>
		/// Each namespace here becomes a global using in the generated document and is stripped
		/// from plain or global using lines in the project's own .cs files.
		/// </summary>
		private static readonly string[] _defaultUsingNamespaces =
		[
			"System",
			"System.Collections.Generic",
			"System.IO",
			"System.Linq",
			"System.Net",
			"System.Net.Http",
			"System.Text.RegularExpressions",
			"System.Threading",
			"System.Threading.Tasks",
			"Brateria.Enterprise.Scripting.Objects"
		];
		/// <summary>
		/// Used as the first line of GetBuildErrorMessage, and as its whole result when there are
		/// no error diagnostics.
		/// </summary>
		const string ScriptCompilationErrorMessage = "Script contains compilation errors and cannot be executed.";
		/// <summary>
		/// The TargetFrameworks upgrade rewrites list entries equal to this value to
		/// CurrentScriptingTargetFramework; the single TargetFramework pattern spells out the same
		/// two values itself.
		/// </summary>
		const string LegacyScriptingTargetFramework = "net8.0";
		const string CurrentScriptingTargetFramework = "net10.0";
		/// <summary>
		/// Set by every editing method. CompileSolution writes the assembly file only while this is
		/// set or the file is missing, and clears it after writing.
		/// </summary>
		public static bool IsDirty { get; set; }
		/// <summary>
		/// Recorded by both Initialize methods. The other methods in this class branch on
		/// Global.IsDesignerModeAdvanced instead.
		/// </summary>
		public static bool IsAdvancedMode { get; set; }

		/// <summary>
		/// Roslyn projects are immutable, so every edit here assigns the project returned by
		/// WithText, AddDocument or RemoveDocument back to this property. The workspace sees those
		/// changes only when SaveSolution applies them.
		/// </summary>
		public static Project Project { get; set; }
		/// <summary>
		/// Stays null until InitializeEnvironment runs in advanced mode; SaveSolution, AddReference
		/// and DefaultReferencePaths all dereference it.
		/// </summary>
		private static MSBuildWorkspace _workSpace;

		/// <summary>
		/// In simple mode this only records the flag. MSBuild types have to be resolved from a
		/// registered instance, so registration comes first and the workspace is created last.
		/// </summary>
		public void InitializeEnvironment(bool isAdvancedMode)
		{
			IsAdvancedMode = isAdvancedMode;
			if (isAdvancedMode)
			{
				try
				{
					if (!IsWorkSpaceInitialized)
					{
						// QueryVisualStudioInstances lists the MSBuild instances found on the
						// machine. An empty result raises a plain Exception, which the
						// ReflectionTypeLoadException handler below does not catch.
						var msBuildInstances = MSBuildLocator.QueryVisualStudioInstances().ToArray();
						if (msBuildInstances.Length == 0)
						{
							throw new Exception("No MSBuild instances found");
						}
						// The path printed is that of the first instance in query order.
						Console.WriteLine($"Using MSBuild at '{msBuildInstances[0].MSBuildPath}' to load projects.");
						// Registration is process-wide and may already have happened, so the check
						// avoids a second registration. The highest Version is chosen; for
						// example, 17.8 is picked over 17.4.
						if (!MSBuildLocator.IsRegistered)
						{
							MSBuildLocator.RegisterInstance(msBuildInstances.OrderByDescending(x => x.Version).First());
						}
						IsWorkSpaceInitialized = true;
						_workSpace = MSBuildWorkspace.Create();
					}
				}
				catch (ReflectionTypeLoadException ex)
				{
					// The exception's own message is generic, so one line is added for each loader
					// failure, and the text is rethrown as ScriptEnvironmentException.
					StringBuilder sb = new StringBuilder();
					sb.Append(ex.Message);
					sb.AppendLine();
					foreach (Exception exSub in ex.LoaderExceptions)
					{
						sb.AppendLine(exSub.Message);
					}
					throw new ScriptEnvironmentException(sb.ToString());
				}
			}
		}

		/// <summary>
		/// Advanced mode opens the solution through the existing workspace and takes its first
		/// project. Simple mode loads the compiled config assembly into the AppDomain if it is not
		/// loaded yet.
		/// </summary>
		public void InitializeScriptSolution(bool isAdvancedMode)
		{
			IsAdvancedMode = isAdvancedMode;
			if (isAdvancedMode)
			{
				try
				{
					// The path is LoadedProjectFolder\Scripting\<solution file>. Blocking on
					// .Result surfaces failures as AggregateException, which the catch below does
					// not handle.
					var solution = _workSpace.OpenSolutionAsync(Path.Combine(Global.LoadedProjectFolder, "Scripting", "BrateriaScripting.sln")).Result;
					var currentSolution = solution.AddMetadataReference(_workSpace.CurrentSolution.Projects.First().Id, MetadataReference.CreateFromFile(typeof(Object).Assembly.Location));
					// Everything else in the class works on this first project only.
					Project = _workSpace.CurrentSolution.Projects.First();
					// GetAllReferences compiles the project to resolve its references. Fewer than
					// five metadata references is reported as a failed load.
					if (GetAllReferences().Count < 5)
					{
						throw new ScriptEnvironmentException("Unable to load project references");
					}
				}
				catch (ReflectionTypeLoadException ex)
				{
					StringBuilder sb = new StringBuilder();
					sb.Append(ex.Message);
					sb.AppendLine();
					foreach (Exception exSub in ex.LoaderExceptions)
					{
						sb.AppendLine(exSub.Message);
					}
					throw new ScriptEnvironmentException(sb.ToString());
				}
			}
			else
			{
				try
				{
					//need to load library in simple mode cause find type can't load directly only these already loaded
					var filename = Path.Combine(Global.LoadedProjectFolder, "Assemblies", Global.LoadedConfigId + ".dll");
					// CompileSolution sets the assembly name to the config id, so a loaded
					// assembly whose full name starts with that id counts as already present. The
					// assembly is loaded from bytes only when none is found.
					if (!AppDomain.CurrentDomain.GetAssemblies().Any(p => p.FullName.StartsWith(Global.LoadedConfigId.ToString())))
					{
						AppDomain.CurrentDomain.Load(File.ReadAllBytes(filename));
					}
				}
				catch (Exception)
				{
					// Any failure, including a missing Assemblies\<id>.dll, is replaced by this
					// fixed message, and the original exception is dropped.
					throw new Exception("Loading scripting assembly in Simple mode failed. Please make sure the assembly was previously build.");
				}
			}
		}

		/// <summary>
		/// Used only by CompileSolution. It adds the global-usings normalisation, then Release
		/// optimisation, an x64 platform and a module name of &lt;config id&gt;.dll. A new DLL
		/// option set is used when the project has no C# options.
		/// </summary>
		private static Project AddCompilationOptions(Project project)
		{
			project = ApplyDefaultUsingOptions(project);
			var options = project.CompilationOptions as CSharpCompilationOptions ?? new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary);
			var newOptions = options.WithOptimizationLevel(OptimizationLevel.Release).WithPlatform(Platform.X64).WithModuleName(Global.LoadedConfigId + ".dll");
			project = project.WithCompilationOptions(newOptions);
			return project;
		}

		/// <summary>
		/// Returns a changed copy and never assigns Project. It raises the language version,
		/// deletes earlier generated documents, blanks default usings in every .cs file and adds
		/// one fresh generated document. The old generated document is removed before the scan, so
		/// its own global using lines are never rewritten. This ordering keeps repeated calls from
		/// changing the result. A null project or a non-C# project is returned untouched.
		/// </summary>
		public static Project ApplyDefaultUsingOptions(Project project)
		{
			if (project == null || !project.Language.Equals(LanguageNames.CSharp, StringComparison.Ordinal))
			{
				return project;
			}

			// Global using directives need C# 10, so only versions below it are raised; higher
			// versions stay as they are.
			if (project.ParseOptions is CSharpParseOptions parseOptions && parseOptions.LanguageVersion < LanguageVersion.CSharp10)
			{
				project = project.WithParseOptions(parseOptions.WithLanguageVersion(LanguageVersion.CSharp10));
			}

			// ToList takes the matches from the current snapshot before the loop reassigns
			// project. Every case-insensitive match is removed, duplicates included.
			foreach (var document in project.Documents.Where(p => p.Name.Equals(DefaultUsingsDocumentName, StringComparison.OrdinalIgnoreCase)).ToList())
			{
				project = project.RemoveDocument(document.Id);
			}

			// All texts are read from one snapshot first, and the changes are applied afterwards.
			// DocumentIds stay valid across WithText, so each update can find its document again.
			var updatedDocuments = new List<(DocumentId documentId, SourceText text)>();
			foreach (var document in project.Documents.Where(p => p.Name.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)).ToList())
			{
				var sourceText = document.GetTextAsync().Result;
				var currentText = sourceText.ToString();
				var updatedText = RemoveDefaultUsingDirectives(currentText, _defaultUsingNamespaces);
				// Only documents whose text changed are rewritten. They keep their original
				// encoding, or UTF-8 when none is known.
				if (!updatedText.Equals(currentText, StringComparison.Ordinal))
				{
					updatedDocuments.Add((document.Id, SourceText.From(updatedText, sourceText.Encoding ?? Encoding.UTF8)));
				}
			}

			foreach (var updatedDocument in updatedDocuments)
			{
				// The document is looked up in the latest project so that each WithText builds on
				// the previous updates instead of discarding them.
				var document = project.GetDocument(updatedDocument.documentId);
				if (document != null)
				{
					project = document.WithText(updatedDocument.text).Project;
				}
			}

			// Produces one line per namespace, for example "global using System;", joined with
			// Environment.NewLine and ending with a final newline.
			var defaultUsingsText = SourceText.From(string.Join(Environment.NewLine, _defaultUsingNamespaces.Select(p => "global using " + p + ";")) + Environment.NewLine, Encoding.UTF8);
			return project.AddDocument(DefaultUsingsDocumentName, defaultUsingsText).Project;
		}

		/// <summary>
		/// Compiles on the thread pool and emits PE and PDB into memory. Diagnostics are always
		/// returned, but the byte arrays are non-null only when emit succeeds.
		/// </summary>
		public static Task<BuildResult> BuildInMemoryAsync(CancellationToken cancellationToken)
		{
			return Task.Run(async () =>
			{
				// The normalised copy is compiled and then discarded; Project keeps its documents
				// exactly as edited.
				var compilation = await ApplyDefaultUsingOptions(Project).GetCompilationAsync(cancellationToken);

				using var peStream = new MemoryStream();
				using var pdbStream = new MemoryStream();
				var emitResult = compilation.Emit(peStream, pdbStream);
				var assemblyBytes = emitResult.Success ? peStream.ToArray() : null;
				var symbolBytes = emitResult.Success ? pdbStream.ToArray() : null;
				return new BuildResult(emitResult.Diagnostics, assemblyBytes, symbolBytes);
			}, cancellationToken);
		}

		/// <summary>
		/// A null result or a diagnostic list with no errors gives just the base message. Otherwise
		/// at most 20 errors are listed; for example, 25 errors give 20 lines followed by "... and
		/// 5 more compiler errors."
		/// </summary>
		public static string GetBuildErrorMessage(BuildResult buildResult)
		{
			var compilerErrors = GetCompilerErrorDiagnostics(buildResult?.Diagnostic);
			if (compilerErrors.Count == 0)
			{
				return ScriptCompilationErrorMessage;
			}

			var result = new StringBuilder();
			result.AppendLine(ScriptCompilationErrorMessage);
			result.AppendLine();
			result.AppendLine("Compiler errors:");
			foreach (var diagnostic in compilerErrors.Take(20))
			{
				result.AppendLine(FormatDiagnostic(diagnostic));
			}

			if (compilerErrors.Count > 20)
			{
				result.AppendLine($"... and {compilerErrors.Count - 20} more compiler errors.");
			}

			// TrimEnd removes the newline left by the last AppendLine.
			return result.ToString().TrimEnd();
		}

		public static List<string> GetCompilerErrorMessages(IEnumerable<Diagnostic> diagnostics)
		{
			return GetCompilerErrorDiagnostics(diagnostics).Select(p => p.GetMessage()).ToList();
		}

		private static List<Diagnostic> GetCompilerErrorDiagnostics(IEnumerable<Diagnostic> diagnostics)
		{
			// Counts both errors and warnings raised to errors. Null input gives an empty list
			// rather than null.
			return diagnostics?.Where(p => p.Severity == DiagnosticSeverity.Error || p.IsWarningAsError).ToList() ?? new List<Diagnostic>();
		}

		private static string FormatDiagnostic(Diagnostic diagnostic)
		{
			var id = string.IsNullOrWhiteSpace(diagnostic.Id) ? string.Empty : diagnostic.Id + ": ";
			var message = diagnostic.GetMessage();
			if (diagnostic.Location?.IsInSource != true)
			{
				return id + message;
			}

			var lineSpan = diagnostic.Location.GetLineSpan();
			var file = string.IsNullOrWhiteSpace(lineSpan.Path) ? "unknown file" : lineSpan.Path;
			var line = lineSpan.StartLinePosition.Line + 1;
			var column = lineSpan.StartLinePosition.Character + 1;
			return $"{file}({line},{column}): {id}{message}";
		}

		/// <summary>
		/// In advanced mode a failed compile logs its errors and completes with a null assembly
		/// instead of faulting. In simple mode the task faults when no loaded assembly's full name
		/// contains the config id.
		/// </summary>
		public static Task<Assembly> GetCompilationAssembly(CancellationToken cancellationToken)
		{
			if (Global.IsDesignerModeAdvanced)
			{
				return Task.Run(async () =>
				{
					var compilation = await ApplyDefaultUsingOptions(Project).GetCompilationAsync(cancellationToken);
					using var peStream = new MemoryStream();
					using var pdbStream = new MemoryStream();
					var emitResult = compilation?.Emit(peStream, pdbStream);
					if (emitResult == null || !emitResult.Success)
					{
						var errorMessages = string.Join(Environment.NewLine, GetCompilerErrorMessages(emitResult?.Diagnostics));
						if (!string.IsNullOrWhiteSpace(errorMessages))
						{
							Console.WriteLine(errorMessages);
						}
						return null;
					}

					// The symbols are loaded along with the image, so each successful call loads
					// another copy of the compiled scripts.
					return Assembly.Load(peStream.ToArray(), pdbStream.ToArray());
				}, cancellationToken);
			}
			else
			{
				return Task.Run(() =>
				{
					return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(Global.LoadedConfigId.ToString())) ?? throw new Exception("ScriptHandler assembly was not loaded");
				}, cancellationToken);
			}
		}

		/// <summary>
		/// Does not check for an existing document with the same name, so calling it twice creates
		/// duplicates. With updateProject false, the change exists only in the returned document's
		/// Project, yet IsDirty is still set.
		/// </summary>
		public static Document AddDocument(string folderName, string fileName, string srcText, bool updateProject = true)
		{
			IsDirty = true;
			var newText = SourceText.From(srcText, Encoding.UTF8);
			// Each script sits in exactly one folder. The other lookups compare that folder
			// through Folders.FirstOrDefault.
			List<string> folders = new List<string>(1) { folderName };
			var doc = Project.AddDocument(fileName, newText, folders);
			if (updateProject)
			{
				Project = doc.Project;
			}
			return doc;
		}

		/// <summary>
		/// Acts only when no document named &lt;name&gt;.cs exists in any folder, or when the one
		/// found is blank. The template &lt;app dir&gt;\Scripting\&lt;defaultName&gt;.cs is then
		/// read and its class renamed from defaultName to name. A non-blank existing document is
		/// left alone.
		/// </summary>
		public static void AddDocumentDefault(string name, string folderName, string defaultName)
		{
			IsDirty = true;
			// This lookup ignores the folder. A blank document in another folder therefore leads
			// to a new <name>.cs in folderName alongside it.
			var document = Project.Documents.FirstOrDefault(p => p.Name.Equals(name + ".cs", StringComparison.OrdinalIgnoreCase));
			if (document == null || string.IsNullOrWhiteSpace(document.GetTextAsync().Result.ToString()))
			{
				var path = Path.Combine(GetAssemblyDirectory(), "Scripting");
				// File.ReadAllText throws if the template file is missing.
				var text = File.ReadAllText(Path.Combine(path, defaultName + ".cs"));
				text = RenameClassInSource(text, defaultName, name);
				// A blank script in this folder gets the template text instead of a duplicate.
				if (document != null && (document.Folders.FirstOrDefault()?.Equals(folderName, StringComparison.OrdinalIgnoreCase) ?? false))
				{
					Project = document.WithText(SourceText.From(text, Encoding.UTF8)).Project;
				}
				else
				{
					Project = AddDocument(folderName, name + ".cs", text).Project;
				}
			}
		}

		/// <summary>
		/// Returns the name actually used. "Disabled" is compared case-sensitively here and returns
		/// at once, with no document added and IsDirty left unset. If the name is free everywhere,
		/// the first class is renamed to fileName and the document is added. If it is taken and
		/// duplicateIfExists is false, nothing is added and fileName is returned.
		/// </summary>
		public static string AddDocument(string folderName, string fileName, string srcText, bool duplicateIfExists, bool updateProject = true)
		{
			if (fileName.Equals("Disabled"))
			{
				return fileName;
			}
			IsDirty = true;
			var document = Project.Documents.FirstOrDefault(p => p.Name.Equals(fileName + ".cs", StringComparison.OrdinalIgnoreCase) && (p.Folders.FirstOrDefault()?.Equals(folderName, StringComparison.OrdinalIgnoreCase) ?? false));
			var scriptExists = Project.Documents.Any(p => p.Name.Equals(fileName + ".cs", StringComparison.OrdinalIgnoreCase));
			if (document == null && !scriptExists)
			{
				if (!string.IsNullOrEmpty(srcText))
				{
					srcText = RenameFirstClassInSource(srcText, fileName);
				}
				AddDocument(folderName, fileName + ".cs", srcText, updateProject);
			}
			else if (duplicateIfExists)
			{
				// For example, "Invoice" with Invoice.cs already present is added as Invoice_1.cs,
				// and its first class becomes Invoice_1.
				var newName = GetUniqueScriptName(fileName);
				if (!string.IsNullOrEmpty(srcText))
				{
					srcText = RenameFirstClassInSource(srcText, newName);
				}
				AddDocument(folderName, newName + ".cs", srcText, updateProject);
				return newName;
			}
			return fileName;
		}

		/// <summary>
		/// Counts from 1 each call and checks names across all folders. For example, with
		/// Invoice.cs and Invoice_1.cs present the result is Invoice_2. A dot in the input is
		/// treated as an extension, so "Rule.v2" becomes "Rule". A null Project returns the base
		/// name.
		/// </summary>
		public static string GetUniqueScriptName(string fileName)
		{
			var baseName = Path.GetFileNameWithoutExtension(fileName);
			var newName = baseName;
			var i = 1;
			while (Project?.Documents.Any(p => p.Name.Equals(newName + ".cs", StringComparison.OrdinalIgnoreCase)) == true)
			{
				newName = baseName + "_" + i++;
			}
			return newName;
		}

		/// <summary>
		/// A null old name makes RenameClassInSource take the first class in document order. An
		/// outer class comes before the classes nested in it.
		/// </summary>
		private static string RenameFirstClassInSource(string sourceText, string newName)
		{
			return RenameClassInSource(sourceText, null, newName);
		}

		/// <summary>
		/// Source that is blank, or a new name that is not a valid identifier, is returned as is.
		/// The syntax path renames only the declaration and keeps its surrounding trivia;
		/// constructors and other uses of the old name are left as written. The regex fallback runs
		/// only when the syntax path finds no matching class declaration or throws.
		/// </summary>
		private static string RenameClassInSource(string sourceText, string oldName, string newName)
		{
			if (string.IsNullOrWhiteSpace(sourceText) || !IsValidClassName(newName))
			{
				return sourceText;
			}

			try
			{
				var root = CSharpSyntaxTree.ParseText(sourceText).GetRoot();
				// With oldName set the match ignores case, so "invoice" matches class Invoice.
				// With oldName blank the first class declaration is taken.
				var classDeclaration = root.DescendantNodes().OfType<ClassDeclarationSyntax>()
					.FirstOrDefault(p => string.IsNullOrWhiteSpace(oldName) || p.Identifier.ValueText.Equals(oldName, StringComparison.OrdinalIgnoreCase));
				if (classDeclaration != null)
				{
					var identifier = SyntaxFactory.Identifier(classDeclaration.Identifier.LeadingTrivia, newName, classDeclaration.Identifier.TrailingTrivia);
					var newClassDeclaration = classDeclaration.WithIdentifier(identifier);
					return root.ReplaceNode(classDeclaration, newClassDeclaration).ToFullString();
				}
			}
			catch
			{
			}

			if (!string.IsNullOrWhiteSpace(oldName))
			{
				// Replaces every whole-word "class <oldName>" ignoring case, including occurrences
				// in comments and strings. A regex timeout here is not caught.
				return Regex.Replace(sourceText, @"(\bclass\s+)" + Regex.Escape(oldName) + @"\b", match => match.Groups[1].Value + newName, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Global.RegexTimeout));
			}
			// Replaces every "class <identifier>" occurrence, not just the first; "record class
			// Foo" would also be rewritten, since record declarations are not
			// ClassDeclarationSyntax.
			return Regex.Replace(sourceText, @"(\bclass\s+)[a-z_][a-z0-9_]*", match => match.Groups[1].Value + newName, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Global.RegexTimeout));
		}

		/// <summary>
		/// Only a document in this folder counts as existing. Any other case goes through the add
		/// path, where "Disabled" is skipped case-sensitively; IsDirty is set either way.
		/// </summary>
		public static void OverwriteDocument(string folderName, string fileName, string srcText)
		{
			IsDirty = true;
			var document = Project.Documents.FirstOrDefault(p => p.Name.Equals(fileName + ".cs", StringComparison.OrdinalIgnoreCase) && (p.Folders.FirstOrDefault()?.Equals(folderName, StringComparison.OrdinalIgnoreCase) ?? false));

			if (document != null)
			{
				// A document found here must already carry fileName ignoring case, so the call
				// below can only change the case of the class name.
				Project = document.WithText(SourceText.From(srcText, Encoding.UTF8)).Project;
				// Re-adds the document with its class identifier set to exactly fileName, aligning
				// a class name that differs only in case. The lookup is limited to this folder.
				// This has an effect only in advanced mode.
				UpdateDocumentName(fileName, fileName, folderName);
			}
			else
			{
				if (fileName.Equals("Disabled"))
				{
					return;
				}
				// The incoming text's first class is renamed so that it matches the new file name.
				if (!string.IsNullOrEmpty(srcText))
				{
					srcText = RenameFirstClassInSource(srcText, fileName);
				}
				AddDocument(folderName, fileName + ".cs", srcText);
			}
		}

		/// <summary>
		/// Advanced mode returns null when Project is null. Otherwise it lists documents whose only
		/// folder is folderName, with ".cs" removed from the name; for example, Invoice.cs gives
		/// "Invoice".
		/// </summary>
		public static List<string> GetClassesFromFolder(string folderName)
		{
			if (Global.IsDesignerModeAdvanced)
			{
				return Project?.Documents.Where(p => p.Folders.Count == 1 && p.Folders.FirstOrDefault().Equals(folderName, StringComparison.OrdinalIgnoreCase)).Select(p => p.Name.Replace(".cs", ""))?.ToList();
			}
			else
			{
				var compilation = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(Global.LoadedConfigId.ToString()));
				// An unknown folder throws. Only exported types whose direct base type is the
				// registered one are listed, so a class that inherits through an intermediate
				// class is not listed. If the assembly is not loaded, the result is an empty list.
				var basetype = ScriptTypeRegistry.GetBaseTypeForFolder(folderName) ?? throw new Exception("Unhandled script folder name");
				return compilation?.ExportedTypes.Where(p => p.BaseType == basetype).Select(p => p.Name).ToList() ?? new List<string>();
			}
		}

		/// <summary>
		/// Advanced mode looks for &lt;name&gt;.cs in any folder; simple mode looks for an exported
		/// type of that name, ignoring case.
		/// </summary>
		public static bool ClassNameExists(string name)
		{
			if (Global.IsDesignerModeAdvanced)
			{
				return Project != null && Project.Documents.Any(p => p.Name.Equals(name + ".cs", StringComparison.OrdinalIgnoreCase));
			}
			else
			{
				var compilation = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(Global.LoadedConfigId.ToString()));
				return compilation.ExportedTypes.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
			}
		}

		/// <summary>
		/// Null means there is nothing to report, which is also the result for blank or disabled
		/// names. With requireDocument false, a missing script is accepted in both modes; a script
		/// that exists is still checked in advanced mode.
		/// </summary>
		public static string GetScriptClassValidationError(string name, string folderName, bool requireDocument = true)
		{
			if (string.IsNullOrWhiteSpace(name) || IsDisabledScriptName(name, folderName))
			{
				return null;
			}

			if (Global.IsDesignerModeAdvanced)
			{
				if (Project == null)
				{
					return $"Script solution is not loaded. Cannot validate script '{name}' in folder '{folderName}'.";
				}

				var documentName = name + ".cs";
				var document = Project.Documents.FirstOrDefault(p => p.Name.Equals(documentName, StringComparison.OrdinalIgnoreCase) && (p.Folders.FirstOrDefault()?.Equals(folderName, StringComparison.OrdinalIgnoreCase) ?? false));
				if (document == null && !requireDocument)
				{
					return null;
				}
				if (document == null)
				{
					return $"Script '{name}' is linked to an Brateria component but cannot be found in scripting solution folder '{folderName}'.";
				}

				return GetDocumentClassNameValidationError(document, name, folderName);
			}
			else
			{
				try
				{
					// GetClassesFromFolder throws for a folder with no registered base type. That
					// failure is turned into a message, or into null when the document is
					// optional.
					var exists = GetClassesFromFolder(folderName).Any(p => p.Equals(name, StringComparison.OrdinalIgnoreCase));
					if (!exists && requireDocument)
					{
						return $"Script '{name}' is linked to an Brateria component but cannot be found in scripting assembly folder '{folderName}'.";
					}
				}
				catch (Exception ex)
				{
					if (!requireDocument)
					{
						return null;
					}
					return $"Unable to validate script '{name}' in folder '{folderName}'. Message: {ex.Message}";
				}
			}

			return null;
		}

		private static string GetDocumentClassNameValidationError(Document doc, string expectedClassName, string folderName)
		{
			SyntaxNode rootNode;
			try
			{
				// Blocking read of the syntax root. A failure becomes a validation message instead
				// of an exception.
				rootNode = doc.GetSyntaxRootAsync().Result;
			}
			catch (Exception ex)
			{
				return $"Unable to validate script '{expectedClassName}' in folder '{folderName}'. Message: {ex.Message}";
			}

			List<ClassDeclarationSyntax> classDeclarations = rootNode?.DescendantNodes().OfType<ClassDeclarationSyntax>().ToList() ?? new List<ClassDeclarationSyntax>();
			var declaredClassNames = classDeclarations.Select(p => p.Identifier.ValueText).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
			// Names are compared ignoring case, so class "invoice" satisfies script "Invoice".
			var classDeclaration = classDeclarations.FirstOrDefault(p => p.Identifier.ValueText.Equals(expectedClassName, StringComparison.OrdinalIgnoreCase));
			if (classDeclaration != null)
			{
				return GetDocumentBaseClassValidationError(classDeclaration, expectedClassName, folderName);
			}

			// For example: "class 'Helper', 'Other'", or "no class declaration" when the file
			// declares none.
			var declaredText = declaredClassNames.Count == 0 ? "no class declaration" : "class " + string.Join(", ", declaredClassNames.Select(p => "'" + p + "'"));
			return $"Script '{expectedClassName}' in scripting solution folder '{folderName}' is linked to an Brateria component, but the script contains {declaredText}. The class name must match the Brateria component/script name '{expectedClassName}'.";
		}

		/// <summary>
		/// A folder with no registered base type passes. Any entry in the base list, interfaces
		/// included, counts when its unqualified name matches ignoring case. Only the direct base
		/// list is read, so inheriting through an intermediate class fails the check.
		/// </summary>
		private static string GetDocumentBaseClassValidationError(ClassDeclarationSyntax classDeclaration, string expectedClassName, string folderName)
		{
			var expectedBaseType = ScriptTypeRegistry.GetBaseTypeForFolder(folderName);
			if (expectedBaseType == null)
			{
				return null;
			}

			var expectedBaseTypeName = expectedBaseType.Name;
			// For example, ": My.Ns.ActivityScriptBase, IDisposable" gives ["ActivityScriptBase",
			// "IDisposable"], and generic arguments are dropped.
			var declaredBaseTypes = classDeclaration.BaseList?.Types.Select(p => GetUnqualifiedTypeName(p.Type)).Where(p => !string.IsNullOrWhiteSpace(p)).ToList() ?? new List<string>();
			if (declaredBaseTypes.Any(p => p.Equals(expectedBaseTypeName, StringComparison.OrdinalIgnoreCase)))
			{
				return null;
			}

			var declaredText = declaredBaseTypes.Count == 0 ? "no base class" : "base class " + string.Join(", ", declaredBaseTypes.Select(p => "'" + p + "'"));
			return $"Script '{expectedClassName}' in scripting solution folder '{folderName}' must inherit from '{expectedBaseTypeName}', but the script contains {declaredText}.";
		}

		/// <summary>
		/// A.B.C gives C, global::X gives X, and Base&lt;T&gt; gives Base. Any other syntax falls
		/// back to the text after the last dot.
		/// </summary>
		private static string GetUnqualifiedTypeName(TypeSyntax typeSyntax)
		{
			return typeSyntax switch
			{
				IdentifierNameSyntax identifier => identifier.Identifier.ValueText,
				GenericNameSyntax genericName => genericName.Identifier.ValueText,
				QualifiedNameSyntax qualifiedName => GetUnqualifiedTypeName(qualifiedName.Right),
				AliasQualifiedNameSyntax aliasQualifiedName => GetUnqualifiedTypeName(aliasQualifiedName.Name),
				_ => typeSyntax.ToString().Split('.').LastOrDefault()
			};
		}

		/// <summary>
		/// Compared ignoring case here, while AddDocument and OverwriteDocument test "Disabled"
		/// case-sensitively. "DisabledError" counts as disabled only in the Error folder.
		/// </summary>
		private static bool IsDisabledScriptName(string name, string folderName)
		{
			return name.Equals("Disabled", StringComparison.OrdinalIgnoreCase) ||
				(folderName?.Equals("Error", StringComparison.OrdinalIgnoreCase) == true && name.Equals("DisabledError", StringComparison.OrdinalIgnoreCase));
		}

		public static bool IsValidClassName(string name)
		{
			// SyntaxFacts.IsValidIdentifier checks only the characters, so keywords are not
			// rejected.
			return SyntaxFacts.IsValidIdentifier(name);
		}

		/// <summary>
		/// TryApplyChanges writes the snapshot's changed documents and project data through the
		/// workspace. Project is then re-read so that later edits build on the workspace's new
		/// current solution. IsDirty is not cleared here.
		/// </summary>
		public static bool SaveSolution()
		{
			if (Project != null)
			{
				if (_workSpace.TryApplyChanges(Project.Solution))
				{
					Project = _workSpace.CurrentSolution.Projects.First();
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Works on a local copy, so Project is unchanged. Returns null on success, even when
		/// nothing was written; the error messages when emit fails; and an empty list when there is
		/// no compilation or assembly name.
		/// </summary>
		public static List<string> CompileSolution()
		{
			var project = AddCompilationOptions(Project);
			project = project.WithAssemblyName(Global.LoadedConfigId.ToString());
			Compilation compilation = project.GetCompilationAsync().Result;
			if (compilation != null && !string.IsNullOrEmpty(compilation.AssemblyName))
			{
				using var ms = new MemoryStream();
				// Emit runs on every call, so errors are reported even when the file write is
				// skipped below.
				var emitResult = compilation.Emit(ms);
				if (emitResult.Success)
				{
					string newFilename = compilation.AssemblyName + ".dll";
					var fileName = Path.Combine(Global.LoadedProjectFolder, "Assemblies", newFilename);
					// Writes LoadedProjectFolder\Assemblies\<config id>.dll only when there are
					// pending edits or the file is missing.
					if (IsDirty || !File.Exists(fileName))
					{
						using (FileStream file = File.Create(fileName))
						{
							// Emit leaves the stream positioned at its end, so it is rewound
							// before copying.
							ms.Seek(0, SeekOrigin.Begin);
							ms.CopyTo(file);
						}

						IsDirty = false;
					}
				}
				else
				{
					return GetCompilerErrorMessages(emitResult.Diagnostics);
				}
			}
			else
			{
				return new List<string>();
			}
			return null;
		}

		/// <summary>
		/// The directory of the assembly that contains this class; templates are read from its
		/// Scripting subfolder.
		/// </summary>
		public static string GetAssemblyDirectory()
		{
			return GetAssemblyDirectory(Assembly.GetExecutingAssembly().Location);
		}

		private static string GetAssemblyDirectory(string assemblyLocation)
		{
			return Path.GetDirectoryName(assemblyLocation);
		}

		/// <summary>
		/// The original stays. A copy whose class matching the old file name is renamed goes into
		/// the same first folder, with no duplicate check; a document in the root folder makes
		/// Folders[0] throw.
		/// </summary>
		public static void DocumentSaveAs(Document doc, string newName)
		{
			IsDirty = true;
			var text = RenameClassInSource(doc.GetTextAsync().Result.ToString(), Path.GetFileNameWithoutExtension(doc.Name), newName);
			AddDocument(doc.Folders[0], newName + ".cs", text);
		}

		/// <summary>
		/// Replaces Project with the snapshot the document belongs to, so edits made to Project
		/// after that document was taken are dropped.
		/// </summary>
		public static void DocumentSave(Document doc)
		{
			IsDirty = true;
			Project = doc.Project;
		}

		/// <summary>
		/// When the script is missing or blank and mandatory, a template fills it, or the call
		/// returns null or throws. When it is optional, the document is returned as found, which
		/// may be null or blank. With updateProject false, Project keeps its old state and only the
		/// returned document carries the change.
		/// </summary>
		public static Document? DocumentLoad(string name, string folderName, string defaultName, bool isScriptMandatory = true, bool updateProject = true)
		{
			if (Project == null) return null;
			var document = Project?.Documents.FirstOrDefault(p => p.Name.Equals(name + ".cs", StringComparison.OrdinalIgnoreCase) && (p.Folders.FirstOrDefault()?.Equals(folderName, StringComparison.OrdinalIgnoreCase) ?? false));
			if ((document == null || string.IsNullOrWhiteSpace(document.GetTextAsync().Result.ToString())) & isScriptMandatory)
			{
				var path = Path.Combine(GetAssemblyDirectory(), "Scripting");
				// This branch runs only for mandatory scripts. Without a template name, a disabled
				// name gives null and any other name throws.
				if (string.IsNullOrEmpty(defaultName))
				{
					if (IsDisabledScriptName(name, folderName))
					{
						return null;
					}
					if (isScriptMandatory)
					{
						throw new Exception($"Error copying script '{name}' in script solution folder '{folderName}'. Script cannot be found");
					}
					return null;
				}
				var text = File.ReadAllText(Path.Combine(path, defaultName + ".cs"));
				text = RenameClassInSource(text, defaultName, name);
				// A blank document in this folder has its text replaced rather than gaining a
				// second document of the same name.
				if (document != null)
				{
					// A blank script in the folder gets the template text instead of a duplicate.
					IsDirty = true;
					document = document.WithText(SourceText.From(text, Encoding.UTF8));
					if (updateProject)
					{
						Project = document.Project;
					}
				}
				else
				{
					// AddDocument handles both IsDirty and the Project update according to
					// updateProject.
					document = AddDocument(folderName, name + ".cs", text, updateProject);
				}
			}
			return document;
		}

		/// <summary>
		/// Runs DocumentLoad with the mandatory and update-project defaults and discards the
		/// document it returns.
		/// </summary>
		public static void DocumentLoadNoReturn(string name, string folderName, string defaultName)
		{
			DocumentLoad(name, folderName, defaultName);
		}

		/// <summary>
		/// Does nothing outside advanced mode, where IsDirty is not set either. A null folderName
		/// matches any folder, and only the first match is removed.
		/// </summary>
		public static void DocumentRemove(string name, string folderName = null)
		{
			if (Global.IsDesignerModeAdvanced)
			{
				IsDirty = true;
				var document = Project.Documents.FirstOrDefault(p => p.Name.Equals(name + ".cs", StringComparison.OrdinalIgnoreCase) && (folderName == null || (p.Folders.FirstOrDefault()?.Equals(folderName, StringComparison.OrdinalIgnoreCase) ?? false)));
				if (document != null)
				{
					Project = Project.RemoveDocument(document.Id);
				}
			}
		}

		/// <summary>
		/// Removes the old document, along with any document already named newName in the same
		/// scope, then re-adds the old text with its class renamed. The re-added document gets a
		/// new DocumentId. With equal names, as OverwriteDocument passes them, a second same-named
		/// document in scope is removed too.
		/// </summary>
		public static void UpdateDocumentName(string oldName, string newName, string folderName = null)
		{
			if (Global.IsDesignerModeAdvanced)
			{
				var document = Project.Documents.FirstOrDefault(p => p.Name.Equals(oldName + ".cs", StringComparison.OrdinalIgnoreCase) && (folderName == null || (p.Folders.FirstOrDefault()?.Equals(folderName, StringComparison.OrdinalIgnoreCase) ?? false)));
				if (document != null)
				{
					IsDirty = true;
					Project = Project.RemoveDocument(document.Id);
					var doc2 = Project.Documents.FirstOrDefault(p => p.Name.Equals(newName + ".cs", StringComparison.OrdinalIgnoreCase) && (folderName == null || (p.Folders.FirstOrDefault()?.Equals(folderName, StringComparison.OrdinalIgnoreCase) ?? false)));
					if (doc2 != null)
					{
						Project = Project.RemoveDocument(doc2.Id);
					}
					// The removed document still belongs to the earlier immutable snapshot, so its
					// text can still be read after removal.
					var text = RenameClassInSource(document.GetTextAsync().Result.ToString(), oldName, newName);
					AddDocument(document.Folders.First(), newName + ".cs", text);
				}
			}
		}

		/// <summary>
		/// Inserts the given text before the last "}" in the file, whichever construct that brace
		/// closes. Anything after that brace is dropped. A text with no "}" makes Substring throw.
		/// The result is a new document, and Project is not updated.
		/// </summary>
		public static async Task<Document> AddOverrideMethod(Document doc, string methodName)
		{
			IsDirty = true;
			var text = await doc.GetTextAsync();
			var str = text.ToString();
			var newStr = new StringBuilder();
			newStr.Append(str.Substring(0, str.LastIndexOf("}", StringComparison.Ordinal)));
			newStr.AppendLine();
			newStr.AppendLine(methodName);
			newStr.AppendLine("}");
			return doc.WithText(SourceText.From(newStr.ToString(), Encoding.UTF8));
		}

		/// <summary>
		/// DocumentLoad may first create the old script from its template and update Project. A
		/// disabled name returns null, which throws here when the script is mandatory; an optional
		/// missing script is skipped.
		/// </summary>
		public static void DocumentLoadAndSaveAs(string oldName, string folderName, string defaultName, string newName, bool isMandatory = true)
		{
			IsDirty = true;
			var doc = DocumentLoad(oldName, folderName, defaultName, isMandatory);
			if (doc == null & isMandatory)
			{
				throw new Exception("SaveAs failed: scripting class '" + oldName + "' not found");
			}

			if (doc != null)
			{
				var text = RenameClassInSource(doc.GetTextAsync().Result.ToString(), Path.GetFileNameWithoutExtension(doc.Name), newName);
				AddDocument(doc.Folders[0], newName + ".cs", text);
			}
		}

		/// <summary>
		/// Returns null when DocumentLoad returns no document.
		/// </summary>
		public static string DocumentLoadAndGetText(string name, string folderName, string defaultName, bool isScriptMandatory = true, bool updateProject = true)
		{
			return DocumentLoad(name, folderName, defaultName, isScriptMandatory, updateProject)?.GetTextAsync().Result.ToString();
		}

		/// <summary>
		/// Maps each method name to the override signature offered for a script folder. The folder
		/// name is matched in lower case, so "Validation" gives its 13 entries. An unknown folder
		/// gives an empty dictionary.
		/// </summary>
		public static Dictionary<string, string> GetAllMethods(string folderName)
		{
			var result = new Dictionary<string, string>();

			switch (folderName.ToLower())
			{
				case "flowconditions":
					result.Add("CanExecuteActivity", "public override bool CanExecuteActivity(SCProcess batch)");
					break;

				case "activityconditions":
					result.Add("CanExecuteDocument", "public override bool CanExecuteDocument(SCDocument document)");
					break;

				case "activities":
					result.Add("Execute", "public override bool Execute(SCProcess batch)");
					break;

				case "error":
					result.Add("ExecuteOnError", "public override bool ExecuteOnError(SCProcess batch, Dictionary<string, string> properties, string srcActivityName, string srcProfileName, Exception ex, bool isGlobalError)");
					break;

				case "selectionlistclassification":
					result.Add("Document_AfterClassify", "public override void Document_AfterClassify(SCDocument document, SCSelectionListResult result)");
					break;

				case "classification":
					result.Add("IsMatch", "public override bool IsMatch(SCDocument doc, string documentType)");
					break;

				case "conversion":
					result.Add("Convert", "public override string ConvertFile(string fileName, string newFileName)");
					break;

				case "fieldformatters":
					result.Add("FormatField", "public override FieldFormatterResult FormatField(String value)");
					break;

				case "fileimport":
					result.Add("ImportFiles", "public override List<SCFileImportBatch> ImportFiles(string folder)");
					break;

				case "locators":
					result.Add("Execute", "public override List<SCAlternative> Execute(List<String> targetText, List<SCDocument> files, bool ignorePageRestrictions, String fileCriteria)");
					break;

				case "rulepatterns":
					result.Add("IsMatch", "public override bool IsMatch(SCIImportInfo info)");
					break;

				case "validationrules":
					result.Add("Validate", "public override ValidationRuleResult Validate(SCDocument document, SCExtractionResult result)");
					break;

				case "validation":
					result.Add("ActionButton_Clicked", "public override void ActionButton_Clicked(SCProcess batch, SCDocument document, int mediumIndex, int pageIndex, string buttonName)");
					result.Add("Batch_Loaded", "public override void Batch_Loaded(SCProcess batch)");
					result.Add("Batch_Closed", "public override void Batch_Closed(SCProcess batch, SCProcessStates state)");
					result.Add("Button_Clicked", "public override void Button_Clicked(SCDocument document, string buttonName)");
					result.Add("ComboBox_BeforeDropDown", "public override void ComboBox_BeforeDropDown(SCDocument document, string comboboxName, List<SCValidationListItem> comboboxItems)");
					result.Add("Document_AfterReclassified", "public override void Document_AfterReclassified(SCDocument document, string oldType)");
					result.Add("Document_AfterSplit", "public override void Document_AfterSplit(SCDocument newDocument, SCDocument oldDocument, bool isClear)");
					result.Add("Document_BeforeReclassified", "public override void Document_BeforeReclassified(SCDocument document, string newType, ref bool cancel)");
					result.Add("Document_Loaded", "public override void Document_Loaded(SCDocument document)");
					result.Add("Document_Validated", "public override void Document_Validated(SCDocument document)");
					result.Add("Field_AfterChanged", "public override void Field_AfterChanged(SCDocument document, SCExtractionResult field)");
					result.Add("LookupDialog_Closed", "public override void LookupDialog_Closed(SCDocument document, string dialogName, SCLookupResult result)");
					result.Add("TableCell_AfterChanged", "public override void TableCell_AfterChanged(SCDocument document, SCExtractionResult field, int rowIndex)");
					break;

				case "zoneselection":
					result.Add("ActionButton_Clicked", "public override void ActionButton_Clicked(SCProcess batch, SCDocument document, int mediumIndex, int pageIndex, string buttonName)");
					result.Add("Batch_Loaded", "public override void Batch_Loaded(SCProcess batch)");
					result.Add("Batch_Closed", "public override void Batch_Closed(SCProcess batch, SCProcessStates state)");
					result.Add("Document_Loaded", "public override void Document_Loaded(SCDocument document)");
					result.Add("Document_Validated", "public override void Document_Validated(SCDocument document)");
					break;

				case "extraction":
					result.Add("Batch_Loaded", "public override void Batch_Loaded(SCProcess batch)");
					result.Add("Batch_Closed", "public override void Batch_Closed(SCProcess batch)");
					result.Add("Document_AfterExtract", "public override void Document_AfterExtract(SCDocument document)");
					result.Add("Document_BeforeExtract", "public override void Document_BeforeExtract(SCDocument document)");
					result.Add("Field_AfterExtract", "public override void Field_AfterExtract(SCDocument document, SCExtractionResult result)");
					break;
			}

			return result;
		}

		public static List<AssemblyInfo> GetAllReferences()
		{
			var result = new List<AssemblyInfo>();
			// Blocking compile, needed only to resolve each reference to its assembly symbol.
			Compilation compilation = Project.GetCompilationAsync().Result;
			foreach (var reference in Project.MetadataReferences)
			{
				// An unresolved reference gives a null symbol, and then a null Version and a null
				// PublicKeyToken. A token of bytes 0x01, 0xAB is shown as "01ab", and an empty
				// token as "".
				var assemblySymbol = compilation.GetAssemblyOrModuleSymbol(reference) as IAssemblySymbol;
				var assemblyInfo = new AssemblyInfo
				{
					Name = Path.GetFileNameWithoutExtension(reference.Display),
					Path = reference.Display,
					Version = assemblySymbol?.Identity.Version.ToString(),
					PublicKeyToken = assemblySymbol == null ? null : Convert.ToHexString(assemblySymbol.Identity.PublicKeyToken.ToArray()).ToLowerInvariant()
				};
				result.Add(assemblyInfo);
			}
			return result;
		}

		/// <summary>
		/// Matches on Display, ignoring case; for file references the display text is the path
		/// passed to AddReference. Only the in-memory Project changes.
		/// </summary>
		public static void RemoveReference(string name)
		{
			IsDirty = true;
			var reference = Project.MetadataReferences.FirstOrDefault(p => p.Display.Equals(name, StringComparison.OrdinalIgnoreCase));
			if (reference != null)
			{
				Project = Project.RemoveMetadataReference(reference);
			}
		}

		/// <summary>
		/// Backs up the project file to .bck, saves pending edits and appends a Reference ItemGroup
		/// to the project file text. It then reopens the solution and deletes the backup. On any
		/// failure the backup replaces the project file, the solution is reopened and a wrapped
		/// exception is thrown.
		/// </summary>
		public static void AddReference(string path)
		{
			IsDirty = true;
			var reference = MetadataReference.CreateFromFile(path).WithProperties(new MetadataReferenceProperties());
			// A reference with the same path is removed first, so adding it again does not list it
			// twice.
			RemoveReference(path);

			var fileName = Project.FilePath + ".bck";
			if (File.Exists(fileName))
			{
				File.Delete(fileName);
			}
			File.Copy(Project.FilePath, fileName);
			try
			{
				// Pending document edits must be on disk before the file is rewritten, because
				// reopening the solution loads from disk.
				SaveSolution();
				Project = Project.AddMetadataReference(reference);
				// Throws for files that are not managed assemblies, which leads to the restore
				// path below.
				var assemblyName = AssemblyName.GetAssemblyName(path);

				// reload project document to make sure we are not overwriting anything
				var line = File.ReadAllText(Project.FilePath);
				var ownDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				var currentDirectory = Path.GetDirectoryName(path);
				// An assembly in this application's own directory is referenced by name alone; any
				// other location also gets a HintPath to the file.
				if (String.Equals(ownDirectory, currentDirectory, StringComparison.OrdinalIgnoreCase))
				{
					var str = "<ItemGroup><Reference Include=\"" + assemblyName.Name + "\"><Private>True</Private></Reference></ItemGroup>" + Environment.NewLine;
					line = line.Replace("</Project>", str + "</Project>");
				}
				else
				{
					var str = $"<ItemGroup><Reference Include=\"{assemblyName.Name}\"><SpecificVersion>False</SpecificVersion><HintPath>{reference.FilePath}</HintPath><Private>True</Private></Reference></ItemGroup>" + Environment.NewLine;
					line = line.Replace("</Project>", str + "</Project>");
				}
				File.WriteAllText(Project.FilePath, line);

				// Reopening loads the rewritten project file, so Project picks up the new
				// reference.
				_ = _workSpace.OpenSolutionAsync(Project.Solution.FilePath).Result;
				Project = _workSpace.CurrentSolution.Projects.First();
				File.Delete(fileName);
			}
			catch (Exception ex)
			{
				// The .bck copy was made before the try block, so it exists here and replaces the
				// project file.
				File.Delete(Project.FilePath);
				File.Move(fileName, Project.FilePath);
				_ = _workSpace.OpenSolutionAsync(Project.Solution.FilePath).Result;
				Project = _workSpace.CurrentSolution.Projects.First();
				throw new Exception("Error adding reference '" + path + "' : " + ex.Message);
			}
		}

		/// <summary>
		/// Migrates the scripting project in a fixed order: rewrite old usings and API names,
		/// remove generated error wrappers, save, then rebuild the reference section of the project
		/// file and reload. On failure the backup is restored and the solution is reopened from
		/// disk. Any in-memory edits made before the failure are replaced by the file contents.
		/// </summary>
		public static void DefaultReferencePaths()
		{
			IsDirty = true;
			var fileName = Project.FilePath + ".bck";
			if (File.Exists(fileName))
			{
				File.Delete(fileName);
			}
			File.Copy(Project.FilePath, fileName);

			try
			{
				UpdateUsingStatementsInDocuments();
				RemoveGeneratedActivityScriptsForErrorProfiles();
				SaveSolution();

				// The framework is upgraded before the search path is resolved, so the resolution
				// sees the new target; for example, net8.0 is already net10.0 at that point.
				var projectContent = UpgradeLegacyScriptingTargetFramework(File.ReadAllText(Project.FilePath));
				var requiredReferences = AnalyzeRequiredReferences();
				var assemblySearchPath = ResolveAssemblySearchPathForProjectContent(projectContent, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

				// Renames old assembly names in Include attributes; the public overload below
				// carries the same table.
				var assemblyNameMappings = new Dictionary<string, string>
				{
					{ "CEScriptObjects", "Brateria.Enterprise.Scripting.Objects" },
					{ "Brateria.Metadata", "Brateria.Enterprise.Metadata" },
					{ "Brateria.OpenTunnel", "Brateria.Enterprise.OpenTunnel" },
					{ "Brateria.Sharepoint", "Brateria.Enterprise.Sharepoint" },
					{ "Brateria.Repository", "Brateria.Enterprise.Repository" }
				};

				projectContent = ApplyDefaultReferencePathsToProjectContent(projectContent, requiredReferences, assemblySearchPath, assemblyNameMappings);

				File.WriteAllText(Project.FilePath, projectContent);

				_ = _workSpace.OpenSolutionAsync(Project.Solution.FilePath).Result;
				Project = _workSpace.CurrentSolution.Projects.First();
				File.Delete(fileName);
			}
			catch (Exception ex)
			{
				File.Delete(Project.FilePath);
				File.Move(fileName, Project.FilePath);
				_ = _workSpace.OpenSolutionAsync(Project.Solution.FilePath).Result;
				Project = _workSpace.CurrentSolution.Projects.First();
				throw new Exception("Error defaulting reference paths : " + ex.Message);
			}
		}

		/// <summary>
		/// Rewrites the text only and touches neither disk nor workspace.
		/// </summary>
		public static string ApplyDefaultReferencePathsToProjectContent(string projectContent, IEnumerable<string> requiredReferences, string assemblySearchPath)
		{
			var assemblyNameMappings = new Dictionary<string, string>
			{
				{ "CEScriptObjects", "Brateria.Enterprise.Scripting.Objects" },
				{ "Brateria.Metadata", "Brateria.Enterprise.Metadata" },
				{ "Brateria.OpenTunnel", "Brateria.Enterprise.OpenTunnel" },
				{ "Brateria.Sharepoint", "Brateria.Enterprise.Sharepoint" },
				{ "Brateria.Repository", "Brateria.Enterprise.Repository" }
			};

			return ApplyDefaultReferencePathsToProjectContent(projectContent, requiredReferences, assemblySearchPath, assemblyNameMappings);
		}

		/// <summary>
		/// Example: default "C:\app\net8.0" and a project targeting net10.0 gives "C:\app\net10.0",
		/// but only if Brateria.Enterprise.Scripting.Objects.dll exists there; every other case
		/// returns the default unchanged.
		/// </summary>
		private static string ResolveAssemblySearchPathForProjectContent(string projectContent, string defaultAssemblySearchPath)
		{
			if (string.IsNullOrWhiteSpace(projectContent) || string.IsNullOrWhiteSpace(defaultAssemblySearchPath))
			{
				return defaultAssemblySearchPath;
			}

			var projectTargetFramework = GetTargetFrameworkFromProjectContent(projectContent);
			if (string.IsNullOrWhiteSpace(projectTargetFramework))
			{
				return defaultAssemblySearchPath;
			}

			// Trimming first matters: for "C:\app\net8.0\", GetFileName would otherwise return an
			// empty string.
			var normalizedDefaultPath = defaultAssemblySearchPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			var defaultFolderName = Path.GetFileName(normalizedDefaultPath);
			// Only a default folder whose name starts with "net" and differs from the project
			// target is swapped for a sibling folder.
			if (string.IsNullOrWhiteSpace(defaultFolderName) ||
				!defaultFolderName.StartsWith("net", StringComparison.OrdinalIgnoreCase) ||
				defaultFolderName.Equals(projectTargetFramework, StringComparison.OrdinalIgnoreCase))
			{
				return defaultAssemblySearchPath;
			}

			var parentPath = Directory.GetParent(normalizedDefaultPath)?.FullName;
			if (parentPath == null)
			{
				return defaultAssemblySearchPath;
			}

			var targetFrameworkPath = Path.Combine(parentPath, projectTargetFramework);
			var targetFrameworkSentinel = Path.Combine(targetFrameworkPath, "Brateria.Enterprise.Scripting.Objects.dll");
			if (!File.Exists(targetFrameworkSentinel))
			{
				return defaultAssemblySearchPath;
			}

			return targetFrameworkPath;
		}

		/// <summary>
		/// Takes the first TargetFramework element anywhere, including conditional groups, and
		/// otherwise the first entry of TargetFrameworks. Malformed XML falls back to a regex over
		/// either tag. No match gives null.
		/// </summary>
		private static string GetTargetFrameworkFromProjectContent(string projectContent)
		{
			try
			{
				var projectDocument = XDocument.Parse(projectContent);
				var targetFramework = projectDocument.Descendants().FirstOrDefault(p => p.Name.LocalName.Equals("TargetFramework", StringComparison.OrdinalIgnoreCase))?.Value;
				if (!string.IsNullOrWhiteSpace(targetFramework))
				{
					return targetFramework.Trim();
				}

				var targetFrameworks = projectDocument.Descendants().FirstOrDefault(p => p.Name.LocalName.Equals("TargetFrameworks", StringComparison.OrdinalIgnoreCase))?.Value;
				return GetFirstTargetFramework(targetFrameworks);
			}
			catch (System.Xml.XmlException)
			{
				var targetFrameworksMatch = Regex.Match(projectContent, @"<TargetFrameworks?>([^<]+)</TargetFrameworks?>", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Global.RegexTimeout));
				return targetFrameworksMatch.Success ? GetFirstTargetFramework(targetFrameworksMatch.Groups[1].Value) : null;
			}
		}

		private static string GetFirstTargetFramework(string targetFrameworks)
		{
			// For example, " ;net10.0 ; net48" gives "net10.0"; null or empty input gives null.
			return targetFrameworks?.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
		}

		/// <summary>
		/// Removes earlier generated blocks and reference-only ItemGroups before adding a fresh
		/// reference ItemGroup and a runtime path PropertyGroup. Run again on its own output, it
		/// replaces those two blocks rather than adding more.
		/// </summary>
		private static string ApplyDefaultReferencePathsToProjectContent(string projectContent, IEnumerable<string> requiredReferences, string assemblySearchPath, IReadOnlyDictionary<string, string> assemblyNameMappings)
		{
			projectContent = UpgradeLegacyScriptingTargetFramework(projectContent);

			foreach (var mapping in assemblyNameMappings)
			{
				// Exact, case-sensitive text replacement; for example, Include="CEScriptObjects"
				// becomes the new scripting objects assembly name.
				projectContent = projectContent.Replace($"Include=\"{mapping.Key}\"", $"Include=\"{mapping.Value}\"");
			}

			projectContent = RemoveGeneratedReferencePathPropertyGroups(projectContent);
			// Drops whole ItemGroups made up only of Reference elements, including the ones
			// AddReference appends. ItemGroups that mix in other items stay.
			projectContent = Regex.Replace(projectContent, @"<ItemGroup[^>]*>\s*(<Reference[^>]*>[\s\S]*?</Reference>\s*)+\s*</ItemGroup>", "", RegexOptions.IgnoreCase | RegexOptions.Multiline, TimeSpan.FromMilliseconds(Global.RegexTimeout));
			// Normalises the whitespace before the closing tag so that each inserted block starts
			// on its own CRLF line.
			projectContent = Regex.Replace(projectContent, @"\s*</Project>\s*$", "\r\n</Project>", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Global.RegexTimeout));

			// Null becomes empty, blank names are dropped, and duplicates are collapsed ignoring
			// case before sorting.
			var referencesToAdd = (requiredReferences ?? Array.Empty<string>())
				.Where(p => !string.IsNullOrWhiteSpace(p))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.OrderBy(p => p)
				.ToList();

			// From DefaultReferencePaths the list is never empty, because
			// AnalyzeRequiredReferences always adds the scripting objects assembly.
			if (referencesToAdd.Count > 0)
			{
				var referenceItemGroup = "<ItemGroup>\r\n";
				foreach (var refName in referencesToAdd)
				{
					referenceItemGroup += $"    <Reference Include=\"{refName}\">\r\n";
					referenceItemGroup += $"      <Private>False</Private>\r\n";
					referenceItemGroup += $"    </Reference>\r\n";
				}
				referenceItemGroup += "  </ItemGroup>\r\n";
				projectContent = projectContent.Replace("</Project>", referenceItemGroup + "</Project>");
			}

			// SecurityElement.Escape turns &, <, >, quotes and apostrophes into entities, so a
			// path containing "&" still gives valid XML.
			var escapedAssemblySearchPath = System.Security.SecurityElement.Escape(assemblySearchPath);
			// Appending to the existing AssemblySearchPaths and ReferencePath values lets
			// name-only References without a HintPath resolve from the runtime folder.
			var defaultReferencePathsSection = $"  <PropertyGroup>\r\n" +
				$"    <BrateriaRuntimePath>{escapedAssemblySearchPath}</BrateriaRuntimePath>\r\n" +
				$"    <AssemblySearchPaths>$(AssemblySearchPaths);$(BrateriaRuntimePath)</AssemblySearchPaths>\r\n" +
				$"    <ReferencePath>$(ReferencePath);$(BrateriaRuntimePath)</ReferencePath>\r\n" +
				$"  </PropertyGroup>\r\n";

			return projectContent.Replace("</Project>", defaultReferencePathsSection + "</Project>");
		}

		/// <summary>
		/// A TargetFramework that is exactly net8.0, allowing surrounding whitespace, becomes
		/// net10.0. "net8.0-windows" is left alone because the closing tag must follow directly.
		/// </summary>
		private static string UpgradeLegacyScriptingTargetFramework(string projectContent)
		{
			if (string.IsNullOrWhiteSpace(projectContent))
			{
				return projectContent;
			}

			projectContent = Regex.Replace(
				projectContent,
				@"(<TargetFramework\b[^>]*>\s*)net8\.0(\s*</TargetFramework>)",
				"$1net10.0$2",
				RegexOptions.IgnoreCase,
				TimeSpan.FromMilliseconds(Global.RegexTimeout));

			// The \b after TargetFramework in the first pattern keeps it from matching this plural
			// tag, so lists are handled only here.
			return Regex.Replace(
				projectContent,
				@"(<TargetFrameworks\b[^>]*>\s*)([^<]*)(\s*</TargetFrameworks>)",
				match =>
				{
					// Only entries equal to net8.0 after trimming change, so "net8.0;net48"
					// becomes "net10.0;net48". The spacing inside each entry is kept. A list with
					// no such entry is returned unchanged.
					var frameworks = match.Groups[2].Value.Split(';');
					var upgraded = false;
					for (var i = 0; i < frameworks.Length; i++)
					{
						if (frameworks[i].Trim().Equals(LegacyScriptingTargetFramework, StringComparison.OrdinalIgnoreCase))
						{
							frameworks[i] = Regex.Replace(frameworks[i], Regex.Escape(LegacyScriptingTargetFramework), CurrentScriptingTargetFramework, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Global.RegexTimeout));
							upgraded = true;
						}
					}
					return upgraded ? match.Groups[1].Value + string.Join(";", frameworks) + match.Groups[3].Value : match.Value;
				},
				RegexOptions.IgnoreCase,
				TimeSpan.FromMilliseconds(Global.RegexTimeout));
		}

		/// <summary>
		/// The first pass removes PropertyGroups that hold only these three elements, along with
		/// their trailing whitespace. Any such property a user wrote elsewhere is removed as well.
		/// </summary>
		private static string RemoveGeneratedReferencePathPropertyGroups(string projectContent)
		{
			projectContent = Regex.Replace(
				projectContent,
				@"<PropertyGroup[^>]*>\s*(?:<(?:BrateriaRuntimePath|AssemblySearchPaths|ReferencePath)>[\s\S]*?</(?:BrateriaRuntimePath|AssemblySearchPaths|ReferencePath)>\s*)+</PropertyGroup>\s*",
				"",
				RegexOptions.IgnoreCase | RegexOptions.Multiline,
				TimeSpan.FromMilliseconds(Global.RegexTimeout));

			// Then removes any remaining BrateriaRuntimePath, AssemblySearchPaths or ReferencePath
			// element wherever it sits, including inside other PropertyGroups.
			return Regex.Replace(
				projectContent,
				@"\s*<(?:BrateriaRuntimePath|AssemblySearchPaths|ReferencePath)>[\s\S]*?</(?:BrateriaRuntimePath|AssemblySearchPaths|ReferencePath)>",
				"",
				RegexOptions.IgnoreCase | RegexOptions.Multiline,
				TimeSpan.FromMilliseconds(Global.RegexTimeout));
		}

		/// <summary>
		/// Derives reference names from the using text of every .cs file, and always includes the
		/// scripting objects assembly. A document that cannot be read is logged and skipped.
		/// </summary>
		private static HashSet<string> AnalyzeRequiredReferences()
		{
			var requiredReferences = new HashSet<string>();
			var namespaceMappings = new Dictionary<string, string>
			{
				{ "Aspose.Cells", "Aspose.Cells" },
				{ "Aspose.Email", "Aspose.Email" },
				{ "Aspose.Words", "Aspose.Words" },
				{ "Aspose.Imaging", "Aspose.Imaging" },
				{ "Aspose.Pdf", "Aspose.Pdf" },
				{ "Aspose.Cad", "Aspose.Cad" },
				{ "Brateria.Enterprise.Scripting.Objects", "Brateria.Enterprise.Scripting.Objects" },
				{ "Brateria.Enterprise.Metadata", "Brateria.Enterprise.Metadata" },
				{ "Brateria.Enterprise.OpenTunnel", "Brateria.Enterprise.OpenTunnel" },
				{ "Brateria.Enterprise.Sharepoint", "Brateria.Enterprise.Sharepoint" },
				{ "Brateria.Enterprise.Repository", "Brateria.Enterprise.Repository" },
				{ "Microsoft.Data.SqlClient", "Microsoft.Data.SqlClient" },
				{ "System.Data.SqlClient", "Microsoft.Data.SqlClient" },
				{ "Newtonsoft.Json", "Newtonsoft.Json" },
				{ "Telerik.Reporting", "Telerik.Reporting" },
				{ "RestSharp", "RestSharp" },
				{ "CEScriptObjects", "Brateria.Enterprise.Scripting.Objects" },
				{ "Brateria.Metadata", "Brateria.Enterprise.Metadata" },
				{ "Brateria.OpenTunnel", "Brateria.Enterprise.OpenTunnel" },
				{ "Brateria.Sharepoint", "Brateria.Enterprise.Sharepoint" },
				{ "Brateria.Repository", "Brateria.Enterprise.Repository" }
			};

			// Get always needed references
			requiredReferences.Add("Brateria.Enterprise.Scripting.Objects");

			// Analyze each document in the project
			foreach (var document in Project.Documents.Where(d => d.Name.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)))
			{
				try
				{
					var text = document.GetTextAsync().Result;
					var content = text.ToString();

					// Find using statements
					var usingMatches = Regex.Matches(content, @"using\s+([^;]+);", RegexOptions.Multiline, TimeSpan.FromMilliseconds(Global.RegexTimeout));
					foreach (Match usingMatch in usingMatches)
					{
						var usingNamespace = usingMatch.Groups[1].Value.Trim();

						// Map using statements to assemblies
						foreach (var mapping in namespaceMappings)
						{
							// Prefix match, ignoring case, with the first match in table order
							// taking effect. "System.Data.SqlClient" maps to
							// Microsoft.Data.SqlClient. "static X" and "J = X" captures start with
							// "static" or the alias, so they are not mapped.
							if (usingNamespace.StartsWith(mapping.Key, StringComparison.OrdinalIgnoreCase))
							{
								requiredReferences.Add(mapping.Value);
								break;
							}
						}
					}
				}
				catch (Exception ex)
				{
					// Log warning but continue processing
					Console.WriteLine($"Warning: Could not analyze document {document.Name}: {ex.Message}");
				}
			}

			return requiredReferences;
		}

		/// <summary>
		/// Replaces text anywhere in each .cs file, case-sensitively and in table order, not only
		/// in using lines. For example, "MyUploadSPFileHelper" also becomes "MyUploadSpFileHelper".
		/// No replacement contains its own key, so running it again finds nothing more to change.
		/// </summary>
		private static void UpdateUsingStatementsInDocuments()
		{
			var usingMappings = new Dictionary<string, string>
			{
				{ "using CEScriptObjects", "using Brateria.Enterprise.Scripting.Objects" },
				{ "using Brateria.Metadata", "using Brateria.Enterprise.Metadata" },
				{ "using Brateria.OpenTunnel", "using Brateria.Enterprise.OpenTunnel" },
				{ "using Brateria.Sharepoint", "using Brateria.Enterprise.Sharepoint" },
				// Function name changes
				{ "GetSiteIDByURL", "GetSiteIdByUrl" },
				{ "GetDriveIDByName", "GetDriveIdByName" },
				{ "UploadSPFile", "UploadSpFile" },
				{ "GetAllFoldersInSPDriveRootAsList", "GetAllFoldersInSpDriveRootAsList" },
				{ "GetAllFoldersInSPFolderAsList", "GetAllFoldersInSpFolderAsList" },
				{ "GetAllFilesInSPFolderAsList", "GetAllFilesInSpFolderAsList" },
				{ "DownloadSPFile", "DownloadSpFile" },
				{ "CreateSPFolderPathIfNotExists", "CreateSpFolderPathIfNotExists" },
				{ "MoveSPFile", "MoveSpFile" },
				{ "System.Data.SqlClient", "Microsoft.Data.SqlClient" }
			};

			// Texts are read from one snapshot before any change is applied. A read failure aborts
			// the whole pass before anything is written back.
			var documentsToUpdate = new List<(DocumentId documentId, string updatedText)>();

			// Analyze all documents
			foreach (var document in Project.Documents.Where(d => d.Name.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)))
			{
				try
				{
					var text = document.GetTextAsync().Result;
					var content = text.ToString();
					var updatedContent = content;
					var hasChanges = false;
					foreach (var mapping in usingMappings)
					{
						if (updatedContent.Contains(mapping.Key))
						{
							updatedContent = updatedContent.Replace(mapping.Key, mapping.Value);
							hasChanges = true;
						}
					}

					// Runs after the replacements, so a changed document gets both fixes in a
					// single WithText.
					var generatedNamespaceFixedContent = RemoveGeneratedScriptNamespace(updatedContent);
					if (!generatedNamespaceFixedContent.Equals(updatedContent, StringComparison.Ordinal))
					{
						updatedContent = generatedNamespaceFixedContent;
						hasChanges = true;
					}

					if (hasChanges)
					{
						documentsToUpdate.Add((document.Id, updatedContent));
					}
				}
				catch (Exception ex)
				{
					throw new Exception($"Error analyzing document {document.Name}: {ex.Message}");
				}
			}

			// Apply the text changes
			foreach (var (documentId, updatedContent) in documentsToUpdate)
			{
				try
				{
					// Looked up in the latest Project so that each update keeps the earlier ones.
					var currentDocument = Project.GetDocument(documentId);
					if (currentDocument != null)
					{
						var sourceText = SourceText.From(updatedContent, Encoding.UTF8);
						Project = currentDocument.WithText(sourceText).Project;
					}
				}
				catch (Exception ex)
				{
					var docName = Project.GetDocument(documentId)?.Name ?? "Unknown";
					throw new Exception($"Error updating using statements in document {docName}: {ex.Message}");
				}
			}
		}

		private static string RemoveGeneratedScriptNamespace(string text)
		{
			// For example, "namespace <that namespace>;\r\n\r\nusing X;" gives "using X;".
			if (string.IsNullOrWhiteSpace(text))
			{
				return text;
			}

			// Removes a file-scoped "namespace Brateria.Enterprise.Core.Scripting;" at the start
			// of any line, plus up to two following line breaks. Block-form namespaces are not
			// touched.
			return Regex.Replace(
				text,
				@"^(?:\uFEFF)?[ \t]*namespace[ \t]+Brateria\.Enterprise\.Core\.Scripting[ \t]*;[ \t]*(?:\r?\n){0,2}",
				"",
				RegexOptions.Multiline,
				TimeSpan.FromMilliseconds(Global.RegexTimeout));
		}

		/// <summary>
		/// Deletes previously generated global error activity wrappers.
		/// They are identified by an activity script that has the same name as an error script.
		/// </summary>
		public static void RemoveGeneratedActivityScriptsForErrorProfiles()
		{
			if (Project == null)
			{
				return;
			}

			// Only documents whose first folder is Error contribute names, compared ignoring case.
			var errorScriptNames = Project.Documents
				.Where(p => p.Folders.FirstOrDefault()?.Equals("Error", StringComparison.OrdinalIgnoreCase) ?? false)
				.Select(p => Path.GetFileNameWithoutExtension(p.Name))
				.ToHashSet(StringComparer.OrdinalIgnoreCase);

			if (errorScriptNames.Count == 0)
			{
				return;
			}

			// An activity is removed only when it shares an error script's name and its text
			// matches the wrapper pattern. Each candidate's text is read by blocking.
			var generatedActivityDocumentIds = Project.Documents
				.Where(p => p.Folders.FirstOrDefault()?.Equals("Activities", StringComparison.OrdinalIgnoreCase) ?? false)
				.Where(p => errorScriptNames.Contains(Path.GetFileNameWithoutExtension(p.Name)))
				.Where(p => IsGeneratedActivityScript(p.GetTextAsync().Result.ToString(), Path.GetFileNameWithoutExtension(p.Name)))
				.Select(p => p.Id)
				.ToList();

			if (generatedActivityDocumentIds.Count == 0)
			{
				return;
			}

			// The removal happens in memory. DefaultReferencePaths saves afterwards; if nothing
			// matched, IsDirty is left unchanged.
			IsDirty = true;
			foreach (var documentId in generatedActivityDocumentIds)
			{
				Project = Project.RemoveDocument(documentId);
			}
		}

		/// <summary>
		/// Detects an auto-generated global error activity wrapper.
		/// We only remove scripts that still match the wrapper structure exactly.
		/// </summary>
		private static bool IsGeneratedActivityScript(string text, string scriptName)
		{
			// The pattern needs, in this order: the named class with ActivityScriptBase directly
			// after its colon, an Execute(SCProcess batch, Dictionary<string, string> properties)
			// override and a later "return true;". Any text may sit between these parts, and the
			// class name must match in case.
			return Regex.IsMatch(
				text,
				@"class\s+" + Regex.Escape(scriptName) + @"\s*:\s*ActivityScriptBase[\s\S]*override\s+bool\s+Execute\s*\(\s*SCProcess\s+batch\s*,\s*Dictionary\s*<\s*string\s*,\s*string\s*>\s+properties\s*\)[\s\S]*return\s+true\s*;",
				RegexOptions.Multiline,
				TimeSpan.FromMilliseconds(Global.RegexTimeout));
		}

		/// <summary>
		/// Blanks the using line for each default namespace but keeps its newline, so later lines
		/// keep their line numbers. Any trailing // comment and a leading byte-order mark on that
		/// line go with it.
		/// </summary>
		private static string RemoveDefaultUsingDirectives(string text, IEnumerable<string> defaultUsingNamespaces)
		{
			if (string.IsNullOrWhiteSpace(text))
			{
				return text;
			}

			var defaultUsings = defaultUsingNamespaces.Where(p => !string.IsNullOrWhiteSpace(p)).ToHashSet(StringComparer.OrdinalIgnoreCase);
			// [^=;] rules out alias directives, so "using J = System;" is kept. "using static
			// System.Math;" is kept because its capture is not a listed namespace. "global using
			// System.Linq;" is blanked.
			return Regex.Replace(
				text,
				@"^(?:\uFEFF)?[ \t]*(?:global[ \t]+)?using[ \t]+([^=;]+);(?:[ \t]*//[^\r\n]*)?[ \t]*(\r?\n)?",
				match => defaultUsings.Contains(match.Groups[1].Value.Trim()) ? match.Groups[2].Value : match.Value,
				RegexOptions.Multiline,
				TimeSpan.FromMilliseconds(Global.RegexTimeout));
		}

		/// <summary>
		/// Same as DocumentLoad with the script mandatory and Project updated.
		/// </summary>
		public static Document? GenerateEditor(string scriptName, string folderName, string defaultScript)
		{
			return DocumentLoad(scriptName, folderName, defaultScript);
		}
	}
}
