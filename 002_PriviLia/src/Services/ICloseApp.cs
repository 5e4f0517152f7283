namespace PriviLia.Services
{
    /// <summary>
    /// Services that closes the app
    /// </summary>
    public interface ICloseApp
    {
        //Closes App
        void Exit();

    }
}
