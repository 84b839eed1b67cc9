/*
 * Delegate types through which simulation tools pull images, line counters, text and camera state
 * from a host, and push target synchronisation requests back to it.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.IO;
using Path = System.IO.Path;

using TubeSystem.Objects;
using TubeHardware;
using System.Windows.Controls.Primitives;

namespace TubeWpfControls.SimulationTools
{
    // get the next image
    public delegate BitmapSource GetBitmap(long line);
    public delegate long GetLine();
    public delegate string GetString();
    /// <summary>
    /// Returns the camera thread's State value.
    /// </summary>
    public delegate uEyeThreadClass.State GetCameraState();
    // synchronize with the target
    public delegate void SyncTarget(long targetLine, double targetRepeat, long syncTargetDistanceRepeats);
    // synchronize with up to four targets
    public delegate void SyncTarget4(long targetLine1, double targetRepeat1, long syncTargetDistanceRepeats1, long targetLine2, double targetRepeat2, long syncTargetDistanceRepeats2, long targetLine3, double targetRepeat3, long syncTargetDistanceRepeats3, long targetLine4, double targetRepeat4, long syncTargetDistanceRepeats4);
    /// <summary>
    /// Returns three values through out parameters, so one call reads the last inspected line, the
    /// last inspected repeat and the average repeat height together.
    /// </summary>
    public delegate void GetStatisticParams(out long lastInspectedLine, out long lastInspectedRepeat, out double repeatAverageHeight);
}
