using System.Collections.Generic;
using TubeBase;

namespace TubeScan
{
    /// <summary>
    /// This class descripes the used tracks in rollmap.
    /// </summary>
    public class RollmapTrackBuilder
    {
        #region Public Properties (3) 

        /// <summary>
        /// Gets an instance
        /// </summary>
        public static RollmapTrackBuilder Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new RollmapTrackBuilder();
                }

                return instance;
            }
        }

        /// <summary>
        /// Gets the number of tracks.
        /// </summary>
        /// <value>The number of tracks.</value>
        public int NumberOfTracks { get; private set; }

        /// <summary>
        /// Gets the names of the tracks.
        /// </summary>
        /// <value>The names of the tracks.</value>
        public string[] TrackNames { get; private set; }

        public int MeasurementTrackId { get; private set; }

        #endregion Public Properties 

        #region Private Fields (1) 

        /// <summary>
        /// Built once on first access, so the track list reflects the license state at that moment
        /// only.
        /// </summary>
        private static RollmapTrackBuilder instance;

        private RollmapTrackBuilder()
        {
            // Stays -1 when distance monitoring is not licensed, meaning there is no measurement
            // track.
            MeasurementTrackId = -1;

            var trackNames = new List<string>();

            if (tsProductionLicense.IsDistanceMonitoringEnabled)
            {
                // Post-increment gives the track the current count as its id (0 when it is first)
                // and then bumps the count.
                MeasurementTrackId = NumberOfTracks++;
                trackNames.Add("M");
            }

            // Empty array when no track was added, never null.
            TrackNames = trackNames.ToArray();
        } 
    #endregion Private Fields 
    }
}
