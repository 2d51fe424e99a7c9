/*
 * Once Init runs, a counter goes up each second and OnTickEvent is raised with the count on a
 * thread-pool task.
 */
using System;
using System.Threading.Tasks;

namespace Evvilio.Helper;

public static class TimerHelper
{
    static int startTime;

    public static EventHandler<int> OnTickEvent;

    public static void Init()
    {
        Device.StartTimer(TimeSpan.FromSeconds(1), () =>
        {
            startTime++;
            var handler = OnTickEvent;
            // The handler and count are copied first, so the task keeps this tick's values.
            var tick = startTime;
            if (handler != null)
                Task.Run(() => handler(null, tick));
            // Returning true keeps the timer repeating.
            return true;
        });
    }
}
