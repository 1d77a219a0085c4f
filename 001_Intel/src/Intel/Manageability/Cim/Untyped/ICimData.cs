using System;

namespace Intel.Manageability.Cim.Untyped
{
    /// <summary>
    /// Data inside a CIM object.
    /// </summary>
    public interface ICimData
    {
        /// <summary>
        /// Get or set the values of the specified field.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        string[] this[string name] { get; set; }

        /// <summary>
        /// Gets the values of the specified field.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        string[] GetField(string name);

        /// <summary>
        /// Copies the values/fields of the other ICimData object.
        /// </summary>
        /// <param name="other"></param>
        void Copy(ICimData other);

        /// <summary>
        /// Adds the values for the specified field.
        /// Throws InvalidOperationException if the specified field already has
        /// values.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        void AddField(string name, string[] values);

        /// <summary>
        /// Sets the values for the specified field.
        /// Throws InvalidOperationException if the specified field did not exist.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        void SetField(string name, string[] values);

        /// <summary>
        /// Sets or adds the values for the specified field.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        void SetOrAddField(string name, string[] values);

        /// <summary>
        /// Sets or adds the value for the specified field.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        void SetOrAddField(string name, string value);

        /// <summary>
        /// Removes the field and its values from this data.
        /// </summary>
        /// <param name="name"></param>
        void RemoveField(string name);

        /// <summary>
        /// Gets the values of the specified field.
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        bool TryGetValue(string name, out string[] values);

        /// <summary>
        /// Returns true if this object contains the specified field in its data.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        bool ContainsField(string name);

        /// <summary>
        /// Serializes this CimObject to an xml string.
        /// </summary>
        /// <returns>Xml string representing this CimObject instance.</returns>
        string Serialize();

        /// <summary>
        /// Deserializes the input xml string and populates the properties of this CimObject.
        /// </summary>
        /// <param name="xml">Xml string containing the serialized CimObject data.</param>
        void Deserialize(string xml);
    }
}
