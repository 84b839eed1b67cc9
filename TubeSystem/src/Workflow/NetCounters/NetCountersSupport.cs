/*
 * Declares a callback taking a WebNetCountersSupport client as its only argument.
 */
using System.Windows.Forms;
using TubeSystem.Objects;

namespace TubeSystem.Workflow.NetCounters
{
    public delegate void WebNetCountersSupportChangetFromClientDlg(WebNetCountersSupport client);
}
