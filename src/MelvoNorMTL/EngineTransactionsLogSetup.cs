/*
 * Holds the folder name and base name for transaction log files.
 */
namespace MelvoNor.MTL
{
    public class EngineTransactionsLogSetup
    {
        public string LogFilesFolderName { get; set; }
        public string LogFileBaseName { get; set; }
    }
}
