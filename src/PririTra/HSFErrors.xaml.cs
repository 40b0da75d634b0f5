/*
 * Loads this WPF user control's XAML-defined content when the control is constructed.
 */
namespace PririTra
{
    using System.Windows.Controls;


    public partial class HSFErrors : UserControl
    {
        #region Constructors

        public HSFErrors()
        {
            InitializeComponent();
        }

        #endregion

    }
}
