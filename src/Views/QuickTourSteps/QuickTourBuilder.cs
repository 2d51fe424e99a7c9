using Evvilio.Views.QuickTourSteps;

namespace Evvilio.Views;

/// <summary>
/// Shows a tour: pushes its first step; each step's Next pushes the step after it.
/// </summary>
public interface IQuickTourLauncher
{
    Task LaunchAsync();
}

/// <summary>
/// Chains the steps of a tour, starting with a new T, in the order given, and numbers them.
/// </summary>
public class QuickTourBuilder<T> where T : BaseQuickTourPage, IQuickTourLauncher, new()
{
    private readonly List<BaseQuickTourPage> steps = new List<BaseQuickTourPage>();

    public static QuickTourBuilder<T> Initialize()
    {
        var builder = new QuickTourBuilder<T>();
        builder.steps.Add(new T());
        return builder;
    }

    public QuickTourBuilder<T> Next(BaseQuickTourPage page, bool isConfiguration)
    {
        page.IsConfiguration = isConfiguration;
        steps.Add(page);
        return this;
    }

    public IQuickTourLauncher Build()
    {
        for (int i = 0; i < steps.Count; i++)
        {
            steps[i].ActualStep = i + 1;
            steps[i].TotalSteps = steps.Count;
            steps[i].NextPage = i + 1 < steps.Count ? steps[i + 1] : null;
        }
        return (T)steps[0];
    }
}
