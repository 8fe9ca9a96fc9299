/*
 * Snapshots every value of one HKLM registry key, with its data and kind, and later writes the
 * snapshot back. This undoes the edits made to the scanner's service object key between Save and
 * Restore. Program calls Save before touching the key and Restore at the end. Both return false
 * instead of throwing when the key is missing or an operation fails, and only values are handled,
 * not subkeys.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace ELDEVIK
{
    class SaveRestoreRegistry
    {
        private string RegKey;
        private Dictionary<string, KeyValuePair<object, RegistryValueKind>> DataSaver = new Dictionary<string, KeyValuePair<object, RegistryValueKind>>();
        private RegistryKey key;
        public SaveRestoreRegistry(string key_name)
        {
            RegKey = key_name;

        }

        public bool Save()
        {
            try
            {

                key = Registry.LocalMachine.OpenSubKey(RegKey);
                if (key == null)
                    return false;

                // Each value is stored with its kind, unexpanded, so it is written back as it was.
                foreach (string vSubValue in key.GetValueNames())
                    DataSaver.Add(vSubValue, new KeyValuePair<object, RegistryValueKind>(key.GetValue(vSubValue, null, RegistryValueOptions.DoNotExpandEnvironmentNames), key.GetValueKind(vSubValue)));


                key.Close();
                key = null;
            }
            catch (Exception ex)
            {
                if (key != null)
                    key.Close();
                key = null;
                return false;
            }
            return true;
        }

        public bool Restore()
        {
            try
            {
                key = Registry.LocalMachine.OpenSubKey(RegKey, true);
                if (key == null)
                    return false;


                // Every current value is deleted first, so values created after Save are removed
                // too. With an empty snapshot the key is left with no values.
                foreach (string vSubValue in key.GetValueNames())
                    key.DeleteValue(vSubValue);

                // Each value is written back with its saved RegistryValueKind.
                foreach (string vSubValue in DataSaver.Keys)
                    key.SetValue(vSubValue, DataSaver[vSubValue].Key, DataSaver[vSubValue].Value);

                key.Close();
                key = null;
            }
            catch (Exception ex)
            {
                if (key != null)
                    key.Close();
                key = null;
                return false;
            }

            return true;
        }
    }



}
