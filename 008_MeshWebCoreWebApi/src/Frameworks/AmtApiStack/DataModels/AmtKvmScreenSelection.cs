/*
 * Lists the four KVM screens, primary to fourth, for choosing a default screen.
 */
namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels
{
	public enum AmtKvmScreenSelection
	{
		PrimaryScreen,
		SecondaryScreen,
		ThirdScreen,
		FourthScreen

	};

}
