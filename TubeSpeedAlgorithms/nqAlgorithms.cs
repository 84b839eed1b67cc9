namespace TubeSpeedAlgorithms
{
    /// <summary>
    /// Settings of the image algorithms.
    /// </summary>
    public static class nqAlgorithms
    {
        private static int numberOfFeeds = 1;

        /// <summary>
        /// How many threads (feeds) an algorithm may work with at once, at least 1.
        /// </summary>
        public static int NumberOfFeeds
        {
            get { return numberOfFeeds; }
            set { numberOfFeeds = System.Math.Max(1, value); }
        }
    }
}
