namespace BetterStoves
{
    /// <summary>
    /// A value type, so its default has y 0, which counts as known.
    /// </summary>
    internal struct PortMark
    {
        public string shop;
        public float x;
        public float y;
        public float z;
        public float yaw;

        /// <summary>A y of -900 or below marks a height that is not known.</summary>
        public bool KnownY
        {
            get { return y > -900f; }
        }
    }
}
