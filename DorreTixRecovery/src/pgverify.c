/* The release verifier that DorreTixRecovery embeds as the resource "pgverify", writes to disk
   and loads: pg_verify returns 1 only when signature is a valid 64-byte Ed25519 signature of the
   message under the release key below, and 0 otherwise. */
#include <sodium.h>

static const unsigned char ReleaseKey[crypto_sign_PUBLICKEYBYTES] = {
  0xeb, 0xa3, 0x82, 0xa0, 0x62, 0x88, 0xb3, 0xaa, 0xcf, 0x2a, 0x76, 0x51,
  0xaa, 0x7e, 0xcb, 0x5c, 0x74, 0xcc, 0x97, 0x1c, 0x9e, 0x6a, 0x45, 0x52,
  0xf2, 0xf1, 0xc2, 0xef, 0x80, 0x6b, 0xcc, 0x92
};

int pg_verify(const unsigned char *message, size_t length, const unsigned char *signature) {
  if (!message || !signature || sodium_init() < 0) return 0;
  return crypto_sign_verify_detached(signature, message, length, ReleaseKey) == 0 ? 1 : 0;
}
