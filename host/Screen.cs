using System.Collections;
using System.Reflection;

namespace Evvilio.Host;

// What a phone's screen shows, as text: the top popup, else the shell's open flyout, else the current page;
// each visible element in order with its x:Name and its text or value ([..] marks what can be tapped), and
// each list's items as its item template shows them. The commands find their element here: a control with no name
// and no text, and each control in a list's item, is printed with a handle #N (`[#12]`, `sliderLimit#4: 50`).
public static class Screen
{
    static readonly List<Element> handles = [];

    public static Element Root =>
        (Element)PhonePlatform.Popups.LastOrDefault()
        ?? (PhonePlatform.Window?.Page is Shell { FlyoutIsPresented: true } shell ? shell : PhonePlatform.CurrentPage);

    public static void Print()
    {
        var root = Root;
        handles.Clear();
        Console.WriteLine(root switch
        {
            null => "# (nothing shown)",
            Shell => "# menu",
            Page page when PhonePlatform.Popups.Contains(page) => "# popup " + page.GetType().Name,
            Page page => "# " + (string.IsNullOrEmpty(page.Title) ? page.GetType().Name : page.Title),
            _ => "",
        });
        if (root is Page { } shown && !PhonePlatform.Popups.Contains(shown))
            foreach (var tool in shown.ToolbarItems)
                Console.WriteLine("toolbar: [" + tool.Text + "]");
        foreach (var (element, depth) in Visible(root))
        {
            bool unnamed = string.IsNullOrEmpty(element.StyleId) && (Tappable(element) ? string.IsNullOrEmpty(Value(element)) : Control(element));
            string line = Describe(element, unnamed ? Handle(element) : null);
            if (line != null)
                Console.WriteLine(new string(' ', 2 * depth) + line);
            if (Items(element) is { } items)
            {
                int i = 0;
                foreach (var item in items)
                    Console.WriteLine(new string(' ', 2 * depth + 2) + i++ + ": " +
                        string.Join(" | ", Visible(ItemView(element, item)).Select(e => Control(e.Element) ? Describe(e.Element, Handle(e.Element)) : Value(e.Element)).Where(v => !string.IsNullOrEmpty(v))));
                if (i == 0)
                    Console.WriteLine(new string(' ', 2 * depth + 2) + "(empty)");
            }
        }
    }

    // The visible elements under root, in order, with their depth among the described ones.
    public static IEnumerable<(Element Element, int Depth)> Visible(Element root)
    {
        if (root == null)
            yield break;
        var parts = root is Shell shell ? new[] { shell.FlyoutHeader, shell.FlyoutContent, shell.FlyoutFooter }.OfType<Element>() : [root];
        foreach (var part in parts)
            foreach (var found in Walk(part, 0))
                yield return found;
    }

    static IEnumerable<(Element, int)> Walk(Element element, int depth)
    {
        if (element is VisualElement { IsVisible: false } or VisualElement { HeightRequest: 0 } or VisualElement { WidthRequest: 0 })
            yield break;
        yield return (element, depth);
        if (Items(element) != null)
            yield break;
        if (Describe(element) != null)
            depth++;
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            foreach (var found in Walk(child, depth))
                yield return found;
    }

    static string Handle(Element element)
    {
        handles.Add(element);
        return "#" + handles.Count;
    }

    public static string Describe(Element element, string handle = null)
    {
        if (element is Page)
            return null;
        string name = element.StyleId + handle;
        string value = Value(element);
        if (Tappable(element) && string.IsNullOrEmpty(value) && name == handle)
            return "[" + handle + "]";
        if (Tappable(element))
            value = "[" + value + "]";
        else if (Items(element) != null)
            value = "list";
        if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(value))
            return null;
        return string.IsNullOrEmpty(name) ? value : string.IsNullOrEmpty(value) ? name : name + ": " + value;
    }

    public static string Value(Element element) => element switch
    {
        Label label => label.FormattedText?.ToString() ?? label.Text,
        Button button => button.Text,
        InputView input => "\"" + input.Text + "\"",
        Switch toggle => toggle.IsToggled ? "on" : "off",
        CheckBox check => check.IsChecked ? "checked" : "unchecked",
        RadioButton radio => radio.Content + (radio.IsChecked ? " (chosen)" : ""),
        Picker picker => (picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : "") +
            " (" + string.Join(", ", picker.Items.Select((text, i) => i + " " + text)) + ")",
        Slider slider => slider.Value.ToString(),
        ColorPicker.Maui.ColorPicker wheel => wheel.PickedColor.ToHex(),
        Stepper stepper => stepper.Value.ToString(),
        ProgressBar bar => bar.Progress.ToString("P0"),
        DatePicker date => date.Date?.ToShortDateString(),
        TimePicker time => time.Time?.ToString(),
        _ => (element.GetType().GetProperty("Text") ?? element.GetType().GetProperty("Value"))?.GetValue(element)?.ToString(),
    };

    // A list whose rows the platform would make: its ItemsSource shown with its ItemTemplate.
    public static IEnumerable Items(Element element) =>
        (element is ListView or ItemsView || ((IVisualTreeElement)element).GetVisualChildren().Count == 0)
        && element.GetType().GetProperty("ItemTemplate")?.GetValue(element) is DataTemplate
            ? element.GetType().GetProperty("ItemsSource")?.GetValue(element) as IEnumerable ?? Array.Empty<object>()
            : null;

    // The item as the list's template shows it, parented to the list so that its bindings find the page.
    public static Element ItemView(Element list, object item)
    {
        var template = (DataTemplate)list.GetType().GetProperty("ItemTemplate").GetValue(list);
        if (template is DataTemplateSelector selector)
            template = selector.SelectTemplate(item, list);
        var content = template.CreateContent();
        var view = content is ViewCell cell ? cell.View : (Element)content;
        view.Parent = list;
        view.BindingContext = item;
        return view;
    }

    static bool Tappable(Element element) => OwnTap(element) || TapTarget(element) != null;

    // What a finger taps, types, picks or toggles.
    static bool Control(Element element) =>
        OwnTap(element) || element is InputView or Picker or Slider or Stepper or Switch or DatePicker or TimePicker or ColorPicker.Maui.ColorPicker;

    static bool OwnTap(Element element) =>
        element is Button or ImageButton or RadioButton or CheckBox
        || element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

    // The element itself or its nearest ancestor with a tap gesture.
    public static View TapTarget(Element element)
    {
        for (var e = element; e != null && e is not Page; e = e.Parent)
            if (e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
                return view;
            else if (e is ItemsView or ListView)
                break;
        return null;
    }

    public static Element Find(string nameOrText)
    {
        int hash = nameOrText.LastIndexOf('#');
        if (hash >= 0 && int.TryParse(nameOrText[(hash + 1)..], out int n) && n >= 1 && n <= handles.Count && nameOrText[..hash] == (handles[n - 1].StyleId ?? ""))
            return handles[n - 1];
        var all = Visible(Root).Select(e => e.Element).ToList();
        return all.FirstOrDefault(e => e.StyleId == nameOrText)
            ?? all.FirstOrDefault(e => Value(e) == nameOrText)
            ?? all.FirstOrDefault(e => string.Equals(Value(e), nameOrText, StringComparison.OrdinalIgnoreCase));
    }

    static readonly MethodInfo sendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic);

    // A finger on the element: a button clicks, a check box or radio button changes, else the tap gestures of
    // the element or its nearest ancestor that has them.
    public static bool Tap(Element element)
    {
        if (element is VisualElement { IsEnabled: false })
            return false;
        switch (element)
        {
            case Button button:
                ((IButton)button).Clicked();
                return true;
            case ImageButton image:
                ((IImageButton)image).Clicked();
                return true;
            case RadioButton radio:
                radio.IsChecked = true;
                return true;
            case CheckBox check:
                check.IsChecked = !check.IsChecked;
                return true;
            case SearchBar search:
                ((ISearchBar)search).SearchButtonPressed();
                return true;
        }
        var target = TapTarget(element);
        if (target == null || !target.IsEnabled)
            return false;
        foreach (var gesture in target.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
            sendTapped.Invoke(gesture, [target, null]);
        return true;
    }

    // A tap on a list's item: a selectable list selects it, a ListView taps the row (and the cell's own tap on its
    // whole view, if it has one), a list of rows in the tree taps the row, else the first tappable element of the
    // item as its template shows it.
    public static bool TapItem(Element list, int index)
    {
        switch (list)
        {
            case ListView listView:
                listView.NotifyRowTapped(0, index, null);
                if (ItemView(list, listView.ItemsSource.Cast<object>().ElementAt(index)) is View cell && OwnTap(cell))
                    Tap(cell);
                return true;
            case SelectableItemsView items when items.SelectionMode != SelectionMode.None:
                items.SelectedItem = items.ItemsSource.Cast<object>().ElementAt(index);
                return true;
        }
        Element item = Items(list) is { } source
            ? ItemView(list, source.Cast<object>().ElementAt(index))
            : Visible(list).Select(e => e.Element).OfType<Layout>().First(l => BindableLayout.GetItemsSource(l) != null).Children.OfType<Element>().ElementAt(index);
        var first = Visible(item).Select(e => e.Element).FirstOrDefault(OwnTap);
        return first != null && Tap(first);
    }
}
