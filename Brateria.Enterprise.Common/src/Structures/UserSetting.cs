using System;
using System.ComponentModel.DataAnnotations;

namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// One named setting of a portal user. SettingName and UserId together are the key.
    /// </summary>
    public class UserSetting
    {
        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string SettingName { get; set; }

        public int UserId { get; set; }

        public string SettingValue { get; set; }

        public virtual SecurityUser User { get; set; }
    }
}
