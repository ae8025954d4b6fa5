using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Brateria.Enterprise.Common.Json;
using Newtonsoft.Json;

namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// A settings component of a project stored as JSON, keyed by the component's own Guid.
    /// Accounts point to the component they use through ComponentBlobId.
    /// </summary>
    public class ComponentBlob
    {
        [Key]
        public Guid ComponentGuid { get; set; }

        public string Name { get; set; }

        public ComponentBlobTypes ComponentType { get; set; }

        public string Data { get; set; }

        public int? ProjectId { get; set; }
        public virtual Projects Project { get; set; }

        public virtual ICollection<Accounts> Accounts { get; set; }

        /// <summary>
        /// Writes the component with the compact Brateria JSON settings, the form Data holds.
        /// </summary>
        public static string ObjectToJsonString(object component)
        {
            return JsonConvert.SerializeObject(component, BrateriaJsonSerializer.CreateCompactSettings());
        }
    }
}
