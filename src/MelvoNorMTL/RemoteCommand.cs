/*
 * Carries an engine name, a command string and its string parameters.
 */
namespace MelvoNor.MTL
{
    public class RemoteCommand
    {
        public string EngineName { get; set; }

        public string Command { get; set; }

        public string[] Parameters { get; set; }
    }
}
