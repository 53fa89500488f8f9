/*
 * Holds the PEM public key as a const, so assemblies that use it copy it in at compile time.
 */
namespace RenreTix.Application.Licensing;

public static class BramerelLicensing
{
    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEyCcF362j+Q8TfYVEU9gI8v5VQVWa\nrYS6AWyQS1HbTJ17LwyXGivFgv1pSd5+qK8SCqzMk3CRUqqrKKQ53R9Biw==\n-----END PUBLIC KEY-----\n";
}
