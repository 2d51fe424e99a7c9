namespace SyneDex.Entities
{
    /// <summary>
    /// Kinds of dashboard widget, stored by number in a profile's JSON (the default profile uses 1-3).
    /// </summary>
    public enum WidgetType
    {
        DriverTime,
        Weather,
        CurrentLap,
        CurrentTime,
        BestTrackTime,
        BestLap
    }

    /// <summary>
    /// What the widget editor popup asks for.
    /// </summary>
    public enum WidgetAction
    {
        Active,
        Add,
        Edit,
        CloseEdit,
        Delete
    }
}
