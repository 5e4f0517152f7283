namespace PriviLia.Services
{
    /// <summary>
    /// Services that works with messaging the user 
    /// </summary>
    public interface IMessage
    {
        //Short alert
        void ShortAlert(string message);
        //Long alert
        void LongAlert(string message);
    }
}
