using System;
using System.IO;
using System.Text.Json;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Scripting.Objects;

namespace Brateria.Enterprise.Scripting
{
    //---------------------------------------------------------------------
    /// <summary>
    /// Defines a reference to a loaded assembly including its path and library name.
    /// </summary>
    //---------------------------------------------------------------------
    public class AssemblyInfo
    {
        /// <summary>
        /// Gets or sets the simple name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the physical path.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the public key token.
        /// </summary>
        public string PublicKeyToken { get; set; }
    }

}
