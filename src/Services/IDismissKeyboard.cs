/*
 * Declares a single parameterless Dismiss operation for platform code to implement.
 */
namespace DrariRix.Services
{
    public interface IDismissKeyboard
    {
        void Dismiss();
    }
}
