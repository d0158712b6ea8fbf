using System.Windows;
using System.Windows.Controls;

namespace TKHashTool.WPF
{
    /// <summary>
    /// Interaction logic for ReadAsPatch.xaml
    /// </summary>
    public partial class ReadAsPatch : UserControl
    {
        /// <summary>
        /// Must stay parameterless so the control can be created from XAML.
        /// </summary>
        public ReadAsPatch()
        {
            // Loads the markup from ReadAsPatch.xaml; without it the Grid never appears.
            InitializeComponent();
        }
    }
}
