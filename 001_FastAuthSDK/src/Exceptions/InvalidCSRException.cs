/*
 * Reports a rejected CSR and keeps its text. The root constructor prints the message in debug
 * mode.
 */
namespace FastAuthSDK.Exceptions
{
    public class InvalidCSRException : FastAuthException
    {
        public string CSR { get; private set; }

        public InvalidCSRException(string message, string csr) : base(message)
        {
            CSR = csr;
        }
    }
}
