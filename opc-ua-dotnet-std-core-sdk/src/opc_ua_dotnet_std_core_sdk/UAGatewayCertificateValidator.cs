/*
 * Wraps the OPC UA certificate validator so each chain validation first clears the record of
 * already-validated certificates and then runs the check. Both steps are delegates that default to
 * the base class methods, so callers can substitute either one.
 */
namespace opc_ua_dotnet_std_core_sdk;

using System;
using System.Security.Cryptography.X509Certificates;
using Opc.Ua;

public class UAGatewayCertificateValidator: CertificateValidator
{
    private readonly Action resetValidatedCertificates;
    private readonly Action<X509Certificate2Collection> validate;

    public UAGatewayCertificateValidator(
        ApplicationConfiguration applicationConfiguration,
        Action resetValidatedCertificates = null,
        Action<X509Certificate2Collection> validate = null
        )
    {
        this.resetValidatedCertificates = resetValidatedCertificates ?? base.ResetValidatedCertificates;
        this.validate = validate ?? base.Validate;

        // Loads validator settings from the configuration only after both delegates are assigned.
        this.Update(applicationConfiguration);
    }

    public override void Validate(
        X509Certificate2Collection chain)
    {
        this.resetValidatedCertificates();
        this.validate(chain);
    }
}
