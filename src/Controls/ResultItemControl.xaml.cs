/*
 * Code-behind for a list cell whose content is defined in compiled XAML.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace Evvilio.Controls;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ResultItemControl : ViewCell
{
    public ResultItemControl()
    {
        InitializeComponent();
    }
}
