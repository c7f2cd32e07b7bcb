/*
 * Declares the WCF contract for starting and getting patient presence confirmations and for
 * reading patient identifiers and data, with versioned overloads added beside the originals.
 */
using System;
using System.ServiceModel;

namespace Welteria.Services.Contracts
{
    [ServiceContract()]
    public interface IPatientPresenceConfirmationService
    {
        [OperationContract()]
        String InitializeConfirmation(bool requirePin);

        /// <summary>
        /// WCF needs a unique name for each operation, so this overload is exposed as
        /// InitializeConfirmation_v2.
        /// </summary>
        [OperationContract(Name="InitializeConfirmation_v2")]
        String InitializeConfirmation(ConfirmationLevelEnum confirmationLevel);

        [OperationContract()]
        String GetConfirmation();

        [OperationContract(Name="GetConfirmation_v2")]
        String GetConfirmation(String challenge, String response);

        [OperationContract()]
        String GetPatientIdentifier();

        [OperationContract()]
        String GetPatientData(PatientDataRequest request);
    }
}
