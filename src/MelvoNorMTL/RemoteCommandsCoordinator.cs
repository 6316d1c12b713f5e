/*
 * Runs remote commands against named engines and returns their results as strings. ExecuteCommands
 * runs a batch, opening at most one transaction per engine name and reusing it for that engine's
 * later commands. It then disposes all of those transactions and returns the result list
 * serialized as XML. ExecuteCommand runs one command in its own transaction and returns its result
 * directly. Both route each command through GetCommandResult, which maps the command name to a
 * call on the transaction's NonGenerics object, and they report failures as strings beginning with
 * @@ instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelvoNor.MTL.Utils.Serialization;

namespace MelvoNor.MTL
{
    public class RemoteCommandsCoordinator
    {
        public string ExecuteCommands(List<RemoteCommand> cmds)
        {
            var results = new List<string>();

            var enginesTransactions = new Dictionary<string, MelvoNor.MTL.Transaction>();

            MelvoNor.MTL.Transaction tran = null;
            MelvoNor.MTL.MelvoNorMTLengine engine = null;

            // Every command adds exactly one entry to results, whether it succeeds, names an
            // unknown engine or throws, so result i belongs to command i.
            foreach (RemoteCommand cmd in cmds)
            {
                try{
                    // A missing engine is never cached, so each command naming it repeats the
                    // lookup and gets its own engineNotFound entry.
                    if (!enginesTransactions.TryGetValue(cmd.EngineName, out tran))
                    {
                        engine = Engines.GetEngine(cmd.EngineName);

                        if (engine == null)
                        {
                            results.Add("@@engineNotFound@@" + cmd.EngineName);
                            continue;
                        }

                        tran = engine.GetTransaction();
                        enginesTransactions.Add(cmd.EngineName, tran);
                    }

                    results.Add(GetCommandResult(tran, cmd));
                }
                catch (Exception exc)
                {
                    // Catching each command separately lets the batch go on after a failure; the
                    // exception text becomes that command's result.
                    results.Add("@@Exception@@" + exc.ToString());
                }
            }

            // Transactions are disposed only after the whole batch has run, so commands for the
            // same engine all share one transaction.
            foreach (MelvoNor.MTL.Transaction engineTransaction in enginesTransactions.Values)
            {
                if (engineTransaction != null)
                {
                    engineTransaction.Dispose();
                }
            }

            return results.SerializeXml();
        }

        public string ExecuteCommand(RemoteCommand cmd)
        {
            string ret = "@@void@@";

            try
            {
                MelvoNor.MTL.MelvoNorMTLengine engine = Engines.GetEngine(cmd.EngineName);

                if (engine == null)
                {
                    return "@@engineNotFound@@" + cmd.EngineName;
                }

                MelvoNor.MTL.Transaction tran = engine.GetTransaction();

                try
                {
                    return GetCommandResult(tran, cmd);
                }
                finally
                {
                    // This runs whether GetCommandResult returns or throws; a throw then reaches
                    // the outer catch and becomes an @@Exception@@ result.
                    if (tran != null)
                    {
                        tran.Dispose();
                    }
                }
            }
            catch(Exception exc)
            {
                ret = "@@Exception@@" + exc.ToString();
            }

            return ret;
        }

        private string GetCommandResult(MelvoNor.MTL.Transaction tran, RemoteCommand cmd)
        {
            // Command names are matched without regard to case by upper-casing them first.
            string cmdName = cmd.Command.ToUpper();

            switch (cmdName)
            {
                case "SELECT":
                    // Parameters are positional. Parameters[1] and [2] are type names resolved
                    // with Type.GetType, which returns null for a name it cannot resolve; types
                    // outside the calling assembly and the core library need assembly-qualified
                    // names. Too few parameters throw IndexOutOfRangeException, which both callers
                    // report as an exception result.
                    return tran.NonGenerics.Select(cmd.Parameters[0], Type.GetType(cmd.Parameters[1]), Type.GetType(cmd.Parameters[2]), cmd.Parameters[3], cmd.Parameters[4]);
                case "SELECTFORWARD":
                    // The last parameter of the paged selects is parsed with Convert.ToInt32. For
                    // example, SELECTFORWARD uses five parameters with the fifth as the integer,
                    // and a non-numeric fifth value throws FormatException.
                    return tran.NonGenerics.SelectForward(cmd.Parameters[0], Type.GetType(cmd.Parameters[1]), Type.GetType(cmd.Parameters[2]), cmd.Parameters[3], Convert.ToInt32(cmd.Parameters[4]));
                case "SELECTFORWARDSTARTENDKEY":
                    return tran.NonGenerics.SelectForwardStartEndKey(cmd.Parameters[0], Type.GetType(cmd.Parameters[1]), Type.GetType(cmd.Parameters[2]), cmd.Parameters[3], cmd.Parameters[4], cmd.Parameters[5], Convert.ToInt32(cmd.Parameters[6]));
                case "SELECTFORWARDSTARTKEY":
                    return tran.NonGenerics.SelectForwardStartKey(cmd.Parameters[0], Type.GetType(cmd.Parameters[1]), Type.GetType(cmd.Parameters[2]), cmd.Parameters[3], cmd.Parameters[4], Convert.ToInt32(cmd.Parameters[5]));
                case "SELECTBACKWARD":
                    return tran.NonGenerics.SelectBackward(cmd.Parameters[0], Type.GetType(cmd.Parameters[1]), Type.GetType(cmd.Parameters[2]), cmd.Parameters[3], Convert.ToInt32(cmd.Parameters[4]));
                case "SELECTBACKWARDLASTFIRSTKEY":
                    return tran.NonGenerics.SelectBackwardLastFirstKey(cmd.Parameters[0], Type.GetType(cmd.Parameters[1]), Type.GetType(cmd.Parameters[2]), cmd.Parameters[3], cmd.Parameters[4], cmd.Parameters[5], Convert.ToInt32(cmd.Parameters[6]));
                case "SELECTBACKWARDLASTKEY":
                    return tran.NonGenerics.SelectBackwardLastKey(cmd.Parameters[0], Type.GetType(cmd.Parameters[1]), Type.GetType(cmd.Parameters[2]), cmd.Parameters[3], cmd.Parameters[4], Convert.ToInt32(cmd.Parameters[5]));
                case "COUNT":
                    return tran.NonGenerics.Count(cmd.Parameters[0], Type.GetType(cmd.Parameters[1]), Type.GetType(cmd.Parameters[2]), cmd.Parameters[3]);
                case "MAXROW":
                    return tran.NonGenerics.MaxRow(cmd.Parameters[0], Type.GetType(cmd.Parameters[1]), Type.GetType(cmd.Parameters[2]), cmd.Parameters[3]);
                case "MINROW":
                    return tran.NonGenerics.MinRow(cmd.Parameters[0], Type.GetType(cmd.Parameters[1]), Type.GetType(cmd.Parameters[2]), cmd.Parameters[3]);
                case "GETALLTABLESNAMES":
                    // This is the only command here that reads no parameters.
                    return tran.NonGenerics.GetAllTablesNames();
                default:
                    // An unknown name returns a marker instead of throwing, so a batch keeps
                    // going.
                    return "@@unrecognizedCommand@@";
            }
        }
    }
}
