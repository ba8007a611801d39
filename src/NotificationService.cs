/*
 * Exposes an Initialize hook that Program calls at startup; its body is empty.
 */
namespace ConsoleApp1;

public static class NotificationService
{
    public static void Initialize()
    {
    }
}
