using System.Collections.Generic;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers
{
	/// <summary>
	/// Every method here only takes a client and returns endpoint data; none accepts a value to
	/// write.
	/// </summary>
	public interface IAmtPlatformCapabilitiesWsManWrapper
	{
		/// <summary>
		/// Retrieves the endpoint's AMT_BootCapabilities object. 
		/// </summary>
		/// <param name="wsManClient"></param>
		/// <returns></returns>
		AMT_BootCapabilities GetAmtBootCapabilities(IWSManClient wsManClient);

		/// <summary>
		/// Retrieves the endpoint's CIM BootService object
		/// </summary>
		/// <param name="wsManClient"></param>
		/// <returns>A BootService object with properties matching AMT bootstate of IDE-R and secure IDE-R</returns>
		CIM_BootService GetCimBootService(IWSManClient wsManClient);

		/// <summary>
		/// Retrieves the endpoint's WebUIStatus object
		/// </summary>
		/// <returns></returns>
		ushort GetWebuiStatus(IWSManClient wsManClient);

		/// <summary>
		/// An enumerator for all BootSourceSetting CIM instances
		/// </summary>
		/// <param name="wsManClient"></param>
		/// <returns></returns>
		IEnumerable<CIM_BootSourceSetting> EnumerateBootSourceSettings(IWSManClient wsManClient);


		/// <summary>
		/// Gets the current Quality and ColorDepth values from the endpoint.
		/// </summary>
		/// <param name="wsManClient"></param>
		/// <returns></returns>
		(bool grayscale, bool zlib) GetKvmModernEncodingOptions(IWSManClient wsManClient);

    }
}
