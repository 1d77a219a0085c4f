using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Helpers
{
	/// <summary>
	/// Handles serialization of parameters for various Administrative messages
	/// </summary>
	public interface IParameterTypeTlvSerializer
	{
		/// <summary>
		/// Serializes a ParameterTypeTlv object into a byte array
		/// </summary>
		/// <param name="paramTlv"></param>
		byte[] ParamTypeTlvToByteArray(ParameterTypeTlv paramTlv);

		/// <summary>
		/// Converts an unsigned integer into its byte array representation
		/// </summary>
		/// <param name="value"></param>
		byte[] ConvertFromUintToByteArray(uint value);

		/// <summary>
		/// Converts a string and serializes it into a byte array
		/// </summary>
		/// <param name="value"></param>
		byte[] ConvertFromStringToByteArray(string value);

		/// <summary>
		/// Creates a new TLV parameter using a type, length, and value, serializes it to a byte array 
		/// </summary>
		/// <param name="length">The parameter length</param>
		/// <param name="value">The value of the parameter to be serialized</param>
		/// <param name="paramTypeId">The type of the parameter as enumed in ParameterTlv.ParameterTypeIds</param>
		/// <returns>TLV of parameter serialized to byte array</returns>
		byte[] TlvParamArrayFromValues(uint length, uint value, ParameterTlv.ParameterTypeIds paramTypeId);

		/// <summary>
		/// These overloads take no length argument, so any length written into the TLV has to come
		/// from the value and its C# type: string, ushort, uint or byte.
		/// </summary>
		byte[] TlvParamArrayFromStringValue(string platformEraseString, ParameterTlv.ParameterTypeIds paramTypeId);
		byte[] TlvParamArrayFromUshortValue(ushort platformEraseUshort, ParameterTlv.ParameterTypeIds paramTypeId);
		byte[] TlvParamArrayFromUintValue(uint platformEraseUint, ParameterTlv.ParameterTypeIds paramTypeId);
		byte[] TlvParamArrayFromByteValue(byte platformEraseByte, ParameterTlv.ParameterTypeIds paramTypeId);
	}
}
