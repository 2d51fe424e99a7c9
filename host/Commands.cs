/*
 * Turns one typed command into what a finger or the phone's buttons would do. Sleep, resume and
 * back need no name. Every other command first finds its element through Screen: by name, handle
 * or text, then by a list item's text, then, for tap only, by a toolbar item. It then sets that
 * element's value or taps it. The static asleep flag carries the window's state from one call to
 * the next.
 */
using Mopups.Services;

namespace Evvilio.Host;

// The typed commands that touch the screen; each runs on the main thread and returns an error or null.
static class Commands
{
    static bool asleep;

    public static string Run(string command, string name, string rest)
    {
        // Nothing to do here: the host prints the screen after every command anyway.
        if (command == "show")
            return null;
        if (command == "back")
            return Back();
        if (command == "sleep" || command == "resume") // the phone's home button; the app opened again
        {
            var window = (IWindow)PhonePlatform.Window;
            // Refuses a repeat: asleep true with sleep gives "already asleep", and asleep false
            // with resume gives "not asleep".
            if (asleep == (command == "sleep"))
                return "the app is " + (asleep ? "already asleep" : "not asleep");
            // The assignment sets asleep inside the test; sleeping deactivates before it stops,
            // and resuming runs the reverse order.
            if (asleep = command == "sleep") { window.Deactivated(); window.Stopped(); }
            else { window.Resumed(); window.Activated(); }
            return null;
        }
        if (name == null)
            return "usage: show | tap NAME-or-TEXT | type NAME TEXT | pick NAME INDEX | toggle NAME | item LIST INDEX | back | sleep | resume | wait SECONDS | track TEXT | quit";
        // Only tap glues rest back on, so "tap Start race" looks for the text "Start race"; the
        // other commands keep rest as their argument.
        string text = command == "tap" && rest != null ? name + " " + rest : name;
        // Else a text shown in a list's item, else (tap) one of the page's toolbar items.
        var element = Screen.Find(text) ?? Screen.Visible(Screen.Root).Select(e => Screen.Items(e.Element) is { } items ? items.Cast<object>().Select(i => Screen.ItemView(e.Element, i)) : []).SelectMany(v => v)
            .SelectMany(v => Screen.Visible(v).Select(e => e.Element)).FirstOrDefault(e => Screen.Value(e) == text);
        if (element == null && command == "tap" && Screen.Root is Page page && page.ToolbarItems.FirstOrDefault(t => t.Text == text) is { } tool)
        {
            ((IMenuItemController)tool).Activate();
            return null;
        }
        if (element == null)
            return "nothing named or showing \"" + name + "\"";
        // A missing or non-numeric rest leaves index 0, so "item LIST" taps the first item and
        // "pick NAME" picks the first entry.
        int.TryParse(rest, out int index);
        switch (command)
        {
            case "tap":
                return Screen.Tap(element) ? null : name + " cannot be tapped now";
            case "type" when element is InputView input:
                // A type with no text empties the field.
                input.Text = rest ?? "";
                return null;
            // Numbers and dates parse in the invariant culture, so "2.5" means two and a half on
            // any machine.
            case "type" when element is Stepper stepper && double.TryParse(rest, System.Globalization.CultureInfo.InvariantCulture, out double number):
                stepper.Value = number;
                return null;
            case "type" when element is Slider slider && double.TryParse(rest, System.Globalization.CultureInfo.InvariantCulture, out double number):
                ((ISlider)slider).DragStarted(); // as a finger drags the thumb there
                slider.Value = number;
                ((ISlider)slider).DragCompleted();
                return null;
            case "type" when element is ColorPicker.Maui.ColorPicker wheel && Color.TryParse(rest, out var colour):
                wheel.PickedColor = colour;
                return null;
            case "type" when element is DatePicker date && DateTime.TryParse(rest, System.Globalization.CultureInfo.InvariantCulture, out var day):
                date.Date = day;
                return null;
            // An index outside the picker's items falls through to the "cannot" error below.
            case "pick" when element is Picker picker && index >= 0 && index < picker.Items.Count:
                ((IView)picker).IsFocused = true; // a finger opens the picker, picks and closes it
                picker.SelectedIndex = index;
                ((IView)picker).IsFocused = false;
                return null;
            case "toggle" when element is Switch toggle:
                toggle.IsToggled = !toggle.IsToggled;
                return null;
            case "toggle" when element is CheckBox check:
                check.IsChecked = !check.IsChecked;
                return null;
            case "item":
                return Screen.TapItem(element, index) ? null : "no item " + rest + " to tap in " + name;
        }
        // Reached when no case fits, such as type on a switch, or a value that does not parse.
        return "cannot " + command + " " + name;
    }

    // The phone's back button: closes the top popup (unless it refuses), else the open flyout, else goes back.
    static string Back()
    {
        if (PhonePlatform.Popups.LastOrDefault() is { } popup)
        {
            // A true answer means the popup handled the press itself and stays open.
            if (!popup.SendBackButtonPressed())
                MopupService.Instance.PopAsync();
        }
        else if (PhonePlatform.Window?.Page is Shell { FlyoutIsPresented: true } shell)
            shell.FlyoutIsPresented = false;
        else
            PhonePlatform.Window?.Page?.SendBackButtonPressed();
        return null;
    }
}
