namespace QuotaRevive
{
    /// <summary>
    /// One player's entry in the revive message. Fields rather than properties, since ReviveNet
    /// reads into them with out.
    /// </summary>
    internal sealed class ReviveInfo
    {
        public int PlayerId;
        public int Health;
        public bool Stamina;
        public bool Insanity;
    }
}
