using MFilesAPI;
using Newtonsoft.Json;
using System;

namespace AdobeSignVaultApp
{
    /// <summary>
    /// NamedValues helpers that turn a failed or non-string read into an empty string.
    /// </summary>
    public static class MFNamedValuesExtensions
    {

        /// <summary>
        /// Gets the JSON variable value straight in the NamedValues without a variable easily.
        /// </summary>
        /// <param name="namedValues">Parent JSON object.</param>
        /// <param name="key">The name of the attribute queried from the given JSON object.</param>
        /// <returns>The value of the defined value in given JSON object. If no value is found, returns an empty string.</returns>
        public static string GetValueOrEmpty(this NamedValues namedValues, string key)
        {
            try
            {
                // A missing key or a value that is not a string throws, and the catch returns ""
                // instead.
                return (string)namedValues.get_Value(key);
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
    /// <summary>
    /// Makes subsequent key storing and retrieving in M-Files vaults easier when used with AdobeSignVault.
    /// </summary>
    public class MFNamedValues
    {

        /// <summary>
        /// The M-files named value type (e.g. MFNamedValueType.MFConfigurationValue, or MFNamedValueType.MFVaultApplicationDefined).
        /// </summary>
        public MFNamedValueType Type { get; private set; }

        /// <summary>
        /// The namespace identifier, informed as a static string.
        /// </summary>
        public string NameSpace { get; private set; }

        /// <summary>
        /// The key value set by the developer, informed as a static string.
        /// </summary>
        public string Key { get; private set; }

        /// <summary>
        /// The value being stored into the values in namedValues.
        /// </summary>
        private NamedValues NValues { get; set; }

        /// <summary>
        /// Builds a new abstract object that helps access the values stored in M-Files.
        /// </summary>
        /// <param name="type">See help for Type.</param>
        /// <param name="nameSpace">See help for NameSpace.</param>
        /// <param name="key">See help for Key.</param>
        public MFNamedValues(MFNamedValueType type, string nameSpace, string key)
        {
            // Values are not loaded here. Load must run before Save, because Save writes into the
            // NValues collection that Load fetches.
            this.Type = type;
            this.NameSpace = nameSpace;
            this.Key = key;
            this.NValues = null;
        }

        /// <summary>
        /// Loads the value of the specified key, stored inside the NamedValues.
        /// </summary>
        /// <typeparam name="T">The type of the key being requested in the NamedValues.</typeparam>
        /// <param name="vault">The vault in which the values are being accessed.</param>
        public T Load<T> (Vault vault) where T : new()
        {
            // Loads the NamedValue.
            this.NValues = vault.NamedValueStorageOperations.GetNamedValues(
                this.Type,
                NameSpace);
            
            // If the stored configuration was empty, the M-Files server needs to configure these values.
            if (this.NValues.GetValueOrEmpty(this.Key) == "")
            {
                // An empty or missing key is first filled with the JSON of a default-constructed
                // T. It is then re-read, so the method always deserializes text that is stored in
                // the vault.
                Save<T>(vault, new T());

                this.NValues = vault.NamedValueStorageOperations.GetNamedValues(
                    this.Type,
                    NameSpace);
            }
            
            // Reads the value with the specific type given as the parameter.
            return JsonConvert.DeserializeObject<T>(this.NValues.GetValueOrEmpty(this.Key));
        }

        /// <summary>
        /// Saves the given object as a JSON file into the NamedValues with the specified key.
        /// </summary>
        /// <typeparam name="T">The type of the object being stored inside the NamedValues.</typeparam>
        /// <param name="vault">The vault in which the values should be stored.</param>
        /// <param name="t">The object being serialized and stored as JSON text.</param>
        public void Save<T>(Vault vault, T t)
        {
            // Stored as indented JSON under Key. Other keys in the same namespace keep the values
            // that were loaded, and the whole collection is written back.
            this.NValues.set_Value(this.Key, JsonConvert.SerializeObject(t, Formatting.Indented));
            vault.NamedValueStorageOperations.SetNamedValues(
                this.Type,
                NameSpace,
                NValues);
        }

    }
}
