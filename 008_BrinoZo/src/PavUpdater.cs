/*
 * Runs a definitions update through the engine host and turns its outcome into a result that
 * carries a state, a status key for display text, and the new version or the exception type.
 */
using System;

namespace BrinoZo
{
    internal static class PavUpdater
    {
        public static string KeyFor(PavUpdateState state)
        {
            if (state == PavUpdateState.Checking) return "update.status.checking";
            return "update.status.idle";
        }

        public static PavUpdateResult RunNative()
        {
            try
            {
                string version = CSEngineHost.UpdatePavDefinitions();
                return new PavUpdateResult { State = PavUpdateState.Success, StatusKey = "update.status.success", NewVersion = version };
            }
            catch (Exception ex)
            {
                // Any failure gets the same verify status key; only the exception type name is
                // kept as detail.
                return new PavUpdateResult { State = PavUpdateState.Failed, StatusKey = "update.error.verify", Detail = ex.GetType().Name };
            }
        }
    }

    internal class PavUpdateResult
    {
        public PavUpdateState State;
        public string StatusKey = "update.status.idle";
        public string Detail = "";
        public string NewVersion = "";
    }
}
