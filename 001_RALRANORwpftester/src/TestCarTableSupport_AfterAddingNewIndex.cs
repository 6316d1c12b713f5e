namespace RALRANOR_wpf_tester
{
	/// <summary>
	/// Same three operations as the initial layout, for the table after the new index.
	/// </summary>
	public class TestCarTableSupport_AfterAddingNewIndex
	{
		public void InsertCar()
		{

		}

		public void UpdateCar()
		{
	
		}

		public void DeleteCar()
		{

		}
	}
}
