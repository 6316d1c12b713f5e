/*
 * A WPF test window that opens the database file RALRANOR_tester.db through a test manager. It
 * gives the manager's engine to two Car table helpers, so every button works on the same database.
 * Each button handler makes a single call with fixed arguments. The two-insert button instead
 * hands two batch inserts to the manager's StartActionInThread. Closing the window disposes the
 * shared engine.
 */
using System;
using System.Windows;

namespace RALRANOR_wpf_tester
{
    /// <summary>
    /// A column of buttons, each calling one job of the test manager or of the Car support over one
    /// database file in the working folder; the results are printed on the console.
    /// </summary>
    public partial class MainWindow : Window
    {
        private MelvoNorMTL_TestManager _testManager;
        private TestCarTableSupport_Initial _carSupport;
        private TestCarTableSupport_AfterAddingNewIndex _carSupportWithIndex;

        public MainWindow()
        {
            InitializeComponent();
            // The helpers are created after the manager because they take the engine from it.
            _testManager = new MelvoNorMTL_TestManager("RALRANOR_tester.db");
            _carSupport = new TestCarTableSupport_Initial(_testManager.Engine);
            _carSupportWithIndex = new TestCarTableSupport_AfterAddingNewIndex(_testManager.Engine);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The helpers hold this same engine and get no shutdown call of their own.
            _testManager.Engine.Dispose();
        }

        private void InsertBatch_Click(object sender, RoutedEventArgs e)
        {
            _testManager.InsertBatch_LongString("LongStrings", "long string value", 100, 10, 1, true, true, true);
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            _testManager.Select_READ_AllFromTable<long, string>("LongStrings");
        }

        private void Select20_Click(object sender, RoutedEventArgs e)
        {
            _testManager.Select_READ_FromTable<long, string>("LongStrings", 20);
        }

        private void InsertSequential_Click(object sender, RoutedEventArgs e)
        {
            _testManager.Insert_Sequential_LongKey_RandomByteValues(1000, "Sequential", 100, true, true);
        }

        private void InsertRandom_Click(object sender, RoutedEventArgs e)
        {
            _testManager.Insert_Random_ByteKey_RandomByteValues(1000, 16, 100, "Random", true, true);
        }

        private void CreateEmptyTables_Click(object sender, RoutedEventArgs e)
        {
            _testManager.CREATE_EMPTY_TABLES(10, "Empty", true);
        }

        private void TableNames_Click(object sender, RoutedEventArgs e)
        {
            _testManager.SCHEMA_GetTableNames();
        }

        private void TwoInsertsAtOnce_Click(object sender, RoutedEventArgs e)
        {
            // The two inserts go to different tables, Thread1 and Thread2, and differ in their
            // last number argument, 1 and 2. Both pass false for the first two flags, where
            // InsertBatch_Click passes true.
            _testManager.StartActionInThread(() => _testManager.InsertBatch_LongString("Thread1", "first thread", 100, 10, 1, false, false, true));
            _testManager.StartActionInThread(() => _testManager.InsertBatch_LongString("Thread2", "second thread", 100, 10, 2, false, false, true));
        }

        private void InsertCar_Click(object sender, RoutedEventArgs e)
        {
            // The three Car handlers here call the first helper; the WithIndex handlers below make
            // the same calls on the second helper.
            _carSupport.InsertCar();
        }

        private void UpdateCar_Click(object sender, RoutedEventArgs e)
        {
            _carSupport.UpdateCar();
        }

        private void DeleteCar_Click(object sender, RoutedEventArgs e)
        {
            _carSupport.DeleteCar();
        }

        private void InsertCarWithIndex_Click(object sender, RoutedEventArgs e)
        {
            _carSupportWithIndex.InsertCar();
        }

        private void UpdateCarWithIndex_Click(object sender, RoutedEventArgs e)
        {
            _carSupportWithIndex.UpdateCar();
        }

        private void DeleteCarWithIndex_Click(object sender, RoutedEventArgs e)
        {
            _carSupportWithIndex.DeleteCar();
        }
    }
}
