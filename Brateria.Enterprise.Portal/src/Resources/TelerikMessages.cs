namespace Brateria.Enterprise.Portal.Resources {
    using System;
    
    
    /// <summary>
    ///   The resource class of the Telerik component messages (TelerikMessages.resx beside it), read by SampleResxLocalizer.
    ///   The resx holds no messages yet, so every key looks up null.
    /// </summary>
    public class TelerikMessages {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal TelerikMessages() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Brateria.Enterprise.Portal.Resources.TelerikMessages", typeof(TelerikMessages).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all resource lookups using this class.
        /// </summary>
        public static global::System.Globalization.CultureInfo Culture { get; set; }
    }
}
