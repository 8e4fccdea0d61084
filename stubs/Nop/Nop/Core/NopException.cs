// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core;

public class NopException : Exception
{
    public NopException(string message) : base(message)
    {
    }
}
