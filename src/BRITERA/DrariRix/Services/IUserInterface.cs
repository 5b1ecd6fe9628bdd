namespace DrariRix.Services
{
    public interface IUserInterface
    {
        void SetStatusBarVisibility(bool visibility);
    }
}
