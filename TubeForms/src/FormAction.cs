using System.Windows.Forms;

namespace TubeForms
{
    /// <summary>
    /// The answer of a dialog to its owner: the owner (enabled again by the handler) and the
    /// dialog itself.
    /// </summary>
    public delegate void FormAction(Form Owner, Form Self);

    /// <summary>
    /// The answer of the operator dialog, whose owner is the report dialog.
    /// </summary>
    public delegate void FormAction2(nqCreateReportWindow Owner, Form Self);
}
