namespace PrefabPlacement
{
    /// <summary>
    /// Body of the shared save-gate marker. Only its hash is compared; the fresh nonce makes every
    /// marker's bytes unique.
    /// </summary>
    internal sealed class SaveRequest<TVersion, TOperation, TRequestId, TRoot, TNonce>
    {
        internal SaveRequest(TVersion version, TOperation operation, TRequestId requestId, TRoot root, TNonce nonce)
        {
            SchemaVersion = version;
            Operation = operation;
            RequestId = requestId;
            PairRequestRoot = root;
            Nonce = nonce;
        }

        public TVersion SchemaVersion { get; private set; }
        public TOperation Operation { get; private set; }
        public TRequestId RequestId { get; private set; }
        public TRoot PairRequestRoot { get; private set; }
        public TNonce Nonce { get; private set; }
    }
}
