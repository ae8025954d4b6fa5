/*
 * Declares a file-system connector that adds nothing to BaseConnector and only passes its
 * constructor arguments through.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Core.BaseConnectors;

public class FileSystemConnector : BaseConnector
{
	public FileSystemConnector(Importer imp, bool isTest, IProgress<ProgressMessage> progress, CancellationToken ct) : base(imp, isTest, progress, ct)
	{
	}
}
