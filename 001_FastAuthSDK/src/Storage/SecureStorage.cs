/*
 * Keeps the device's licenses in Xamarin.Essentials secure storage as two JSON arrays, one for
 * FastAuth licenses and one for TOTP licenses, each under its own key. Every read fetches and
 * deserializes a whole array. Every save or delete reads the array, changes the in-memory list and
 * writes the full array back. The public License-typed methods pick the matching private overload
 * by runtime type. GetLicenseAsync and the serial-number delete search both arrays through
 * GetLicensesAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using System.Threading.Tasks;
using FastAuthSDK.Models;
using Org.BouncyCastle.Crypto;
using Newtonsoft.Json;
using FastAuthSDK.Json;

namespace FastAuthSDK.Storage
{
    public class SecureStorage : IStorage
    {
        /// <summary>
        /// Each key holds one JSON array for its license type. Saves and deletes rewrite the array;
        /// ClearAsync without tags removes both keys together.
        /// </summary>
        private const string TOTP_LICENSES_KEY = "FAST_AUTH_SDK_TOTP_LICENSES";
        private const string FAST_AUTH_LICENSES_KEY = "FAST_AUTH_SDK_FAST_AUTH_LICENSES";

        private readonly JsonSerializerSettings Settings;

        public SecureStorage()
        {
            // The same settings are used to write and to read, so the key converters and the
            // property-hiding resolver apply in both directions.
            Settings = new JsonSerializerSettings()
            {
                ContractResolver = LicenseContractResolver.Instance
            };
            Settings.Converters.Add(new AsymmetricKeyParameterJsonConverter());
            Settings.Converters.Add(new AsymmetricCipherKeyPairJsonConverter());
        }

        public async Task<IList<FastAuthLicense>> GetFastAuthLicensesAsync(IList<string> licenseTags = null)
        {
            string licensesString = await Xamarin.Essentials.SecureStorage.GetAsync(FAST_AUTH_LICENSES_KEY);
            // A key that was never written gives null from GetAsync. Both that and empty text
            // yield a new, writable empty list rather than null.
            if (!string.IsNullOrEmpty(licensesString))
            {
                IList<FastAuthLicense> licenses = JsonConvert.DeserializeObject<IList<FastAuthLicense>>(licensesString, Settings);
                // A null tag list means no filtering, while an empty list matches nothing and
                // returns no licenses. Filtering builds a new list, separate from the deserialized
                // one.
                if (licenseTags != null)
                {
                    return licenses.Where((FastAuthLicense license) => { return licenseTags.Contains(license.tag); }).ToList();
                }
                return licenses;
            }
            return new List<FastAuthLicense>();
        }

        public async Task<IList<License>> GetLicensesAsync(IList<string> licenseTags = null)
        {
            List<License> result = new List<License>();
            // TOTP licenses come first, so GetLicenseAsync returns the TOTP license when both
            // types share a serial number.
            result.AddRange(await GetTOTPLicensesAsync(licenseTags));
            result.AddRange(await GetFastAuthLicensesAsync(licenseTags));
            return result;
        }

        public async Task<IList<TOTPLicense>> GetTOTPLicensesAsync(IList<string> licenseTags = null)
        {
            var licensesString = await Xamarin.Essentials.SecureStorage.GetAsync(TOTP_LICENSES_KEY);
            if (!string.IsNullOrEmpty(licensesString))
            {
                IList<TOTPLicense> licenses = JsonConvert.DeserializeObject<IList<TOTPLicense>>(licensesString, Settings);
                if (licenseTags != null)
                {
                    return licenses.Where((TOTPLicense license) => { return licenseTags.Contains(license.tag); }).ToList();
                }
                return licenses;
            }
            return new List<TOTPLicense>();
        }

        public async Task<License> SaveLicenseAsync(License license, bool replace = true)
        {
            // Dispatches by runtime type to the private typed overloads. Any other License
            // subtype, or null, falls through and returns null without touching storage.
            if (license is FastAuthLicense fastAuthLicense)
            {
                return await SaveLicenseAsync(fastAuthLicense, replace);
            }
            else if (license is TOTPLicense totpLicense)
            {
                return await SaveLicenseAsync(totpLicense, replace);
            }
            return null;
        }

        public async Task<License> DeleteLicenseAsync(License license)
        {
            if (license is FastAuthLicense fastAuthLicense)
            {
                return await DeleteLicenseAsync(fastAuthLicense);
            }
            else if (license is TOTPLicense totpLicense)
            {
                return await DeleteLicenseAsync(totpLicense);
            }
            return null;
        }

        public async Task<License> DeleteLicenseAsync(string serialNumber)
        {
            // An unknown serial number gives null here, and the type dispatch below turns that
            // into a null result.
            var license = await GetLicenseAsync(serialNumber);
            return await DeleteLicenseAsync(license);
        }

        public async Task ClearAsync(IList<string> licenseTags = null)
        {
            // With tags, licenses carrying any listed tag are removed and both arrays are
            // rewritten, even when nothing matched. Without tags, both keys are deleted outright.
            if (licenseTags != null)
            {
                IList<FastAuthLicense> fastAuthLicenses = await GetFastAuthLicensesAsync();
                IEnumerable<FastAuthLicense> filteredFastAuthLicenses = fastAuthLicenses.Where((FastAuthLicense license) => { return !licenseTags.Contains(license.tag); });
                IList<TOTPLicense> totpLicenses = await GetTOTPLicensesAsync();
                IEnumerable<TOTPLicense> filteredTOTPLicenses = totpLicenses.Where((TOTPLicense license) => { return !licenseTags.Contains(license.tag); });
                await Xamarin.Essentials.SecureStorage.SetAsync(FAST_AUTH_LICENSES_KEY, JsonConvert.SerializeObject(filteredFastAuthLicenses, Settings));
                await Xamarin.Essentials.SecureStorage.SetAsync(TOTP_LICENSES_KEY, JsonConvert.SerializeObject(filteredTOTPLicenses, Settings));
            }
            else
            {
                // Remove is synchronous, so both removals run on a pool thread.
                await Task.Run(() => {
                    Xamarin.Essentials.SecureStorage.Remove(TOTP_LICENSES_KEY);
                    Xamarin.Essentials.SecureStorage.Remove(FAST_AUTH_LICENSES_KEY);
                });
            }
        }

        public async Task<License> GetLicenseAsync(string serialNumber)
        {
            // String.Equals compares serial numbers ordinally and case-sensitively, and the first
            // match in the combined list wins.
            IEnumerable<License> licenses = (await GetLicensesAsync()).Where((License license) => { return license.SerialNumber.Equals(serialNumber); });
            if (licenses.Count() > 0)
            {
                return licenses.First();
            }
            return null;
        }

        private async Task<FastAuthLicense> SaveLicenseAsync(FastAuthLicense license, bool replace)
        {
            bool saved;
            var licenses = await GetFastAuthLicensesAsync();
            saved = false;
            // IndexOf relies on the license type's Equals, so an existing entry is whatever that
            // equality considers equal.
            var index = licenses.IndexOf(license);
            if (index != -1)
            {
                // With replace false, an existing entry stays untouched and the method returns
                // null to show nothing was written.
                if (replace)
                {
                    licenses[index] = license;
                    saved = true;
                }
            }
            else
            {
                licenses.Add(license);
                saved = true;
            }
            if (saved)
            {
                // Serialization runs on a pool thread, then the whole list is written back under
                // its key.
                string licensesString = await Task.Run(() => {
                    return JsonConvert.SerializeObject(licenses, Settings);
                });
                await Xamarin.Essentials.SecureStorage.SetAsync(FAST_AUTH_LICENSES_KEY, licensesString);
                return license;
            }
            return null;
        }

        private async Task<TOTPLicense> SaveLicenseAsync(TOTPLicense license, bool replace)
        {
            bool saved;
            var licenses = await GetTOTPLicensesAsync();
            saved = false;
            // Same flow as the FastAuth overload, against the TOTP key.
            var index = licenses.IndexOf(license);
            if (index != -1)
            {
                if (replace)
                {
                    licenses[index] = license;
                    saved = true;
                }
            }
            else
            {
                licenses.Add(license);
                saved = true;
            }
            if (saved)
            {
                string licensesString = await Task.Run(() => {
                    return JsonConvert.SerializeObject(licenses, Settings);
                });
                await Xamarin.Essentials.SecureStorage.SetAsync(TOTP_LICENSES_KEY, licensesString);
                return license;
            }
            return null;
        }

        private async Task<License> DeleteLicenseAsync(FastAuthLicense license)
        {
            var licenses = await GetFastAuthLicensesAsync();
            // Remove drops only the first equal entry. The array is rewritten and the license
            // returned only when something was removed; otherwise the result is null.
            if (licenses.Remove(license))
            {
                await Xamarin.Essentials.SecureStorage.SetAsync(FAST_AUTH_LICENSES_KEY, JsonConvert.SerializeObject(licenses, Settings));
                return license;
            }
            return null;
        }

        private async Task<License> DeleteLicenseAsync(TOTPLicense license)
        {
            var licenses = await GetTOTPLicensesAsync();
            // Same as the FastAuth delete, against the TOTP array.
            if (licenses.Remove(license))
            {
                await Xamarin.Essentials.SecureStorage.SetAsync(TOTP_LICENSES_KEY, JsonConvert.SerializeObject(licenses, Settings));
                return license;
            }
            return null;
        }
    }
}
