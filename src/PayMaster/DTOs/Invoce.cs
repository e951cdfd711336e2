namespace LormeDor.Front.Plugin.SbpPayMaster.Models.PayMaster.DTOs {
    public class Invoce {

        /// <summary>
        /// Numeric invoice states as the gateway reports them.
        /// </summary>
        public enum InvoceStates {
            /// <summary>Created and awaiting payment.</summary>
            WAITING = 0,
            PAID = 1,
            /// <summary>Ended unpaid; its tracking is dropped.</summary>
            SIGNED = 2
        }
    }
}
