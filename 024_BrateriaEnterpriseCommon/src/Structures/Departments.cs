using System.ComponentModel.DataAnnotations;

namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// A department value assigned to a security group (written from its caller, SecurityService in the portal, which
    /// replaces a group's rows as a whole when the group is saved).
    /// </summary>
    public class Departments
    {
        //gets or sets the internal identifier
        [Key]
        public int Id { get; set; }

        //gets or sets the Id of the group to which the department belongs
        public int SecurityGroupId { get; set; }

        //gets or sets the department value
        public string DepartmentValue { get; set; }
    }
}
