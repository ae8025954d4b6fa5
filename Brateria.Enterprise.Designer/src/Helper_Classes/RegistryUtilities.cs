using System.Linq;
using Microsoft.Win32;

namespace Brateria.Enterprise.Designer.Helper_Classes
{
    public class RegistryUtilities
    {
        /// <summary>
        /// renames a subkey of the passed in registry key
        /// </summary>
        /// <param name="parentKey">
        /// The parent of the key that is being copied
        /// </param>
        /// <param name="subKeyName">
        /// The name of the key that is being renamed
        /// </param>
        /// <param name="newSubKeyName">
        /// The new name of the key 
        /// </param>
        public bool RenameSubKey(RegistryKey parentKey,
            string subKeyName, string newSubKeyName)
        {
            // The copy runs before the delete, so if the copy throws, the original key remains.
            // The method always returns true; failures surface as exceptions.
            CopyKey(parentKey, subKeyName, newSubKeyName);
            parentKey.DeleteSubKeyTree(subKeyName);

            return true;
        }

        /// <summary>
        /// Copy a registry key.
        /// </summary>
        /// <param name="parentKey">
        /// The parent key the key that is being copied resides in.
        /// </param>
        /// <param name="keyNameToCopy">
        /// The key to copy's name.
        /// </param>
        /// <param name="newKeyName">
        /// The new name of the copied key (note this is not the full path
        /// just the key name)
        /// </param>
        /// <returns>A boolean representing success.</returns>
        public bool CopyKey(RegistryKey parentKey, string keyNameToCopy, string newKeyName)
        {
            //Create new key
            var destinationKey = parentKey.CreateSubKey(newKeyName);

            //Open the sourceKey we are copying from
            var sourceKey = parentKey.OpenSubKey(keyNameToCopy);

            // CreateSubKey opens an existing key, so values are merged into an existing
            // destination rather than replacing it.
            RecurseCopyKey(sourceKey, destinationKey);

            return true;
        }

        /// <summary>
        /// Copies every value, then recreates each subkey and recurses, so the whole source tree is
        /// copied.
        /// </summary>
        private void RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            //copy all the values

            foreach (var valueName in sourceKey.GetValueNames())
            {
                var objValue = sourceKey.GetValue(valueName);
                // The kind is passed so each value keeps the source's registry type instead of one
                // inferred from the .NET object.
                var valKind = sourceKey.GetValueKind(valueName);
                destinationKey.SetValue(valueName, objValue, valKind);
            }

            //For Each subKey 
            //Create a new subKey on destination 
            //Call RecurseCopyKey recursively
            foreach (var sourceSubkeyName in sourceKey.GetSubKeyNames())
            {
                var sourceSubkey = sourceKey.OpenSubKey(sourceSubkeyName);
                var destSubKey = destinationKey.CreateSubKey(sourceSubkeyName);
                RecurseCopyKey(sourceSubkey, destSubKey);
            }
        }
    }
}
