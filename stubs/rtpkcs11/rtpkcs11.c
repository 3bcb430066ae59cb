/* Stand-in for the token device's PKCS#11 library rtpkcs11.dll: no device is here, so every call
 * goes on to SoftHSM (libsofthsm2.so) but two that the token behaves otherwise in:
 * C_GetSlotList lists only initialized tokens (SoftHSM always adds one empty slot), and
 * C_WaitForSlotEvent answers that no slot event happened (SoftHSM does not support it).
 * Build: gcc -shared -fPIC -I/usr/include/p11-kit-1 -o rtpkcs11.dll rtpkcs11.c -ldl */
#include <dlfcn.h>
#include <p11-kit/pkcs11.h>

#define SOFTHSM_LIBRARY "/usr/lib/softhsm/libsofthsm2.so"
#define MAX_SLOTS 64

static CK_FUNCTION_LIST functions;
static CK_FUNCTION_LIST_PTR softhsm;

static CK_RV get_slot_list(CK_BBOOL token_present, CK_SLOT_ID_PTR slot_list, CK_ULONG_PTR count)
{
    CK_SLOT_ID all[MAX_SLOTS];
    CK_ULONG all_count = MAX_SLOTS, found = 0, i;
    CK_TOKEN_INFO info;
    CK_RV rv = softhsm->C_GetSlotList(token_present, all, &all_count);
    if (rv != CKR_OK)
        return rv;
    for (i = 0; i < all_count; i++)
    {
        if (softhsm->C_GetTokenInfo(all[i], &info) != CKR_OK || !(info.flags & CKF_TOKEN_INITIALIZED))
            continue;
        if (slot_list != NULL && found < *count)
            slot_list[found] = all[i];
        found++;
    }
    rv = (slot_list != NULL && found > *count) ? CKR_BUFFER_TOO_SMALL : CKR_OK;
    *count = found;
    return rv;
}

static CK_RV wait_for_slot_event(CK_FLAGS flags, CK_SLOT_ID_PTR slot, CK_VOID_PTR reserved)
{
    return CKR_NO_EVENT;
}

CK_RV C_GetFunctionList(CK_FUNCTION_LIST_PTR_PTR list)
{
    CK_RV (*get_function_list)(CK_FUNCTION_LIST_PTR_PTR);
    CK_RV rv;
    if (softhsm == NULL)
    {
        void *library = dlopen(SOFTHSM_LIBRARY, RTLD_NOW);
        if (library == NULL || (get_function_list = dlsym(library, "C_GetFunctionList")) == NULL)
            return CKR_GENERAL_ERROR;
        if ((rv = get_function_list(&softhsm)) != CKR_OK)
            return rv;
        functions = *softhsm;
        functions.C_GetSlotList = get_slot_list;
        functions.C_WaitForSlotEvent = wait_for_slot_event;
    }
    *list = &functions;
    return CKR_OK;
}
