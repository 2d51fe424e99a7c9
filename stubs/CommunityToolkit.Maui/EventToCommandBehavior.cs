// Stands in for CommunityToolkit.Maui (Behaviors): EventToCommandBehavior, which runs a command when an event of the view it is attached to fires.
// Its BindingContext follows the view's, so that {Binding ...} on Command and CommandParameter work as on the view.
using System.Reflection;
using System.Windows.Input;

namespace CommunityToolkit.Maui.Behaviors;

public class EventToCommandBehavior : Behavior<VisualElement>
{
    public static readonly BindableProperty EventNameProperty =
        BindableProperty.Create(nameof(EventName), typeof(string), typeof(EventToCommandBehavior));

    public static readonly BindableProperty CommandProperty =
        BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));

    public static readonly BindableProperty CommandParameterProperty =
        BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(EventToCommandBehavior));

    private static readonly MethodInfo handlerMethod =
        typeof(EventToCommandBehavior).GetMethod(nameof(OnTriggerHandled), BindingFlags.Instance | BindingFlags.NonPublic);

    private EventInfo eventInfo;
    private Delegate eventHandler;

    public string EventName
    {
        get => (string)GetValue(EventNameProperty);
        set => SetValue(EventNameProperty, value);
    }

    public ICommand Command
    {
        get => (ICommand)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    protected override void OnAttachedTo(VisualElement bindable)
    {
        base.OnAttachedTo(bindable);
        BindingContext = bindable.BindingContext;
        bindable.BindingContextChanged += OnViewBindingContextChanged;

        eventInfo = bindable.GetType().GetRuntimeEvent(EventName)
            ?? throw new ArgumentException($"{nameof(EventToCommandBehavior)}: no event \"{EventName}\" on {bindable.GetType().Name}");
        eventHandler = handlerMethod.CreateDelegate(eventInfo.EventHandlerType, this);
        eventInfo.AddEventHandler(bindable, eventHandler);
    }

    protected override void OnDetachingFrom(VisualElement bindable)
    {
        eventInfo?.RemoveEventHandler(bindable, eventHandler);
        eventInfo = null;
        bindable.BindingContextChanged -= OnViewBindingContextChanged;
        BindingContext = null;
        base.OnDetachingFrom(bindable);
    }

    private void OnViewBindingContextChanged(object sender, EventArgs e)
    {
        BindingContext = ((BindableObject)sender).BindingContext;
    }

    private void OnTriggerHandled(object sender, object eventArgs)
    {
        // With no CommandParameter, the raw event args are passed on. This stub has no
        // EventArgsConverter, which the toolkit's behavior applies to the args first when one is
        // set.
        var parameter = CommandParameter ?? eventArgs;
        if (Command?.CanExecute(parameter) == true)
        {
            Command.Execute(parameter);
        }
    }
}
