using MeshInterface;
using MeshServersCommon.code;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Web;

namespace MeshServersCommon
{
    /// <summary>
    /// Abstract class which defines a configuration contract.
    /// The configuration is a component which can have multiple configuration items.
    /// </summary>
    /// <remarks>
    /// Get configuration, Set configration and Validate methods should be implemented, otherwise it will crash in runtame.
    /// </remarks>
    /// <example>
    /// public class MyConfiguration: Configuration
    /// {
    ///     public List&lt;MyConfigurationItemType> MyConfigurationItems {get;set;}
    /// }
    /// </example>
    [DataContract]
    public abstract partial class Configuration : IConfigurable, IValidatedComponent, IVersionable
    {
        /// <summary>
        /// Gets a dictionary containing all configuration items for the configuration.
        /// Configuration items result must match with the Set and Get methods defined for the configuration.
        /// </summary>
        private Dictionary<string, Type> _configurationItemsDefinition;
        /// <summary>
        /// Lazily cached map of every runtime property name to its type, built on first read. A
        /// duplicate property name, such as one hidden with "new", makes Add throw.
        /// </summary>
        public Dictionary<string, Type> ConfigurationItemsDefinition
        {
            get
            {
                if (_configurationItemsDefinition == null)
                {
                    _configurationItemsDefinition = new Dictionary<string, Type>();
                    var t = this.GetType();
                    foreach (var pi in RuntimeReflectionExtensions.GetRuntimeProperties(t))
                    {
                        _configurationItemsDefinition.Add(pi.Name, pi.PropertyType);
                    }
                }
                return _configurationItemsDefinition;
            }
        }

        /// <summary>
        /// Checks the configuration; a configuration that does not override it cannot be validated.
        /// </summary>
        public virtual OperationResult Validate()
        {
            throw new NotImplementedException($"{GetType().Name} does not implement Validate.");
        }

        /// <summary>
        /// Version of the configuration contract; a configuration that does not override it has none.
        /// </summary>
        public virtual float GetVersion()
        {
            throw new NotImplementedException($"{GetType().Name} does not implement GetVersion.");
        }

        /// <summary>
        /// Loads the configuration items; a configuration that does not override it has nothing to load.
        /// </summary>
        public virtual OperationResult LoadConfigurationItems()
        {
            throw new NotImplementedException($"{GetType().Name} does not implement LoadConfigurationItems.");
        }

        /// <summary>
        /// Gets a configuration item with a given configuration item name.
        /// </summary>
        /// <param name="configurationItemName">Name of the configuration item to be retrieved.</param>
        /// <returns>OperationResult containing the value of the configuration item desired.</returns>
        public virtual OperationResult GetConfigurationItem(string configurationItemName)
        {
            var result = new OperationResult();
            
            try
            {
                // The lookup here is case-sensitive, while the loop below matches names ignoring
                // case. Only an exact-case name reaches the loop.
                if (ConfigurationItemsDefinition.ContainsKey(configurationItemName))
                {
                    var t = this.GetType();
                    foreach (var pi in RuntimeReflectionExtensions.GetRuntimeProperties(t))
                    {
                        // The loop scans every property, so if several names match ignoring case,
                        // the last match is returned.
                        if (string.Equals(pi.Name, configurationItemName, StringComparison.OrdinalIgnoreCase))
                        {
                            result.Result = pi.GetValue(this);
                        }
                    }
                    // Success is set even if the loop found nothing, which leaves Result unset.
                    result.Success = true;
                }
                else
                {
                    result.Success = false;
                    // This uses the same error code as the configuration item class, so callers
                    // cannot tell which level rejected the name.
                    result.Result = ConfigurationItemError.InvalidSettingName;
                }

            }
            catch (Exception e)
            {
                result.Success = false;
                // The whole exception is stored here, unlike in SetConfigurationItem, which stores
                // only the inner exception.
                result.Result = e;
            }
            return result;
        }

        /// <summary>
        /// Performs a configuration item set with a given configuration item.
        /// </summary>
        /// <param name="configurationItemName">Name of the configuration item to be updated.</param>
        /// <param name="configurationItem">configuration item value of the setting desired.</param>
        public virtual OperationResult SetConfigurationItem(string configurationItemName, object configurationItem)
        {
            var result = new OperationResult();
            
            try
            {
                if (ConfigurationItemsDefinition.ContainsKey(configurationItemName))
                {
                    var t = this.GetType();
                    foreach (var pi in RuntimeReflectionExtensions.GetRuntimeProperties(t))
                    {
                        if (string.Equals(pi.Name, configurationItemName, StringComparison.OrdinalIgnoreCase))
                        {
                            // No type conversion is done here. A wrong type makes SetValue throw,
                            // and the catch below handles it.
                            pi.SetValue(this, configurationItem);
                        }
                    }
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
                // This keeps only the inner exception. If there is none, the failure comes back
                // with a null Result.
                result.Result = e.InnerException;
            }    
            return result;
        }
    }
}
