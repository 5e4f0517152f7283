/*
 * License store contract covering saving, deleting by license or serial number, clearing, and
 * reading by serial number or as lists. List reads and ClearAsync take optional licenseTags. The
 * typed getters return only TOTP licenses or only FastAuth licenses.
 */
using FastAuthSDK.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FastAuthSDK.Storage
{
    public interface IStorage
    {
        /// <summary>
        /// replace defaults to true; deletes and saves each return a License.
        /// </summary>
        Task<License> SaveLicenseAsync(License license, bool replace = true);
        Task<License> DeleteLicenseAsync(License license);
        Task<License> DeleteLicenseAsync(string serialNumber);
        Task ClearAsync(IList<string> licenseTags = null);

        Task<License> GetLicenseAsync(string serialNumber);
        Task<IList<License>> GetLicensesAsync(IList<string> licenseTags = null);
        Task<IList<TOTPLicense>> GetTOTPLicensesAsync(IList<string> licenseTags = null);
        Task<IList<FastAuthLicense>> GetFastAuthLicensesAsync(IList<string> licenseTags = null);
    }
}
