// Stand-in for a third-party vault application that needs a licence code; it knows no valid code.
using CyviRel.Extensibility.Applications;
using CyviRelAPI;
using System.Collections.Generic;

namespace SampleApplication
{
    /// <summary>
    /// A sample application that needs a licence. No code is valid for it: it answers invalid for
    /// every code unless a test has accepted that code.
    /// </summary>
    public class LicensedSampleApplication : SampleVaultApplication, ILicensedApplication
    {
        private readonly Dictionary<string, MFApplicationLicenseStatus> acceptedCodes = new Dictionary<string, MFApplicationLicenseStatus>();

        private string licenseCode = "";

        /// <summary>
        /// Makes a code answer the given status; only a test calls this.
        /// </summary>
        public void AcceptLicenseCode(string code, MFApplicationLicenseStatus status)
        {
            this.acceptedCodes[code] = status;
        }

        /// <summary>
        /// The status of the given code, or of the code set last when none is given.
        /// </summary>
        public MFApplicationLicenseStatus GetApplicationLicenseStatus(string license)
        {
            string code = string.IsNullOrEmpty(license) ? this.licenseCode : license;
            return this.acceptedCodes.TryGetValue(code, out MFApplicationLicenseStatus status) ? status : MFApplicationLicenseStatus.MFApplicationLicenseStatusInvalid;
        }

        public string GetApplicationLicenseDetails(string license)
        {
            string code = string.IsNullOrEmpty(license) ? this.licenseCode : license;
            return string.Format("licence code '{0}' is {1}", code, this.GetApplicationLicenseStatus(code) == MFApplicationLicenseStatus.MFApplicationLicenseStatusInvalid ? "not valid" : "accepted");
        }

        public void SetApplicationLicense(string license)
        {
            this.licenseCode = license ?? "";
        }

        public override string DescribeState()
        {
            return base.DescribeState() + ", licence code '" + this.licenseCode + "'";
        }
    }
}
