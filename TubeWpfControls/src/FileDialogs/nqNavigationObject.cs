/*
 * Lists the root locations a file dialog can navigate to, with one value for each root.
 */
using System.Windows;
using System.Windows.Forms;

using TubeSystem.Objects;

namespace TubeWpfControls.FileDialogs
{
    public enum nqNavigationObject
    {
        Computer,
        Favorites,
        Libraries,
        Network,
        LocalTubeStorage,
    }
}
