/*
 * Receives a scanned code and its symbology name through an awaitable callback.
 */
using System.Threading.Tasks;

namespace PriviLia.Views
{
    public interface IScannerDelegate
    {
        Task DidScan(string symbology, string code);
    }
}
