using MeshInterface;
using MeshServersCommon.code;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Web;

namespace MeshServersCommon
{
    /// <summary>
    /// Abstract class which defines a configuration item contract.
    /// The configuration item is an item which can have multiple setting values.
    /// </summary>
    /// <remarks>
    /// Get configuration, Set configration and Validate methods should be implemented, otherwise it will crash in runtame.
    /// </remarks>
    /// <example>
    /// public class MyConfigurationItem: ConfigurationItem
    /// {
    ///     public string SomeSetting {get;set;}
    /// }
    /// </example>
    [DataContract]
    public abstract partial class ConfigurationItem : IConfigurationItem, IValidatedComponent, IVersionable
    {
        /// <summary>
        /// Get a dictionary containing all settings for the configuration item.
        /// Settings result must match with the Set and Get methods defined for the configuration items.
        /// </summary>
        private Dictionary<string, Type> _settingsDefinition;
        /// <summary>
        /// Built once per instance on first read and then cached, so properties are never re-read
        /// afterwards. Keys use the exact property names, which makes ContainsKey case-sensitive.
        /// </summary>
        public Dictionary<string, Type> SettingsDefinition
        {
            get
            {
                if (_settingsDefinition == null)
                {
                    _settingsDefinition = new Dictionary<string, Type>();
                    var t = this.GetType();
                    // GetRuntimeProperties also returns inherited and non-public properties. If
                    // two of them share a name, such as a property hidden with "new", Add throws
                    // on the first read.
                    foreach (var pi in RuntimeReflectionExtensions.GetRuntimeProperties(t))
                    {
                        _settingsDefinition.Add(pi.Name, pi.PropertyType);
                    }
                }
                return _settingsDefinition;
            }
        }
                
        /// <summary>
        /// Checks the item's settings; an item that does not override it cannot be validated.
        /// </summary>
        public virtual OperationResult Validate()
        {
            throw new NotImplementedException($"{GetType().Name} does not implement Validate.");
        }

        /// <summary>
        /// Version of the item's contract; an item that does not override it has none.
        /// </summary>
        public virtual float GetVersion()
        {
            throw new NotImplementedException($"{GetType().Name} does not implement GetVersion.");
        }

        /// <summary>
        /// Loads the item's own configuration items; an item that does not override it has nothing to load.
        /// </summary>
        public virtual OperationResult LoadConfigurationItems()
        {
            throw new NotImplementedException($"{GetType().Name} does not implement LoadConfigurationItems.");
        }

        /// <summary>
        /// Get the definition for a given setting value.
        /// </summary>
        /// <param name="settingName">Name of the configuration item from which you want to retrieve the value.</param>
        /// <returns>OperationResult containing the value of the configuration item desired.</returns>
        public virtual OperationResult GetSettingValue(string settingName)
        {
            var result = new OperationResult();
            
            try
            {
                // The key check is case-sensitive but the loop below compares ignoring case. A
                // name must therefore match exactly to get past this gate.
                if (SettingsDefinition.ContainsKey(settingName))
                {
                    var t = this.GetType();
                    foreach (var pi in RuntimeReflectionExtensions.GetRuntimeProperties(t))
                    {
                        // The loop does not stop at the first hit, so if several properties match
                        // ignoring case, the last one wins.
                        if (string.Equals(pi.Name, settingName, StringComparison.OrdinalIgnoreCase))
                        {
                            // Success stays true even if no property matched, and then Result is
                            // left unset.
                            result.Result = pi.GetValue(this);
                        }
                    }
                    result.Success = true;
                }
                else
                {
                    result.Success = false;
                    // An unknown name is reported as a value inside the result, not as an
                    // exception. Callers must check Success before using Result as a setting
                    // value.
                    result.Result = ConfigurationItemError.InvalidSettingName;
                }

            }
            catch (Exception e)
            {
                result.Success = false;
                // Any reflection failure is also returned in Result, so Result can hold a setting
                // value, an error code or an exception.
                result.Result = e;
            }
            return result;
        }

        /// <summary>
        /// Performs a configuration item set with a given configuration item path.
        /// </summary>
        /// <param name="settingName">Name of the setting to be updated.</param>
        /// <param name="value">value of the setting desired.</param>
        public virtual OperationResult SetValue(string settingName, object value)
        {
            var result = new OperationResult();

            try
            {
                // This gate is exact-case, while the match below ignores case, the same as in
                // GetSettingValue.
                if (SettingsDefinition.ContainsKey(settingName))
                {
                    var t = this.GetType();
                    foreach (var pi in RuntimeReflectionExtensions.GetRuntimeProperties(t))
                    {
                        if (string.Equals(pi.Name, settingName, StringComparison.OrdinalIgnoreCase))
                        {
                            // The value is not converted to the property type. A value of the
                            // wrong type or a missing setter makes SetValue throw, and the catch
                            // below handles it.
                            pi.SetValue(this, value);
                        }
                    }
                    // This is reported as success even when nothing was assigned.
                    result.Success = true;
                }
                else
                {
                    result.Success = false;
                    result.Result = ConfigurationItemError.InvalidSettingName;
                }
            }
            catch (Exception e)
            {
                result.Success = false;
                // Only the inner exception is stored, so the outer one is lost. When the outer
                // exception has no inner one, Result is null while Success is false.
                result.Result = e.InnerException;
            }     
            return result;
        }
    }
}
