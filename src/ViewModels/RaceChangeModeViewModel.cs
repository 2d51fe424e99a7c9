/*
 * Lets the user pick a race mode from a popup and broadcasts the chosen race configuration to the
 * rest of the app. A mode code string arrives through ModeSelectCommand. _ModeSelectCommand then
 * checks whichever connection, premium, login and hardware gates apply to that mode. It loads the
 * saved RaceConfigDB row for the mode, or builds defaults when none exists, sends the resulting
 * RaceConfig on MessagingCenter under "CHANGE_GAMEMODE", and pops the popup from the Mopups stack.
 * GlobalSettings.isAnalogic, PurchaseService.online, SessionData.IsOnline and the BluetoothManager
 * flags are shared static state read at the moment of each selection, so changes made elsewhere
 * take effect on the next tap.
 */
using Evvilio.Clases;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Services;
using Evvilio.Views;
using Mopups.Services;
using Newtonsoft.Json;

namespace Evvilio.ViewModels
{
    /// <summary>
    /// View model bound to the mode-selection popup; the page passes itself in so the online branch
    /// can push a modal tutorial on that page's navigation stack.
    /// </summary>
    public class RaceChangeModeViewModel : BaseViewModel<Models.Race>
    {
        /// <summary>
        /// Page that created this view model, used only for modal navigation in the online branch.
        /// </summary>
        ContentPage Context;
        /// <summary>
        /// Read-only flag for bindings: false when PurchaseService.online equals false, true
        /// otherwise. It is recomputed on every read rather than stored, so it always reflects the
        /// current purchase state at the time a binding reads it.
        /// </summary>
        public bool HasPremium
        {
            get
            {
                if (PurchaseService.online == false) return false;

                return true;
            }
        }

        public Command LoadItemsCommand { get; set; }
        /// <summary>
        /// Receives the mode code as a string command parameter, for example "3" for quick race,
        /// and routes it to _ModeSelectCommand.
        /// </summary>
        public Command ModeSelectCommand { get; set; }
        /// <summary>
        /// Takes the same mode codes but only shows a description dialog; codes without an info
        /// text do nothing.
        /// </summary>
        public Command InfoModeSelectCommand { get; set; }

        /// <summary>
        /// Closes the popup without sending any configuration.
        /// </summary>
        public Command MenuCommand { get; set; }

        public RaceChangeModeViewModel(ContentPage context)
        {
            Context = context;
            // Copies the analog flag into the base view model's Data once, at construction, so the
            // page can bind to it; later changes to GlobalSettings.isAnalogic only show up in a
            // new view model.
            Data = GlobalSettings.isAnalogic;

            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            ModeSelectCommand = new Command<string>(async (mode) => await _ModeSelectCommand(mode));
            InfoModeSelectCommand = new Command<string>(async (mode) => await _InfoModeSelectCommand(mode));
            MenuCommand = new Command( async () =>  await _MenuCommand() );
        }

        /// <summary>
        /// Loads data through LoadData and discards any exception it throws, so a failed load does
        /// not propagate out of the command.
        /// </summary>
        protected override async Task ExecuteLoadItemsCommand()
        {
            try
            {
                await LoadData();

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Pops the topmost Mopups popup, which is this selection popup while it is the one on top.
        /// </summary>
        public async Task _MenuCommand()
        {
            await MopupService.Instance.PopAsync();
        }


        /// <summary>
        /// Handles one mode code. In every branch that completes, the order is: load the stored
        /// configuration, fall back to defaults, send "CHANGE_GAMEMODE", then pop the popup. A gate
        /// that fails instead pushes an error dialog and breaks out, leaving the selection popup
        /// open and sending nothing. An unrecognised code matches no case and does nothing after
        /// the connection check.
        /// </summary>
        private async Task _ModeSelectCommand(string mode)
        {
            // The Bluetooth connection is required only in digital mode; in analog mode the check
            // is skipped. When disconnected, ConnectedControl has already pushed the error dialog
            // before this returns.
            if (!GlobalSettings.isAnalogic && !ConnectedControl()) return;

            switch (mode)
            {
                // Laps mode is digital only: in analog mode it returns without any dialog and the
                // popup stays open.
                case "0": // LAPS
                    {
                        if(GlobalSettings.isAnalogic) return;

                        RaceConfig config = new RaceConfig();
                        RaceConfigController configController = new RaceConfigController();
                        // The stored configuration key is the mode code itself, so "0" reads
                        // record 0; int.Parse only ever sees the literal case label and cannot
                        // fail here.
                        RaceConfigDB configDB = await configController.Get(int.Parse(mode));

                        // A stored row replaces the whole default object with its deserialized
                        // JSON, so any field absent from the JSON keeps RaceConfig's own initial
                        // value rather than the defaults below.
                        if (configDB != null) config = JsonConvert.DeserializeObject<RaceConfig>(configDB.Config);
                        else
                        {
                            // Defaults when nothing is stored: ten laps with fuel, spoiler, tyres
                            // and simulation all enabled, not marked special.
                            config.RaceMode = Race.RaceMode.Laps;
                            config.Laps = 10;
                            config.isSpecial = false;
                            config.Gasoil = true;
                            config.Spoiler = true;
                            config.Tyres = true;
                            config.Simulation = true;
                        }

                        // Subscribers to "CHANGE_GAMEMODE" receive this RaceConfig instance;
                        // MessagingCenter.Send invokes them before the next line pops the popup.
                        MessagingCenter.Send<RaceConfig>(config, "CHANGE_GAMEMODE");
                        await MopupService.Instance.PopAsync();
                        break;
                    }
                case "1": // TIME
                    {
                        RaceConfig config = new RaceConfig();
                        RaceConfigController configController = new RaceConfigController();
                        // Time mode keeps separate stored configurations for analog and digital:
                        // key 50 in analog mode and key 1 in digital mode, instead of the mode
                        // code.
                        RaceConfigDB configDB = await configController.Get(GlobalSettings.isAnalogic ? 50 : 1);

                        if (configDB != null) config = JsonConvert.DeserializeObject<RaceConfig>(configDB.Config);
                        else
                        {
                            // Both defaults run for 3 minutes; analog turns fuel, spoiler, tyres
                            // and simulation off, digital turns them all on.
                            if(GlobalSettings.isAnalogic)
                            {
                                config.RaceMode = Race.RaceMode.Time;
                                config.Minutes = 3;
                                config.isSpecial = false;
                                config.Gasoil = false;
                                config.Spoiler = false;
                                config.Tyres = false;
                                config.Simulation = false;
                            }
                            else
                            {
                                config.RaceMode = Race.RaceMode.Time;
                                config.Minutes = 3;
                                config.isSpecial = false;
                                config.Gasoil = true;
                                config.Spoiler = true;
                                config.Tyres = true;
                                config.Simulation = true;
                            }

                            
                        }

                        MessagingCenter.Send<RaceConfig>(config, "CHANGE_GAMEMODE");
                        await MopupService.Instance.PopAsync();
                        break;
                    }

                // Free mode is available in both analog and digital modes and needs no purchase.
                case "2": // FREE
                    {
                        RaceConfig config = new RaceConfig();
                        RaceConfigController configController = new RaceConfigController();
                        RaceConfigDB configDB = await configController.Get(int.Parse(mode)); ;

                        if (configDB != null) config = JsonConvert.DeserializeObject<RaceConfig>(configDB.Config);
                        else
                        {
                            // Free defaults set no lap or time limit and disable every simulation
                            // feature, including DRS.
                            config.RaceMode = Race.RaceMode.Free;
                            config.isSpecial = false;
                            config.Tyres = false;
                            config.Gasoil = false;
                            config.Drs = false;
                            config.Spoiler = false;
                            config.Simulation = false;
                        }

                        MessagingCenter.Send<RaceConfig>(config, "CHANGE_GAMEMODE");
                        await MopupService.Instance.PopAsync();
                        break;
                    }


                // Quick mode is also open in analog mode; among the modes without a purchase gate
                // it is the only one whose defaults are marked special.
                case "3": // QUICK
                    {
                        RaceConfig config = new RaceConfig();
                        RaceConfigController configController = new RaceConfigController();
                        RaceConfigDB configDB = await configController.Get(int.Parse(mode));

                        if (configDB != null) config = JsonConvert.DeserializeObject<RaceConfig>(configDB.Config);
                        else
                        {
                            config.RaceMode = Race.RaceMode.Quick;
                            config.isSpecial = true;
                            config.Tyres = false;
                            config.Gasoil = false;
                            config.Drs = false;
                            config.Spoiler = false;
                            config.Simulation = false;
                        }

                        MessagingCenter.Send<RaceConfig>(config, "CHANGE_GAMEMODE");
                        await MopupService.Instance.PopAsync();
                        break;
                    }
                // Lap attack requires digital mode and an active purchase; both are checked before
                // any storage access.
                case "4": // LAP ATTACK
                    {
                        if(GlobalSettings.isAnalogic) return;

                        // Without a purchase the premium error dialog is pushed over the selection
                        // popup, and break leaves the switch without popping, so the user can
                        // choose another mode.
                        if (PurchaseService.online == false)
                        {
                            await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_PremiumError"), ResourceManagerHelper.GetTranslation("General_PremiumErrorDescription"), false, true), true);
                            break;
                        }

                        RaceConfig config = new RaceConfig();
                        RaceConfigController configController = new RaceConfigController();
                        RaceConfigDB configDB = await configController.Get(int.Parse(mode));

                        if (configDB != null) config = JsonConvert.DeserializeObject<RaceConfig>(configDB.Config);
                        else
                        {
                            // Defaults only set the mode and the special flag and disable
                            // simulation; all other fields keep RaceConfig's initial values.
                            config.RaceMode = Race.RaceMode.LapAttack;
                            config.isSpecial = true;
                            config.Simulation = false;
                        }

                        MessagingCenter.Send<RaceConfig>(config, "CHANGE_GAMEMODE");
                        await MopupService.Instance.PopAsync();
                        break;
                    }
                // Pursuit has the same digital-only and purchase gates as lap attack.
                case "5": // PURSUIT
                    {
                        if(GlobalSettings.isAnalogic) return;

                        if (PurchaseService.online == false)
                        {
                            await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_PremiumError"), ResourceManagerHelper.GetTranslation("General_PremiumErrorDescription"), false, true), true);
                            break;
                        }

                        RaceConfig config = new RaceConfig();
                        RaceConfigController configController = new RaceConfigController();
                        RaceConfigDB configDB = await configController.Get(int.Parse(mode));

                        if (configDB != null) config = JsonConvert.DeserializeObject<RaceConfig>(configDB.Config);
                        else
                        {
                            // Pursuit defaults to ten laps.
                            config.Laps = 10;
                            config.RaceMode = Race.RaceMode.Pursuit;
                            config.isSpecial = true;
                            config.Simulation = false;
                        }

                        MessagingCenter.Send<RaceConfig>(config, "CHANGE_GAMEMODE");
                        await MopupService.Instance.PopAsync();
                        break;
                    }
                // Madness uses the same gates and defaults as pursuit apart from the mode value.
                case "6": // MADNESS
                    {
                        if(GlobalSettings.isAnalogic) return;

                        if (PurchaseService.online == false)
                        {
                            await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_PremiumError"), ResourceManagerHelper.GetTranslation("General_PremiumErrorDescription"), false, true), true);
                            break;
                        }

                        RaceConfig config = new RaceConfig();
                        RaceConfigController configController = new RaceConfigController();
                        RaceConfigDB configDB = await configController.Get(int.Parse(mode));

                        if (configDB != null) config = JsonConvert.DeserializeObject<RaceConfig>(configDB.Config);
                        else
                        {
                            config.Laps = 10;
                            config.RaceMode = Race.RaceMode.Maddness;
                            config.isSpecial = true;
                            config.Simulation = false;
                        }

                        MessagingCenter.Send<RaceConfig>(config, "CHANGE_GAMEMODE");
                        await MopupService.Instance.PopAsync();
                        break;
                    }

                // Online mode has the longest chain of gates, checked in this order: digital mode,
                // user logged in, active purchase, a selected track. The first failure shows its
                // dialog and stops.
                case "7": // ONLINE
                    {
                        if(GlobalSettings.isAnalogic) return;

                        if (SessionData.IsOnline == false)
                        {
                            await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_PremiumError"), ResourceManagerHelper.GetTranslation("General_NOLOGIN"), false, true), true);
                            break;
                        }

                        if (PurchaseService.online == false)
                        {
                            await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ONLINEPASS"), ResourceManagerHelper.GetTranslation("General_ONLINEPASSERROR"), false, true), true);
                            break;
                        }

                        // A new TrackController is asked for the selected track; a null result
                        // means no track has been chosen.
                        if (await new TrackController().GetSelectedTrack() == null)
                        {
                            await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("RaceManagerBase_20"), false, true), true);
                            break;
                        }

                        // When GlobalSettings.FirstTimeOnline is false, the online tutorial is
                        // pushed modally on Context's navigation before the configuration is
                        // loaded; nothing in this class sets that flag.
                        if (GlobalSettings.FirstTimeOnline == false) await Context.Navigation.PushModalAsync(new OnlineTutorialPage());

                        RaceConfig config = new RaceConfig();
                        RaceConfigController configController = new RaceConfigController();
                        RaceConfigDB configDB = await configController.Get(int.Parse(mode)); ;

                        if (configDB != null) config = JsonConvert.DeserializeObject<RaceConfig>(configDB.Config);
                        else
                        {
                            config.RaceMode = Race.RaceMode.Online;
                            config.isSpecial = true;
                            config.Simulation = false;
                        }

                        MessagingCenter.Send<RaceConfig>(config, "CHANGE_GAMEMODE");
                        await MopupService.Instance.PopAsync();
                        break;
                    }

                // Formula E additionally requires BluetoothManager.hasPIT, checked after the
                // purchase, so a user without a purchase sees the premium error first.
                case "8": // FORMULAE
                    {
                        if(GlobalSettings.isAnalogic) return;

                        if (PurchaseService.online == false)
                        {
                            await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_PremiumError"), ResourceManagerHelper.GetTranslation("General_PremiumErrorDescription"), false, true), true);
                            break;
                        }

                        if (BluetoothManager.hasPIT == false)
                        {
                            await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("RaceChangeModelPage_1"), false, true), true);
                            break;
                        }

                        RaceConfig config = new RaceConfig();
                        RaceConfigController configController = new RaceConfigController();
                        RaceConfigDB configDB = await configController.Get(int.Parse(mode));

                        if (configDB != null) config = JsonConvert.DeserializeObject<RaceConfig>(configDB.Config);
                        else
                        {
                            // Defaults run for 3 minutes with fuel, spoiler and tyres off; the
                            // final value of isSpecial is true.
                            config.RaceMode = Race.RaceMode.FormulaE;
                            config.Minutes = 3;
                            config.isSpecial = false;
                            config.Gasoil = false;
                            config.Spoiler = false;
                            config.Tyres = false;
                            config.isSpecial = true;
                            config.Simulation = false;
                        }
                        MessagingCenter.Send<RaceConfig>(config, "CHANGE_GAMEMODE");
                        await MopupService.Instance.PopAsync();
                        break;
                    }

                // Hunting has the same digital-only and purchase gates as the other premium modes.
                case "9": // HUNTING HUNTED
                    {
                        if(GlobalSettings.isAnalogic) return;

                        if (PurchaseService.online == false)
                        {
                            await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_PremiumError"), ResourceManagerHelper.GetTranslation("General_PremiumErrorDescription"), false, true), true);
                            break;
                        }

                        RaceConfig config = new RaceConfig();
                        RaceConfigController configController = new RaceConfigController();
                        RaceConfigDB configDB = await configController.Get(int.Parse(mode));

                        if (configDB != null) config = JsonConvert.DeserializeObject<RaceConfig>(configDB.Config);
                        else
                        {
                            // Defaults set both a lap count of 10 and a time of 5 minutes.
                            config.RaceMode = Race.RaceMode.Hunting;
                            config.Laps = 10;
                            config.Minutes = 5;
                            config.Gasoil = false;
                            config.Spoiler = false;
                            config.Tyres = false;
                            config.isSpecial = true;
                            config.Simulation = false;
                        }

                        MessagingCenter.Send<RaceConfig>(config, "CHANGE_GAMEMODE");
                        await MopupService.Instance.PopAsync();
                        break;
                    }
                // Classification has no analog or purchase gate and, when nothing is stored, uses
                // the same defaults as digital time mode apart from the mode value.
                case "10": // CLASIFICATION
                    {
                        RaceConfig config = new RaceConfig();
                        RaceConfigController configController = new RaceConfigController();
                        RaceConfigDB configDB = await configController.Get(int.Parse(mode));

                        if (configDB != null) config = JsonConvert.DeserializeObject<RaceConfig>(configDB.Config);
                        else
                        {
                            config.RaceMode = Race.RaceMode.Classification;
                            config.Minutes = 3;
                            config.isSpecial = false;
                            config.Gasoil = true;
                            config.Spoiler = true;
                            config.Tyres = true;
                            config.Simulation = true;
                        }

                        MessagingCenter.Send<RaceConfig>(config, "CHANGE_GAMEMODE");
                        await MopupService.Instance.PopAsync();
                        break;
                    }
                 // Ice requires digital mode and a purchase; its defaults run 3 minutes with fuel,
                 // spoiler, tyres and simulation off.
                 case "11": // ICE
                    {
                        if(GlobalSettings.isAnalogic) return;

                        if (PurchaseService.online == false)
                        {
                            await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_PremiumError"), ResourceManagerHelper.GetTranslation("General_PremiumErrorDescription"), false, true), true);
                            break;
                        }

                        RaceConfig config = new RaceConfig();
                        RaceConfigController configController = new RaceConfigController();
                        RaceConfigDB configDB = await configController.Get(int.Parse(mode));

                        if (configDB != null) config = JsonConvert.DeserializeObject<RaceConfig>(configDB.Config);
                        else
                        {
                            config.RaceMode = Race.RaceMode.Ice;
                            config.Minutes = 3;
                            config.Gasoil = false;
                            config.Spoiler = false;
                            config.Tyres = false;
                            config.isSpecial = true;
                            config.Simulation = false;
                        }

                        MessagingCenter.Send<RaceConfig>(config, "CHANGE_GAMEMODE");
                        await MopupService.Instance.PopAsync();
                        break;
                    }
            }
        }

        /// <summary>
        /// Shows a translated description for modes 4, 5, 6 and 8 under the literal title "INFO".
        /// It performs no analog, purchase or connection check, so the information is available
        /// even when the mode itself cannot be selected.
        /// </summary>
        private async Task _InfoModeSelectCommand(string mode)
        {
            // Translation keys do not follow the mode codes: madness (6) reads
            // RaceChangeModelPage_3, Formula E (8) reads RaceChangeModelPage_4, and pursuit (5)
            // reads RaceChangeModelPage_5.
            switch (mode)
            {
                case "4": // LAP ATTACK
                    {
                        await MopupService.Instance.PushAsync(new CustomDialogPage("INFO", ResourceManagerHelper.GetTranslation("RaceChangeModelPage_2"), false, true), true);
                        break;
                    }
                case "5": // PURSUIT
                    {
                        await MopupService.Instance.PushAsync(new CustomDialogPage("INFO", ResourceManagerHelper.GetTranslation("RaceChangeModelPage_5"), false, true), true);
                        break;
                    }
                case "6": // MADNESS
                    {
                        await MopupService.Instance.PushAsync(new CustomDialogPage("INFO", ResourceManagerHelper.GetTranslation("RaceChangeModelPage_3"), false, true), true);
                        break;
                    }

                case "8": // FORMULAE
                    {
                        await MopupService.Instance.PushAsync(new CustomDialogPage("INFO", ResourceManagerHelper.GetTranslation("RaceChangeModelPage_4"), false, true), true);
                        break;
                    }
            }
        }


        /// <summary>
        /// Returns whether BluetoothManager reports a connection. On false it also pushes the
        /// not-connected dialog, so callers only need to return.
        /// </summary>
        private bool ConnectedControl()
        {
            if (BluetoothManager.connected == false)
            {
                MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("MainPage_NoConnectedErrorTitle"), ResourceManagerHelper.GetTranslation("MainPage_NoConnectedErrorDescription"), false, true), true);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Guards against overlapping loads with IsBusy: a second call while one is running returns
        /// at once, and the finally block clears the flag even when the body throws.
        /// </summary>
        public async Task LoadData()
        {
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {

            }
            finally
            {
                IsBusy = false;
            }
        }

    }
}
