using System;

namespace RALRANOR_wpf_tester
{
	public class TestCarTableSupport_Initial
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


	/// <summary>
	/// Model is not set here, so it stays null until assigned, unlike the other string fields.
	/// </summary>
	public class Car
	{
		public Car()
		{
			this.CarId = 0;
			this.LicencePlate = string.Empty;
			this.VIN = "00000000000000000";
			this.Mileage = 0;
			// ProductionYear holds a full DateTime, so a new car reads as 1 January 2000,
			// midnight.
			this.ProductionYear = new DateTime(2000,1,1);
		}
    
		public int			CarId				{get;set;}
		public string		LicencePlate		{get;set;}
		public string		VIN					{get;set;}
		public DateTime		ProductionYear		{get;set;}
		public int			Mileage				{get;set;}
		public string		Model				{get;set;}
	}

	/// <summary>
	/// XCar has the same fields and defaults as Car.
	/// </summary>
	public class XCar
	{
		public XCar()
		{
			this.CarId = 0;
			this.LicencePlate = string.Empty;
			this.VIN = "00000000000000000";
			this.Mileage = 0;
			this.ProductionYear = new DateTime(2000,1,1);
		}

		public int			CarId				{get;set;}
		public string		LicencePlate		{get;set;}
		public string		VIN					{get;set;}
		public DateTime		ProductionYear		{get;set;}
		public int			Mileage				{get;set;}
		public string		Model				{get;set;}
	}
}
