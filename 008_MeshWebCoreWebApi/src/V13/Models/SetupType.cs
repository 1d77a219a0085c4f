namespace MeshWebCore.WebApi.V13.Models
{
	public enum SetupType
	{
		/// <summary>
		/// No explicit values are given: Auto is 0 and Manual is 1, so default(SetupType) is Auto.
		/// </summary>
		Auto,
		Manual,

		// The setup that an endpoint group's auto-provisioning made.
		Internal = Auto
	};
}
