// Stand-in for WPF's brush type, named by the signatures of the editor's text view: nothing is
// drawn here.
using System.Windows.Threading;

namespace System.Windows.Media
{
    public abstract class Brush : DispatcherObject
    {
    }
}
