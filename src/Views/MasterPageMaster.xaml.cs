/*
 * Fills the side menu's list with four entries whose titles come from the translation resources;
 * three of them carry the page type to open.
 */
using Evvilio.Helper;

namespace Evvilio.Views
{
    /// <summary>
    /// MasterPage's side menu: the list whose selected item MasterPage opens.
    /// </summary>
    public partial class MasterPageMaster : ContentPage
    {
        public ListView ListView;

        public MasterPageMaster()
        {
            InitializeComponent();
            // MenuItemsListView is the list declared in the XAML, and this public field hands it
            // out.
            ListView = MenuItemsListView;
            // The Id values 0 to 3 follow the list order, and the exit entry has no TargetType.
            ListView.ItemsSource = new List<MasterPageMenuItem>
            {
                new MasterPageMenuItem { Id = 0, Title = ResourceManagerHelper.GetTranslation("AppShell_MainMenu", false), TargetType = typeof(MainPage) },
                new MasterPageMenuItem { Id = 1, Title = ResourceManagerHelper.GetTranslation("AppShell_Resize", false), TargetType = typeof(ResizeDialogPage) },
                new MasterPageMenuItem { Id = 2, Title = ResourceManagerHelper.GetTranslation("RaceManagerPage_33", false), TargetType = typeof(RaceChangeModePage) },
                new MasterPageMenuItem { Id = 3, Title = ResourceManagerHelper.GetTranslation("AppShell_Exit", false) }
            };
        }
    }
}
