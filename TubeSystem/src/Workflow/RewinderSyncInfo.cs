/*
 * Records the latest synchronisation between the TubeScan repeat index and the QLink repeat
 * position. From these it derives the offset the signal queue uses to shift its entries, and the
 * repeat at which a defect reaches its target.
 */
namespace TubeSystem.Workflow
{
    public class RewinderSyncInfo
    {
        public RewinderSyncInfo()
        {
        }

        double tubeScanRepeatIndex = 0;
        double lastTubeScanRepeatIndex = 0;
        public long TubeScanCamereLineNumber = 0;
        public double TubeScanRepeatIndex
        {
            get { return tubeScanRepeatIndex; }
            set
            {
                // Each assignment moves the previous value into LastTubeScanRepeatIndex, even when
                // the value is unchanged.
                lastTubeScanRepeatIndex = tubeScanRepeatIndex;
                tubeScanRepeatIndex = value;
            }
        }
        public double LastTubeScanRepeatIndex
        {
            get { return lastTubeScanRepeatIndex; }
        }

        public double QLinkRepeatIndex = 0;
        public double RepeatOffset
        {
            // A TubeScan index of 120 and a QLink index of 117.5 give an offset of 2.5.
            get { return TubeScanRepeatIndex - QLinkRepeatIndex; }
        }
        public double SyncDefectTargetRepeat { get; private set; }

        /// <summary>
        /// Updates the stock class valiables in order to keep track of the lastest tubescan positon
        /// </summary>
        /// <param name="camLines">The lastest cameraline defect was found on. </param>
        /// <param name="camToTarget_lines"> </param>
        /// <param name="camToDefect_lines"></param>
        /// <param name="tubeScanRepeatIndex"></param>
        /// <param name="syncPositon"></param>
        /// <param name="repeatHeight_lines"></param>
        public void CaptureSyncData(long camLines, long camToTarget_lines, long camToDefect_lines, int tubeScanRepeatIndex, double syncPositon, double repeatHeight_lines)
        {
            TubeScanCamereLineNumber = camLines;
            TubeScanRepeatIndex = tubeScanRepeatIndex;
            QLinkRepeatIndex = syncPositon;
                    
            ReCalculateDefectThreshold(tubeScanRepeatIndex, camToTarget_lines, camToDefect_lines, repeatHeight_lines);
        }
        
        public void ReCalculateDefectThreshold(int currentRepeatIndex, long camToTarget, long camToDefect, double repeatHeight_lines)
        {
            // The line difference is divided as a double, so fractions are kept: index 100, target
            // 5000, defect 1000 and height 2000 lines give 102. A zero repeat height yields
            // infinity or NaN.
            SyncDefectTargetRepeat = currentRepeatIndex + (camToTarget - camToDefect) / repeatHeight_lines;
        }
    }
}
