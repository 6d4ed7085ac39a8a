/*
 * Callback types: one receives the closed Form, the other takes nothing.
 */
using BradaTro.FORMS;
using System.Windows.Forms;

namespace BradaTro.FORMS
{
    public delegate void AnyFormClosedHandler(Form form);

    public delegate void LinkCompletedHandler();

}
