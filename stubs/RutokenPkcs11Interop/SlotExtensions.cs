// Stand-in for the token maker's RutokenPkcs11Interop extension, which no registry serves.
// It holds only the member that DigitalSignature calls, computed from the slot's standard token information.
using Net.Pkcs11Interop.HighLevelAPI;

namespace RutokenPkcs11Interop.HighLevelAPI
{
    public class TokenInfoExtended
    {
        public ulong UserRetryCountLeft { get; set; }
    }

    public static class SlotExtensions
    {
        public static TokenInfoExtended GetTokenInfoExtended(this ISlot slot)
        {
            var flags = slot.GetTokenInfo().TokenFlags;
            // The standard flags tell no exact count: past the final try, at least two are left.
            ulong retryCountLeft = flags.UserPinLocked ? 0UL : flags.UserPinFinalTry ? 1UL : 2UL;
            return new TokenInfoExtended { UserRetryCountLeft = retryCountLeft };
        }
    }
}
