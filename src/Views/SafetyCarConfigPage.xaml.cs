/*
 * A popup page that walks the user through safety car setup help in a carousel and reports how it
 * was closed. Each Next press increments a counter and moves the carousel one position forward
 * until the sixth press, which swaps the Next button for the Start button instead. Cancel
 * completes PopupClosedTask with false and pops the popup, so a caller awaiting that task resumes.
 */
using Mopups.Animations;
using Mopups.Enums;
using Mopups.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evvilio.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]

public partial class SafetyCarConfigPage : Mopups.Pages.PopupPage
{

    /// <summary>
    /// Created in the constructor, so PopupClosedTask can be awaited as soon as the page exists.
    /// </summary>
    private TaskCompletionSource<bool> _taskCompletionSource;
    public Task<bool> PopupClosedTask => _taskCompletionSource.Task;
    public List<string> ListData
    {
        get;
        set;
    }

    /// <summary>
    /// Counts Next presses since construction, starting at 0.
    /// </summary>
    int pageCount;

    public SafetyCarConfigPage( bool IsCancellable = false, bool canDismiss = true)
    {
        InitializeComponent();
        _taskCompletionSource = new TaskCompletionSource<bool>();
        pageCount = 0;
    }


    void InitializeHelp()
    {

        ListData = new List<string>() { 
            "El coche de seguridad no arrancará si su chip o el chip de su mando no son 2.0",
            "Posiciona el coche en el Pit Lane antes de la salida y enciende su mando",
            "El coche comenzará a andar cuando presiones el botón 'EMPEZAR'",
            "Debes de pulsar el botón 'ENTRADA' aproximadamente 1 segundo del cruze de entrada al PIT LANE",
            "El coche de seguridad se parará una vez haya entrado en el PIT LANE, en caso de no conseguirlo puedes repetir la prueba",
            "Es importante que utilices siempre el mismo cohe como coche de seguridad",
            "Pulsa en empezar"
 
        };

            }



    void ButtonNext_Clicked(System.Object sender, System.EventArgs e)
    {
        MessagingCenter.Send<object>(this, "HideOsNavigationBar");
        pageCount++;
        // Starting from carousel position 0, presses one to five move it to positions 1 to 5. The
        // sixth press leaves the carousel where it is and shows Start in place of Next.
        if (pageCount >= 6)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                btnNext.IsVisible = false;
                btnStart.IsVisible = true;
            });



        }
        else
        {

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    onHelpCarousel.Position = onHelpCarousel.Position + 1;
                });
            }


        }



        
void ButtonCancel_Clicked(System.Object sender, System.EventArgs e)
        {
            MessagingCenter.Send<object>(this, "HideOsNavigationBar");

            // TrySetResult does nothing if the task is already completed, so repeated cancels do
            // not throw.
            if (_taskCompletionSource != null) _taskCompletionSource.TrySetResult(false);
            // PopAsync is not awaited, so the handler returns before the popup's closing animation
            // ends.
            MopupService.Instance.PopAsync(true);
        
    }

    void ButtonStart_Clicked(System.Object sender, System.EventArgs e)
    {

    }



    /// <summary>
    /// Close current popup page
    /// </summary>
    public void Close()
    {
        // Only exceptions raised synchronously by PopAsync are caught and discarded, because the
        // returned task is not awaited.
        try
        {
          
            MopupService.Instance.PopAsync(true);
        }
        catch (Exception)
        {

        }
        
    }
}
