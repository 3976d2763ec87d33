/*
 * Declares the seams a trip passes through: the runtime client that reads state, checks a
 * destination, reserves, travels and reports results; the completion step after resume; origin
 * checks around suspension; bookmark storage; and suspension with its recovery query.
 */
using System.Collections.Generic;

namespace NmsLiveTrainer.TravelCandidate
{
    public interface ITravelClient
    {
        TravelSnapshot Read();
        /// <summary>
        /// TravelValidation.Evaluation holds its answer to the snapshot's session and scene tokens
        /// and to this same portal and galaxy.
        /// </summary>
        TravelEvaluation Evaluate(string session, string scene, string portalHex, int galaxy);
        void Reserve(TravelRequest request);
        TravelResult TravelOnce(TravelRequest request);
        TravelResult ReadResult(string requestId);
    }

    public interface ITravelCompletionClient
    {
        void CompleteAfterResume(TravelRequest request, TravelResult result);
    }

    public interface ITravelOriginVerifier
    {
        void ValidateBeforeRestoration(TravelRequest request);
        void ValidateAfterDisconnect(TravelRequest request);
        void ValidateResumeProof(TravelResumeProof proof);
        /// <summary>
        /// Works from a TravelSuspensionRecord, which holds digests of the session and scene tokens
        /// rather than the tokens.
        /// </summary>
        TravelResumeProof VerifyUnchangedOriginWithoutInvocation(TravelSuspensionRecord record);
    }

    public interface ITravelBookmarkStore
    {
        IEnumerable<TravelDestination> Read();
        void Save(TravelDestination destination);
    }

    /// <summary>
    /// The trainer's guard while a trip runs. SuspendBeforeReserve fails closed: it returns a
    /// suspended lease for the request or throws. ResumeAfterVerifiedLoadedState releases the lease
    /// itself.
    /// </summary>
    public interface ITravelMutationSuspension
    {
        bool SupportsGuardedSuspension { get; }
        TravelSuspensionLease SuspendBeforeReserve(TravelRequest request);
        void ResumeAfterVerifiedLoadedState(TravelSuspensionLease lease, TravelResumeProof proof);
    }

    public interface ITravelSuspensionRecovery
    {
        bool IsResumeRecorded(TravelRequest request);
    }
}
