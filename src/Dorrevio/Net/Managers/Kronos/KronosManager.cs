/*
 * Records audit events by inserting each one through LogDataAccess as given, with no checks or
 * changes.
 */
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Models.Kronos;

namespace Dorrevio.Net.Managers.Kronos
{
    public interface IKronosManager
    {
        void PostEvent(KronosEvent kronosEvent);
    }

    /// <summary>Kronos: the audit trail.</summary>
    public class KronosManager : IKronosManager
    {
        public void PostEvent(KronosEvent kronosEvent)
        {
            LogDataAccess.InsertKronosEvent(kronosEvent);
        }
    }
}
