using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.ConfigurationMetadata;

namespace Brateria.Enterprise.Common.Settings
{
    /// <summary>
    /// This abstract class serves as a basis for all user definable Profiles.
    /// </summary>
    [Serializable]
    public abstract class SettingsProfile : ISettingsObject, IGuidIdentified, IItemsCopyPaste, IMigrate, IValidate
    {
        private string _name;

        private List<IItemsCopyPaste> _storedComponents;

        /// <summary>
        /// Constructor of this class.
        /// </summary>
        public SettingsProfile()
        {
            // Each new instance gets a fresh identifier. LoadBaseToXml overwrites it with the
            // saved one, so only a profile that is created rather than loaded keeps this value.
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// Globally unique identifier of this profile.
        /// </summary>
        [ConfigurationHelp("Stable unique identifier of this profile. References from workflows and other settings use this value.")]
        public Guid Id { get; set; }

        /// <summary>
        /// Globally unique identifier of the project this profile belongs to.
        /// </summary>
        [ConfigurationHelp("Identifier of the project that owns this profile.")]
        public Guid ProjectId { get; set; }

        /// <summary>
        /// Name of this profile. The name is used to identify the profile and must
        /// be unique.
        /// </summary>
        [ConfigurationHelp("Human-readable profile name used when selecting and referencing this configuration.", Example = "Production OCR")]
        public virtual string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Indicates if this profile is the default profile. Default profiles serve as a template that cannot be modified by the user.
        /// A copy of the default profile is created and added to the list of profiles instead. Also, default profiles are not included 
        /// in the configuration file.
        /// </summary>
        [ConfigurationHelp("Indicates that this is the built-in default profile. Default profiles normally serve as disabled templates and should be cloned before customization.")]
        public bool IsDefault { get; set; }

        /// <summary>
        /// Indicates if this profile was changed since loading. In this case, the configuration file
        /// must be saved on the next save operation.
        /// </summary>
        [ConfigurationHelp("Runtime change marker used by editors; it is not persisted as profile configuration.")]
        public bool IsDirty { get; set; }


        /// <summary>
        /// Returns the number of times a given dictionary name is used within this profile.
        /// </summary>
        public virtual int HasScriptCnt(string name)
        {
            // The base has no scripts and reports zero uses. Profiles that reference dictionaries
            // override this together with ReplaceScript.
            return 0;
        }

        /// <summary>
        /// Replaces all occurances of a dictionary name old name with a new one.
        /// </summary>
        public virtual void ReplaceScript(string oldName, string newName)
        {
        }

        /// <summary>
        /// Ueturns true if a component with a given ID is used within this profile.
        /// </summary>
        public virtual bool HasComponentId(Guid id)
        {
            // Same default as HasScriptCnt: without an override a profile never claims a
            // component, so ReplaceComponentId has nothing to change.
            return false;
        }

        /// <summary>
        /// Replaces all occurances of an component old ID with a new one.
        /// </summary>
        public virtual void ReplaceComponentId(Guid oldId, Guid newId)
        {
        }

        /// <summary>
        /// If the profile has components that can be copied the components can be stored (default components filtered) here.
        /// </summary>
        [XmlIgnore]
        [ConfigurationHelp("Temporary child components retained while copying or pasting a profile; not persisted as normal configuration.")]
        public List<IItemsCopyPaste> StoredComponents
        {
            get
            {
                // Created lazily, so the getter never returns null. XmlIgnore keeps the list out
                // of XmlSerializer output.
                if (_storedComponents == null)
                {
                    _storedComponents = new List<IItemsCopyPaste>();
                }
                return _storedComponents;
            }
        }

        /// <summary>
        /// If the profile has components that can be copied the parent Document must be set first to have the components stored.
        /// Then StoreItems can be called to store the items (default components filtered) into the list here.
        /// </summary>
        public virtual void StoreItems()
        {
        }

        /// <summary>
        /// If the profile has child components this profile must be assigned to the other profile child components as StoredComponents.Dictionary and,
        /// the components must be added to the children list as well
        /// </summary>
        /// <param name="storedProfiles"></param>
        public virtual void LinkStoredProfiles(List<IItemsCopyPaste> storedProfiles)
        {
        }

        /// <summary>
        /// Delete the stored items, if no longer needed.
        /// </summary>
        public virtual void UnStoreItems()
        {
            if (_storedComponents != null)
            {
                // Each child releases its own stored items first, so nested stored lists are
                // emptied before this level is cleared. Nothing happens when the list was never
                // created.
                _storedComponents.ForEach(p => p.UnStoreItems());
                _storedComponents.Clear();
            }
        }

        /// <summary>
        /// If the profile has child components this profile must assign actual profiles from stored profiles referenced by unique id
        /// and add those to the children list too.
        /// </summary>
        /// <param name="logic"></param>
        public virtual void UpdateFromStored(RulePasteLogic logic)
        {
        }

        /// <summary>
        /// Returns child components - by default the stored components.
        /// </summary>
        /// <returns></returns>
        public virtual IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            // Enumeration is deferred and reads the live list. Changing StoredComponents while a
            // caller is still iterating makes the List enumerator throw InvalidOperationException.
            // Reaching the getter here also creates an empty list.
            foreach (var c in StoredComponents)
            {
                yield return c;
            }
        }

        /// <summary>
        /// Writes all settings of the base class into the given XML structures.
        /// </summary>
        /// <param name="xml">the document which is to be used to generate further XML elements</param>
        /// <param name="xmlElement">the element which will be enriched by further child elements</param>
        /// <returns></returns>
        public XmlElement SaveBaseToXml(XmlDocument xml, XmlElement xmlElement)
        {
            // Records the runtime type of the concrete subclass, not SettingsProfile, so the
            // element names the exact type it was written from.
            XmlAttribute xa = xml.CreateAttribute("AssemblyQualifiedName");
            xa.Value = GetType().AssemblyQualifiedName;
            xmlElement.Attributes.Append(xa);

            XmlElement xe = xml.CreateElement("Id");
            // Written in the default hyphenated 36-character form, which new Guid(string) in
            // LoadBaseToXml parses back.
            xe.InnerText = Id.ToString();
            xmlElement.AppendChild(xe);

            xe = xml.CreateElement("Name");
            xe.InnerText = Name;
            xmlElement.AppendChild(xe);

            xe = xml.CreateElement("IsDefault");
            // Boolean.ToString writes "True" or "False".
            xe.InnerText = IsDefault.ToString();
            xmlElement.AppendChild(xe);
            return xmlElement;
        }

        /// <summary>
        /// Loads all settings from XML that are inherited from the base class.
        /// </summary>
        /// <param name="xn">the XML node which children are to be evaluated.</param>
        public void LoadBaseToXml(XmlNode xn)
        {
            // The base fields are always read with optional set to false, independent of the flag
            // a subclass's LoadFromXml receives. A malformed Id makes the Guid constructor throw
            // FormatException.
            Id = new Guid(SettingsLoader.LoadString(xn, "Id", false));
            // Assigns the field directly, so an overridden Name setter does not run during
            // loading.
            _name = SettingsLoader.LoadString(xn, "Name", false);
            IsDefault = SettingsLoader.LoadBoolean(xn, "IsDefault", false);
        }

        /// <summary>
        /// Validate profile properties.
        /// </summary>
        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            try
            {
                // Any exception from an overriding Validate becomes a single Error result carrying
                // the profile name, so callers get a list instead of an exception.
                return Validate();
            }
            catch (Exception ex)
            {
                return new List<ValidateResult>() { new ValidateResult("Error validating profile '" + Name + "' : " + ex.Message, ValidateResult.Weights.Error) };
            }
        }

        /// <summary>
        /// Validate profile properties.
        /// </summary>
        public virtual List<ValidateResult> Validate()
        {
            // An empty list means the profile passed. Subclasses add their own results.
            return new List<ValidateResult>();
        }

        /// <summary>
        /// Migrate profile settings.
        /// </summary>
        public virtual void Migrate(ConfigMigration migration)
        {

        }

        /// <summary>
        /// Write all setting values to xml
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public abstract XmlElement SaveToXml(XmlDocument xml);

        /// <summary>
        /// Loads all setting values from xml.
        /// </summary>
        /// <param name="xnMain">Root node of this object's XML tree.</param>
        /// <param name="optional">Defines if all values are optional and hence fault tolerant.</param>
        /// <returns>Current object.</returns>
        public abstract ISettingsObject LoadFromXml(XmlNode xnMain, bool optional);
    }
}
