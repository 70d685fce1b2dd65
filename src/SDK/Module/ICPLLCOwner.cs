/*
 * The module that owns the SDK's device lists; the caller hands it in.
 */
namespace SOLNOTEC.SDK.Module
{
    public interface ICPLLCOwner
    {
    }
}
