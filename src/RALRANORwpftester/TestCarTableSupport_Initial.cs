/*
 * Each method opens one engine transaction, reads the highest-keyed row from the Car table, writes
 * only that table and commits once; no index table is kept and no tables are registered first. Car
 * and XCar carry identical fields and defaults.
 */
using System;
using MelvoNor.MTL;

namespace RALRANOR_wpf_tester
{
	/// <summary>
	/// Inserts, updates and deletes the car with the highest CarId in the table "Car".
	/// </summary>
	public class TestCarTableSupport_Initial
	{
		private MelvoNor.MTL.MelvoNorMTLengine _ralranor_engine;

		public TestCarTableSupport_Initial(MelvoNor.MTL.MelvoNorMTLengine ralranor_engine)
		{
			_ralranor_engine = ralranor_engine;
		}

		public void InsertCar()
		{
			using (Transaction tr = _ralranor_engine.GetTransaction())
			{
				TableRow<int, Car> lastCar = tr.MaxRow<int, Car>("Car", true);
				// A null result means there is no row, so numbering starts at 1; otherwise the id
				// is the maximum plus one, for example 12 after 11.
				int carId = lastCar == null ? 1 : lastCar.Key + 1;
				// VIN is the id zero-padded to 17 digits, so id 12 gives 00000000000000012 and
				// plate LP-12.
				tr.Insert<int, Car>("Car", carId, new Car() { CarId = carId, LicencePlate = "LP-" + carId, VIN = carId.ToString("00000000000000000") });
				tr.Commit();
				Console.WriteLine("Car {0} inserted", carId);
			}
		}

		public void UpdateCar()
		{
			using (Transaction tr = _ralranor_engine.GetTransaction())
			{
				TableRow<int, Car> lastCar = tr.MaxRow<int, Car>("Car", true);
				if (lastCar == null)
				{
					Console.WriteLine("There is no car to update");
					return;
				}
				// Each call adds 1000 to the stored Mileage, so a new car reads 1000 after its
				// first update, and the changed value is written back under the same key.
				lastCar.Value.Mileage += 1000;
				tr.Insert<int, Car>("Car", lastCar.Key, lastCar.Value);
				tr.Commit();
				Console.WriteLine("Car {0} updated, mileage {1}", lastCar.Key, lastCar.Value.Mileage);
			}
		}

		public void DeleteCar()
		{
			using (Transaction tr = _ralranor_engine.GetTransaction())
			{
				TableRow<int, Car> lastCar = tr.MaxRow<int, Car>("Car", true);
				if (lastCar == null)
				{
					Console.WriteLine("There is no car to delete");
					return;
				}
				tr.Delete<int, Car>("Car", lastCar.Key);
				tr.Commit();
				Console.WriteLine("Car {0} deleted", lastCar.Key);
			}
		}
	}


	public class Car
	{
		public Car()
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
		/// <summary>
		/// The constructor leaves Model unset, so it stays null until assigned.
		/// </summary>
		public string		Model				{get;set;}
	}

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
