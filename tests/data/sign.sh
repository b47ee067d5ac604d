#!/bin/sh
# Rebuilds the signed release records of the rollback checker's self-test from installer.exe
# with signing-key.pem (the test key whose public half DorreTixRecovery/src/pgverify.c trusts).
set -e
cd "$(dirname "$0")"
digest=$(sha256sum installer.exe | cut -d' ' -f1)
for pair in release.json:0.11.35 previous.json:0.11.34; do
  file=${pair%%:*} version=${pair#*:}
  url="https://downloads.example/paranoia-guard/assets/Paranoia-Guard-Setup-$version-$digest.exe"
  printf '["ParanoiaGuard/windows-v1","%s","%s","%s"]' "$version" "$digest" "$url" > payload.tmp
  signature=$(openssl pkeyutl -sign -inkey signing-key.pem -rawin -in payload.tmp | base64 -w0 | tr '+/' '-_' | tr -d '=')
  printf '{"version":"%s","sha256":"%s","installerUrl":"%s","signature":"%s"}\n' "$version" "$digest" "$url" "$signature" > "$file"
done
rm payload.tmp
