/*
 * Shows a window for one HostItem, using that same object as data context so its bindings work on
 * it directly.
 */
using Plong.Hosts;

namespace Plong
{
    /// <summary>
    /// Interaktionslogik für EditHostWindow.xaml
    /// </summary>
    public partial class EditHostWindow 
    {
        public HostItem Host { get; set; }
        public EditHostWindow(HostItem host)
        {
            Host = host;
            InitializeComponent();
            this.DataContext = host;

        }
    }
}
