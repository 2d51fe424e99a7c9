/*
 * Holds one process-wide object; each Write overwrites the value every later Read returns.
 */
namespace Evvilio.Utils;

public static class ContextParameter
{
    public static object parameter;

    public static void Write(object data)
    {
        parameter = data;
    }

    public static object Read()
    {
        return parameter;
    }
}
