/*
 * Each public method opens one engine transaction, registers both tables, reads the highest-keyed
 * Car row, and then changes Car and its plate-to-id index together before a single Commit.
 */
using System;
using MelvoNor.MTL;

namespace RALRANOR_wpf_tester
{
	/// <summary>
	/// Same three operations as the initial layout, for the table after the new index.
	/// The index table "Car_LicencePlate" (LicencePlate to CarId) is kept in step in the same transaction.
	/// </summary>
	public class TestCarTableSupport_AfterAddingNewIndex
	{
		private MelvoNor.MTL.MelvoNorMTLengine _ralranor_engine;

		public TestCarTableSupport_AfterAddingNewIndex(MelvoNor.MTL.MelvoNorMTLengine ralranor_engine)
		{
			_ralranor_engine = ralranor_engine;
		}

		public void InsertCar()
		{
			using (Transaction tr = _ralranor_engine.GetTransaction())
			{
				tr.RegisterWriteOrSynchroReadTables(new string[] { "Car", "Car_LicencePlate" });
				TableRow<int, Car> lastCar = tr.MaxRow<int, Car>("Car", true);
				// Ids follow the current maximum: with CarId 7 last, the new car gets 8, and a
				// null result starts numbering at 1.
				int carId = lastCar == null ? 1 : lastCar.Key + 1;
				// The plate and VIN are built from the id, with VIN zero-padded to 17 digits, so
				// id 8 gives LP-8 and 00000000000000008.
				Car car = new Car() { CarId = carId, LicencePlate = "LP-" + carId, VIN = carId.ToString("00000000000000000") };
				tr.Insert<int, Car>("Car", carId, car);
				tr.Insert<string, int>("Car_LicencePlate", car.LicencePlate, carId);
				tr.Commit();
				Console.WriteLine("Car {0} inserted with its licence plate index", carId);
			}
		}

		public void UpdateCar()
		{
			using (Transaction tr = _ralranor_engine.GetTransaction())
			{
				tr.RegisterWriteOrSynchroReadTables(new string[] { "Car", "Car_LicencePlate" });
				TableRow<int, Car> lastCar = tr.MaxRow<int, Car>("Car", true);
				if (lastCar == null)
				{
					Console.WriteLine("There is no car to update");
					return;
				}
				lastCar.Value.Mileage += 1000;
				tr.Insert<int, Car>("Car", lastCar.Key, lastCar.Value);
				// The plate is not changed here, so the index entry is written again under the
				// same plate and id.
				tr.Insert<string, int>("Car_LicencePlate", lastCar.Value.LicencePlate, lastCar.Key);
				tr.Commit();
				Console.WriteLine("Car {0} updated with its licence plate index, mileage {1}", lastCar.Key, lastCar.Value.Mileage);
			}
		}

		public void DeleteCar()
		{
			using (Transaction tr = _ralranor_engine.GetTransaction())
			{
				tr.RegisterWriteOrSynchroReadTables(new string[] { "Car", "Car_LicencePlate" });
				TableRow<int, Car> lastCar = tr.MaxRow<int, Car>("Car", true);
				if (lastCar == null)
				{
					Console.WriteLine("There is no car to delete");
					return;
				}
				tr.Delete<int, Car>("Car", lastCar.Key);
				// The plate comes from the row read before the Car delete, which is the key the
				// index entry was stored under.
				tr.Delete<string, int>("Car_LicencePlate", lastCar.Value.LicencePlate);
				tr.Commit();
				Console.WriteLine("Car {0} deleted with its licence plate index", lastCar.Key);
			}
		}
	}
}
