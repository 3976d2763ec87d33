/*
 * Lets an action continue only while a membership reader reports a cached match. The first failed
 * check, whether from a reader exception, a null result or any other status, records a reason and
 * raises AccessLost once. After that, every check fails without calling the reader again.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace AccountUnlockTransactions
{
    internal sealed class MembershipGuard
    {
        private readonly Func<Process, NmsLiveTrainer.AllianceReadResult> read;
        internal event Action AccessLost;

        internal MembershipGuard(Func<Process, NmsLiveTrainer.AllianceReadResult> reader) { read = reader; }
        internal string LossReason { get; private set; }

        /// <summary>
        /// Turns a failed check into an exception whose message is the recorded loss reason.
        /// </summary>
        internal void RequireMembership(Process process)
        {
            if (!this.CheckMembership(process)) { throw new InvalidOperationException(LossReason); }
        }

        internal bool CheckMembership(Process process)
        {
            // Latched: once a reason is recorded, the reader is never consulted again.
            if (LossReason != null) { return false; }
            NmsLiveTrainer.AllianceReadResult result;
            try { result = read(process); }
            catch (Exception) { result = null; }
            if (result != null && result.Status == NmsLiveTrainer.AllianceReadStatus.CachedMatch) { return true; }
            LossReason = result == null ? "The local membership check is unavailable." : result.Detail;
            // Copied to a local so the null test and the call see the same delegate list.
            Action handler = AccessLost;
            if (handler != null) { handler(); }
            return false;
        }
    }
}
