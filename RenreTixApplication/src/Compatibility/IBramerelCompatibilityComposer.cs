/*
 * Turns a compatibility request into its finished document through the single method Compose.
 */
namespace RenreTix.Application.Compatibility;

public interface IBramerelCompatibilityComposer
{
    BramerelCompatibilityDocument Compose(BramerelCompatibilityRequest request);
}
