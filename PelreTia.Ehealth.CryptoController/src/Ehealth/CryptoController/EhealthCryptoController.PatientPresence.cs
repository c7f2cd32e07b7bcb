using System.EnterpriseServices;
using System.IdentityModel.Tokens;

namespace PelreTia.Ehealth.CryptoController
{
    public partial class EhealthCryptoController
    {
        /// <summary>
        /// A COM-wrapping friendly method providing a patient presence confirmation: the patient's
        /// authentication certificate gets a token for the confirmation service, which then confirms
        /// the given transaction.
        /// </summary>
        /// <param name="transactionIdentifier">A transaction identifier</param>
        /// <returns>The confirmation that the service returns</returns>
        public string GetPatientPresenceConfirmation(string transactionIdentifier)
        {
            try
            {
                SecurityToken patientToken = GetSamlTokenForPatient(GetPatientPresenceConfirmationServiceUri());
                return GetPatientPresenceConfirmation(patientToken, transactionIdentifier);
            }
            finally
            {
                ContextUtil.DeactivateOnReturn = true;
            }
        }
    }
}
