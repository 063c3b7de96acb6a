/*
 * Asks for a file name in a window whose text box starts with the given default; InputText reads
 * the box's current text.
 */
using System.Windows;

namespace Plong
{
    /// <summary>
    /// Interaktionslogik für GetHostSFileName.xaml
    /// </summary>
    public partial class GetHostSFileName
    {
        private string _standard;

        public string Standard
        {
            get { return _standard; }
            // Blank values are ignored, so null or whitespace keeps the previous value, which is
            // still null during construction.
            set { if (string.IsNullOrWhiteSpace(value)) return;
                _standard = value; }
        }

        public GetHostSFileName(string standard = null)
        {
            Standard = standard;
            InitializeComponent();
            InTxt.Text = Standard;
        }

        public string InputText
        {
            get
            {
            return InTxt.Text;
            }
        }




    }
}
