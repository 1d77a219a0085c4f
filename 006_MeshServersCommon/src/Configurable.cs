/*
 * Declares contracts for components that validate themselves, report a version, and expose named
 * settings or configuration items, with the expected type of each name given by a name-to-Type
 * dictionary and every outcome returned as an OperationResult.
 */
namespace MeshServersCommon {
    using System;
    using System.Collections.Generic;
    using code;
    #region Configurable

    internal interface IValidatedComponent {
        OperationResult Validate();
    }
    internal interface IVersionable {
        float GetVersion();
    }

    internal interface IConfigurationItem : IValidatedComponent, IVersionable {
        Dictionary<string, Type> SettingsDefinition { get; }
        OperationResult SetValue(string settingName, object value);

        OperationResult GetSettingValue(string settingName);
        OperationResult LoadConfigurationItems();
    }

    /// <summary>
    /// Same shape as IConfigurationItem one level up: it stores whole configuration items by name,
    /// passed as object, rather than single setting values.
    /// </summary>
    internal interface IConfigurable : IValidatedComponent, IVersionable {
        Dictionary<string, Type> ConfigurationItemsDefinition { get; }
        OperationResult SetConfigurationItem(string configurationItemName, object configurationItem);
        OperationResult GetConfigurationItem(string configurationItemName);
        OperationResult LoadConfigurationItems();
    }

    #endregion

    public enum ConfigurationItemError {
        InvalidSettingName,
        IncompatibleSettingValues,
        InvalidSettingValueType
    }
}
