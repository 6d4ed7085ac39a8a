/*
 * Parameterless callback type; any void method without arguments can be attached.
 */
using System.Windows.Forms;

namespace BradaTro.FORMS
{
    public delegate void CloseFormHandler();
}
