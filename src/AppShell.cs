/*
 * Configures the app shell with one item hosting RaceManagerPage.
 */
using Microsoft.Maui.Controls;
using Evvilio.Views;

namespace Evvilio
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            // The DataTemplate makes the shell create the page only when needed.
            Items.Add(new ShellContent
            {
                ContentTemplate = new DataTemplate(typeof(RaceManagerPage))
            });
        }
    }
}
