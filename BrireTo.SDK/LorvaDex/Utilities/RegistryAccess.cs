/*
 * Stores and reads application settings as Windows registry values under a base key in the current
 * user's hive, behind the IPersistenceManager interface. A lazily created shared instance takes
 * its base key from a --registry command-line argument or a built-in default. The root and base
 * paths are joined into a current path, and each typed Set, Get, TryGet and path read appends its
 * sub key to that path. Reads turn the raw value into the asked type through a Convert extension
 * and fall back to defaults instead of throwing, while path reads also test that the stored folder
 * could exist. Writes and deletions raise OptionsChanged only after the registry call returns, so
 * a failed change raises no event.
 */
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public sealed class RegistryAccess : IPersistenceManager
    {
        /// <summary>
        /// Raised after this instance writes or deletes options.
        /// </summary>
        public event EventHandler<OptionChangeType> OptionsChanged;

        #region Singleton  
        /// <summary>
        /// Shared instance, typed as the interface so RegistryAccessHelper can swap in any
        /// IPersistenceManager.
        /// </summary>
        static IPersistenceManager _instance = null;
        /// <summary>
        /// Lock object that keeps two threads from both creating the first instance.
        /// </summary>
        static object _mutex = new object();

        /// <summary>
        /// Marks this constructor for SimpleIoc, which then builds the class with the built-in
        /// default base key.
        /// </summary>
        [PreferredConstructor]
        public RegistryAccess()
            : this(@"SOFTWARE\PCB Lornetro\G4\") { }

        public static IPersistenceManager Instance
        {
            get
            {
                lock (_mutex)
                {
                    if (_instance == null)
                    {
                        // Takes the argument right after --registry as the base key, e.g. args
                        // "--registry" "A\B\" give "A\B\"; a missing flag, or a flag in last
                        // place, gives null and so the default key.
                        var app  = LDEnvironmentLegacy.CommandLineArgs.SkipWhile(arg => arg != "--registry").Skip(1).FirstOrDefault();
                        if(String.IsNullOrEmpty(app))
                        _instance = new RegistryAccess();
                        else
                            _instance = new RegistryAccess(app);
                    }
                }
                return _instance;
            }
            // Lets RegistryAccessHelper replace the shared instance; because the replacement is
            // not null, later gets return it as-is.
            internal set => _instance = value;
        }
        #endregion

        #region Class Required Ctor
        /// <summary>
        /// Full hive name, because Registry.SetValue and Registry.GetValue need the whole key name;
        /// ToJson, the cleanup and the list methods use Registry.CurrentUser directly and ignore
        /// this value.
        /// </summary>
        private string _keyRootPath = @"HKEY_CURRENT_USER\";
        #endregion Class Required Ctor

        #region Member Attributes
        /// <summary>
        /// Key below the hive; it should end with a backslash because DeleteSubkeyValue and the
        /// typed reads and writes append sub keys to it by plain string concatenation.
        /// </summary>
        private string _keyBasePath;
        /// <summary>
        /// Root and base joined by RefreshKeyPaths, and recomputed whenever either path setter
        /// runs.
        /// </summary>
        private string _keyCurrPath;
        bool _inManufacturing;
        #endregion Member Attributes

        #region Ctor Section
        public RegistryAccess(string basePath)
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // True when a Manufacturing.txt marker file exists in the product folder under common
            // application data at construction time; the file is not checked again later.
            _inManufacturing = File.Exists(System.IO.Path.Combine(appData, @"PCB Lornetro\G4\Manufacturing.txt"));
            // Goes through the property setter so KeyCurrPath is computed; _keyRootPath already
            // holds its initial value at this point.
            KeyBasePath = basePath;
        }
        #endregion Ctor Section

        #region Accessors
        public string KeyRootPath
        {
            get { return _keyRootPath; }
            // Both path setters recompute KeyCurrPath, so later reads and writes follow the new
            // location.
            set { _keyRootPath = value; RefreshKeyPaths(); }
        }
        public string KeyBasePath
        {
            get { return _keyBasePath; }
            set { _keyBasePath = value; RefreshKeyPaths(); }
        }
        public string KeyCurrPath
        {
            get { return _keyCurrPath; }
        }
        public bool InManufacturing
        {
            get { return _inManufacturing; }
            // Lets callers override the result of the marker-file check.
            set { _inManufacturing = value; }
        }
        #endregion Accessors

        #region Public Writing Interface
        // Write the supplied parameter to the registry
        public void Set<T>(string subKey, string valName, T val)
        {
            // Writes nothing and raises no event when valName is empty or val is null; any
            // registry exception is swallowed, also without an event.
            try
            {
                // With base "A\B\", subKey "Options" addresses "HKEY_CURRENT_USER\A\B\Options",
                // while an empty subKey addresses the base key itself.
                var key = string.IsNullOrEmpty(subKey) ? KeyCurrPath : KeyCurrPath + subKey;
                if(!string.IsNullOrEmpty(valName))
                    if(val != null)
                    {
                        // Registry.SetValue creates the key when it is missing and picks the
                        // registry value kind from the runtime type of val.
                        Registry.SetValue(key, valName, val);
                        // Flags are combined with |=, so a ConfigFolder write reports General |
                        // ConfigFolder; the subKey match is exact, so "Options\" reports General
                        // only.
                        var change = OptionChangeType.General;
                        if (subKey == "Options" && valName == "ConfigFolder")
                            change |= OptionChangeType.ConfigFolder;
                        if (subKey == "Options" && valName == "DownloadFolder")
                            change |= OptionChangeType.DataFolder;
                        OptionsChanged?.Invoke(this, change);
                    }
            }
            catch { }
        }

        public void Set<K, T>(string subKey, K valName, T val) where K : Enum
        {
            // Uses the enum member's name as the value name, so renaming a member changes which
            // registry value is addressed.
            Set(subKey, valName.ToString(), val);
        }
        #endregion

        #region Public Reading Interface
        /// <summary>
        /// Returns false, with result set to default(T), when valName is empty, the key or value is
        /// absent, conversion fails or the registry throws.
        /// </summary>
        public bool TryGet<T>(string subKey, string valName, out T result)
        {
            var success = false;
            result = default(T);
            if(!string.IsNullOrEmpty(valName))
                try
                {
                    var key = string.IsNullOrEmpty(subKey) ? KeyCurrPath : KeyCurrPath + subKey;
                    if (key != null)
                    {
                        // Registry.GetValue returns null both for a missing key and, given this
                        // default, for a missing value, so either case leaves success false.
                        object val = Registry.GetValue(key, valName, null);
                        if(val != null)
                            success = this.Convert(val, out result);
                    }
                }
                catch {/* Do now know how to handle */}
            return success;
        }

        public bool TryGet<K, T>(string subKey, K valName, out T result) where K : Enum
        {
            return TryGet(subKey, valName.ToString(), out result);
        }

        /// <summary>
        /// Converts a value read from the registry to the type asked for.
        /// </summary>
        private bool Convert<T>(object val, out T result)
        {
            // Delegates to the Convert extension on object, whose success flag becomes the read's
            // success.
            return val.Convert(out result);
        }

        /// <summary>
        /// Works like TryGet for strings, but a stored path that fails ValidatePath is treated as
        /// absent and also triggers its notification.
        /// </summary>
        public bool TryGetPath(string subKey, string valName, out string result)
        {
            var success = false;
            result = String.Empty;
            if(!string.IsNullOrEmpty(valName))
                try
                {
                    var key = string.IsNullOrEmpty(subKey) ? KeyCurrPath : KeyCurrPath + subKey;
                    if (key != null)
                    { 
                        // A value that is not a string makes this cast throw, and the catch turns
                        // that into a false return.
                        var val = (string)Registry.GetValue(key, valName, null);
                        // ValidatePath accepts null, so a missing value passes here and is then
                        // rejected by the null check below.
                        if (!ValidatePath(val)) val = null;
                        if (val != null)
                        {
                            result = val;
                            success = true;
                        }
                    }
                }
                catch {/* Do now know how to handle */}
            return success;
        }

        /// <summary>
        /// Returns defVal when valName is empty, or when the value is missing, is not a string or
        /// is an invalid path.
        /// </summary>
        public string GetPath(string subKey, string valName, string defVal)
        { 
            var result = defVal;
            if (!string.IsNullOrEmpty(valName))
            { 
                var key = string.IsNullOrEmpty(subKey) ? KeyCurrPath : KeyCurrPath + subKey;
                string val = "";
                try
                { 
                    // Passing defVal makes a missing value come back as defVal, which is then
                    // validated like a stored one; a missing key gives null instead, which also
                    // ends as defVal.
                    val = (string)Registry.GetValue(key, valName, defVal);
                    if (!ValidatePath(val)) val = null;
                    // result is only assigned here, so a failed cast leaves it at the initial
                    // defVal.
                    result = val ?? defVal;
                }
                catch { /* Do now know how to handle */}
            }
            return result;
        }
        /// <summary>
        /// Accepts a path that is empty, names an existing file or folder, or names a folder that
        /// could be created; notify controls whether a failure is broadcast.
        /// </summary>
        public static bool ValidatePath(string path, bool notify = true)
        {
            var succeeded = false;
            try
            {
                // Empty input is accepted without any file system access, and existing entries are
                // left untouched.
                if (!String.IsNullOrEmpty(path) && !File.Exists(path) && !Directory.Exists(path))
                {
                    // Creates and then removes the folder as a probe; an illegal name, a missing
                    // drive or denied access throws and ends in the catch.
                    Directory.CreateDirectory(path);
                    Directory.Delete(path);
                }
                succeeded = true;
            }
            catch
            {
                // Sends a PathInSettingsInvalid payload carrying the path through the MVVM Light
                // default messenger to any subscribed listener.
                if (notify)
                    Messenger.Default.Send(new MessagePayload("PathInSettingsInvalid", path));
            }
            return succeeded;
        }
        /// <summary>
        /// Returns defVal when valName is empty, nothing is stored, conversion fails or the
        /// registry throws.
        /// </summary>
        public T Get<T>(string subKey, string valName, T defVal)
        {
            var result = defVal;
            if(!string.IsNullOrEmpty(valName))
                try
                {
                    var key = string.IsNullOrEmpty(subKey) ? KeyCurrPath : KeyCurrPath + subKey;
                    // A missing value returns defVal itself, which then goes through Convert just
                    // like a stored value.
                    object val = Registry.GetValue(key, valName, defVal);
                    // A missing key yields null, which the first test catches.
                    if (val == null || !this.Convert(val, out result))
                        result = defVal;
                }
                catch (Exception){/* Do now know how to handle */}
            return result;
        }

        public T Get<K, T>(string subKey, K valName, T defVal) where K : Enum
        {
            return Get(subKey, valName.ToString(), defVal);
        }

        /// <summary>
        /// The values and sub keys under the base key, sub keys as nested objects; empty when the
        /// key cannot be read.
        /// </summary>
        public JObject ToJson()
        {
            var result = new JObject();
            try
            {
                // Opens the base key read-only under the current user hive, independent of
                // KeyRootPath; a missing key gives null and so an empty object.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_keyBasePath))
                {
                    AddToJson(key, result);
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Copies each value of key into json under its name, then recurses into each sub key to
        /// build a nested object.
        /// </summary>
        private static void AddToJson(RegistryKey key, JObject json)
        {
            if (key != null)
            {
                foreach (var name in key.GetValueNames())
                {
                    // The default value of a key has an empty name, so it lands under the ""
                    // property.
                    json[name] = JToken.FromObject(key.GetValue(name));
                }
                foreach (var name in key.GetSubKeyNames())
                {
                    var child = new JObject();
                    using (RegistryKey subKey = key.OpenSubKey(name))
                    {
                        AddToJson(subKey, child);
                    }
                    // Sub keys are written after values, so a sub key that shares a name with a
                    // value replaces that value in the output.
                    json[name] = child;
                }
            }
        }
        #endregion

        #region Public Cleanup Interface
        // Delete the subkey chain
        public void DeleteAllSubkeys(string subKey, string altKeyBasePath = "")
        {
            // Deletes the named sub key and everything beneath it, relative to the current user
            // hive and to either the base key or altKeyBasePath when one is given.
            string subSubKey = string.Empty;
            // An empty subKey does nothing, which keeps the base key itself from being deleted.
            if(!string.IsNullOrEmpty(subKey))
            {
                if (string.IsNullOrEmpty(altKeyBasePath))
                    altKeyBasePath = _keyBasePath;

                subSubKey = System.IO.Path.Combine(altKeyBasePath, subKey);

                try
                {
                    // Throws when the key does not exist, and the catch then skips the event.
                    Registry.CurrentUser.DeleteSubKeyTree(subSubKey);
                    OptionsChanged?.Invoke(this, OptionChangeType.General);
                }
                catch
                {

                }
            }
        }
        public void DeleteSubkeyValue(string subKey, string val)
        {
            if (!string.IsNullOrEmpty(subKey))
            {
                // Joined by concatenation, unlike the Path.Combine used by the other cleanup and
                // list methods, so the base path needs its trailing backslash.
                var tempPath = $"{KeyBasePath}{subKey}";
                try
                {
                    // Opened writable because DeleteValue needs write access; the result is null
                    // when the key is missing.
                    RegistryKey subSubKey = Registry.CurrentUser.OpenSubKey(tempPath, true);

                    if (subSubKey != null)
                    {
                        // The event fires only when a value was actually present and deleted.
                        if (subSubKey.GetValue(val, null) != null)
                        {
                            subSubKey.DeleteValue(val);
                            OptionsChanged?.Invoke(this, OptionChangeType.General);
                        }
                        subSubKey.Close();
                    }
                }
                catch
                {

                }
            }
        }
        #endregion Public Cleanup Interface

        #region Get Path Lists
        /// <summary>
        /// Returns the names of the direct sub keys under the base key plus subKey; the default
        /// empty subKey lists the base key's own sub keys, and any failure returns an empty list.
        /// </summary>
        public List<string> GetListOfKeys(string subKey = "")
        {
            List<string> values = new List<string>();
            // Path.Combine inserts a backslash when one is needed, so "A\B" and "Options" give
            // "A\B\Options".
            string subSubKey = System.IO.Path.Combine(_keyBasePath, subKey);
            
            try
            {
                RegistryKey subSubKeyObj = Registry.CurrentUser.OpenSubKey(subSubKey, true);

                if (subSubKeyObj != null)
                {
                    var subkeys = subSubKeyObj.GetSubKeyNames();
                    foreach (var key in subkeys)
                    {
                        values.Add(key);
                    }
                }
            }
            catch
            {

            }
            return values;
        }

        /// <summary>
        /// Returns the value names under the base key plus subKey; unlike GetListOfKeys, an empty
        /// subKey returns an empty list rather than the base key's values.
        /// </summary>
        public List<string> GetListOfValueNames(string subKey)
        {
            List<string> values = new List<string>();
            if (!string.IsNullOrEmpty(subKey))
            {
                string subSubKey = System.IO.Path.Combine(_keyBasePath, subKey);
                try
                {
                    RegistryKey subSubKeyObj = Registry.CurrentUser.OpenSubKey(subSubKey, true);

                    if (subSubKeyObj != null)
                    {
                        var subkeys = subSubKeyObj.GetValueNames();
                        foreach (var key in subkeys)
                        {
                            values.Add(key);
                        }
                    }
                }
                catch
                {

                }
            }
            return values;
        }
        #endregion

        #region Path Manipulation
        // Refresh the current key path so the subkeys may be chained properly
        void RefreshKeyPaths()
        {
            // Path.Combine adds a separator only when the root lacks one, so "HKEY_CURRENT_USER\"
            // and "A\B\" give "HKEY_CURRENT_USER\A\B\"; a base starting with a backslash would
            // replace the root entirely.
            _keyCurrPath = System.IO.Path.Combine(_keyRootPath, _keyBasePath);
        }
        #endregion
    }
}
